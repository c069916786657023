/*
 * Shows the current company and branch's expense records from the local database as a list, and
 * offers adding, editing and deleting them. Each time the page appears it attaches its button and
 * selection handlers and calls RefreshItems. RefreshItems and the delete action load rows through
 * PopulateListAsync into itmList, then rebind the ListView to that list. Adding opens
 * pgExpenseEntry with a fresh NSCollection. Editing and deleting go through an action sheet and
 * the odService calls. OnDisappearing detaches the handlers again, so each appearance leaves
 * exactly one subscription of each.
 */
namespace teltaRia.Pages.Startup
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Xamarin.Forms;

    using teltaRia.Core;
    using teltaRia.Core.Objects;
    using teltaRia.Core.Data;


    using mobileNSCoreLib;
    using mobileNSCoreLib.Validator;
    using mobileNSCoreLib.Authentication;

    using mobileNSCoreLib.Paging;
    using mobileNSCoreLib.Objects;

    public class pgExpenseList : ContentPage, INSPage
    {
        public pgExpenseList()
        {
            ConstructUI();

        }

        #region Construct UI

        /// <summary>
        /// Bound to itmList. Rows are recycled (RecycleElement) and all share the fixed 86-unit
        /// height.
        /// </summary>
        private ListView lstSlips;
        FAB.Forms.FloatingActionButton normalFab;

        private void ConstructUI()
        {
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine($"[DEBUG MODE] SpVisitsPage Started:{DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")}");

            this.Title = Resx.AppLocalization.LBL_EXPENSEENTRY;
           
            // Because HasUnevenRows is false, RowHeight alone sets each row's height, so the
            // ItemTemplate layout has to fit in 86 units.
            lstSlips = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = false,
                RowHeight = 86,
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
            };

            StackLayout mainStackLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { lstSlips }
            };

            AbsoluteLayout ManagedMainAbsoluteLayout = new AbsoluteLayout { Children = { mainStackLayout } };
            // With the All flag these bounds are proportional: full width and height, and an x and
            // y of 1 that resolve to 0 once the child is as large as its parent. The stack
            // therefore fills the absolute layout.
            AbsoluteLayout.SetLayoutBounds(mainStackLayout, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(mainStackLayout, AbsoluteLayoutFlags.All);

            RelativeLayout layout = new RelativeLayout();
            // The four constraints make the absolute layout track the relative layout's full area.
            // Children added later, such as the button below, are drawn above it.
            layout.Children.Add(ManagedMainAbsoluteLayout,
                Constraint.RelativeToParent(parent => parent.X),
                Constraint.RelativeToParent(parent => parent.Y),
                Constraint.RelativeToParent(parent => parent.Width),
                Constraint.RelativeToParent(parent => parent.Height));

            normalFab = new FAB.Forms.FloatingActionButton() { IsVisible = true, Source = "ic_action_add.png", Size = FAB.Forms.FabSize.Normal, RippleColor = Color.Gray, NormalColor = Core.Helpers.Colors.MainColor };
            // The position is taken from the button's own size, with a 16-unit margin. For
            // example, a 360-wide parent and a 56-wide button give x = 360 - 56 - 16 = 288.
            layout.Children.Add(normalFab, Constraint.RelativeToParent(parent => (parent.Width - normalFab.Width - 16)), Constraint.RelativeToParent(parent => (parent.Height - normalFab.Height - 16)));
            // Until the button is measured, its Width and Height are not its real size, so the
            // constraints above give a wrong position. Forcing a layout once the size is known
            // moves the button to the corner.
            normalFab.SizeChanged += (sender, args) =>
            {
                layout.ForceLayout();
            };

            this.Content = layout;


            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine($"[DEBUG MODE] SpVisitsPage Ended:{DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")}");
        }


        #endregion Construct UI

        #region Item Template and Data Source

        /// <summary>
        /// Row model for the list. The ItemTemplate bindings refer to these properties by their
        /// string names, so renaming one silently leaves its label empty.
        /// </summary>
        class ItemData
        {
            public string OId { get; set; }
            public enumCollectionType Type { get; set; }
            public string TypeName { get; set; }
            public string CurrAccountName { get; set; }
            public double Amount { get; set; }
            public Color SlipTypeColor { get; set; }
            public DateTime ActualDate { get; set; }

            /// <summary>
            /// Formats as day.month.year, e.g. 5 March 2024 becomes "05.03.2024".
            /// </summary>
            public string DateStr { get { return string.Format("{0:dd.MM.yyyy}", ActualDate); } }
            public string HourStr { get { return string.Format("{0:HH:mm}", ActualDate); } }

            public string FormattedAmount
            {
                get
                {
                    // Groups thousands and keeps two decimals, e.g. 1234.5 becomes "1,234.50". The
                    // separator characters follow the current culture.
                    return string.Format("{0:#,##0.00}", Amount);
                }
            }
        }

        /// <summary>
        /// Replaced as a whole by PopulateListAsync rather than edited in place. It is a plain List
        /// with no change notifications, so the ListView only sees new data when ItemsSource is
        /// reassigned.
        /// </summary>
        List<ItemData> itmList = new List<ItemData>();

        /// <summary>
        /// The list's DataTemplate creates this cell by type. Because rows are recycled, the
        /// contents come only from the bindings against each row's ItemData BindingContext.
        /// </summary>
        public class ItemTemplate : ViewCell
        {
            public ItemTemplate()
            {
                Label lblCurrName = new Label { TextColor = Core.Helpers.Colors.DarkGray, FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Small) };
                Label lblSlipAmount = new Label { FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Small), HorizontalOptions = LayoutOptions.FillAndExpand, HorizontalTextAlignment = TextAlignment.End };
                Label lblSlipType = new Label { FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Micro), TextColor = Color.White };
                Label lblSlipDate = new Label { FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Mini), TextColor = Color.DarkGray, FontAttributes = FontAttributes.Bold };
                Label lblSlipHour = new Label { FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Small)  , TextColor = Color.DarkGray};

                lblCurrName.SetBinding(Label.TextProperty, "CurrAccountName");
                lblSlipAmount.SetBinding(Label.TextProperty, "FormattedAmount");
                lblSlipType.SetBinding(Label.TextProperty, "TypeName");
                lblSlipType.SetBinding(Label.BackgroundColorProperty, "SlipTypeColor");
                lblSlipDate.SetBinding(Label.TextProperty, "DateStr");
                lblSlipHour.SetBinding(Label.TextProperty, "HourStr");

                StackLayout Grid = new StackLayout
                {
                    Padding = new Thickness(10, 0, 10, 0),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = {
                        lblCurrName,
                        new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding = new Thickness(0,0,6,0),
                            Children = {
                                lblSlipType,
                                lblSlipDate,
                                lblSlipAmount
                            }
                        },
                    }
                };

                View = Grid;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Reads every expense row for the company and branch stored in the application properties
        /// under "ACMP" and "ABCH" into a new list, then swaps that list into itmList.
        /// </summary>
        async Task PopulateListAsync()
        {
            // ConfigureAwait(false) lets the database read after this delay continue off the UI
            // thread. Callers must touch the ListView only after their own await has resumed.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine($"[DEBUG MODE] Expense.PopulateListAsync Started:{DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")}");

            // The columns are read by position: 0 OID, 1 expense definition name, 2 amount, 3
            // date. Reordering the select list means changing the reads below.
            string sql = string.Format(@"select s.OID, c.Name, s.Amount, s.RDate from EExpenseTr s , ExpenseDef c where s.Company = {0} and s.Branch = {1} and c.OID = s.ExpenseDef ",
                (AppVALVIVIO.Current.Properties["ACMP"] as NSCompany).OID, (AppVALVIVIO.Current.Properties["ABCH"] as NSBranch).OID);

            var newList = new List<ItemData>();
            using (mobileNSCoreLib.Db.IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                while (q.Read())
                {
                    ItemData dta = new ItemData
                    {
                        OId = q.GetValueString(0),
                        Amount = (double)q.GetValueDouble(2),
                        ActualDate = (DateTime)q.GetValueDateTime(3),
                        CurrAccountName = q.GetValueString(1),
                    };
                    newList.Add(dta);
                }
            }
            // The field is assigned only after the whole read has finished. If the query throws,
            // itmList keeps its previous contents.
            itmList = newList;

            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine($"[DEBUG MODE] SpVisits.PopulateListAsync Ended:{DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")}");
        }
        /// <summary>
        /// async void, so callers cannot await it and it returns at its first await. Only failures
        /// inside the try are logged and reported to the user.
        /// </summary>
        public async void RefreshItems()
        {
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine($"[DEBUG MODE] SpVisits.RefreshItems Started:{DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")}");
            try
            {
                // This await is not configured, so execution comes back on the caller's context
                // before the ListView is changed.
                await PopulateListAsync();

                lstSlips.BeginRefresh();
                // Setting null first forces the ListView to drop its bound list and read the
                // replacement in full.
                lstSlips.ItemsSource = null;
                if (AppVALVIVIO.IsDebugMode)
                    System.Diagnostics.Debug.WriteLine($"[DEBUG MODE] SpVisits.RefreshItems() : ItemsSource = null  :{DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")}");
                lstSlips.ItemsSource = itmList;
                lstSlips.EndRefresh();
            }
            catch (Exception excp)
            {
                // The log entry is tied to the OID of the account stored under "CST". A missing or
                // non-NSCurrAcc value there would throw again inside this handler.
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Documents, (AppVALVIVIO.Current.Properties["CST"] as NSCurrAcc).OID, "RefreshItems() => " + excp.Message, null, null);
                OnNotify(new NSNotify()
                {
                    Type = enumNotifyType.Error,
                    Data = Resx.AppLocalization.LBL_ERRWHLPOP + " - " + excp.Message
                }); ;
            }
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine($"[DEBUG MODE] SpVisits.RefreshItems Ended:{DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")}");
        }
        #endregion

        #region Appearing and Disappearing Events
        /// <summary>
        /// Passes notifications to the running NSApplication, which decides how to show them.
        /// </summary>
        public void OnNotify(NSNotify nSNotify)
        {
            (AppVALVIVIO.Current as NSApplication).OnNotify(nSNotify);
        }

        /// <summary>
        /// Reloads the list through RefreshItems without awaiting it.
        /// </summary>
        public void RefreshPage()
        {
            RefreshItems();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("[DEBUG_MODE] pgSpVisits => OnAppearing()");

            if (normalFab != null)
            {
                // Handlers attached here are removed in OnDisappearing. Without that, returning
                // from pgExpenseEntry would add a second subscription, and one tap would open the
                // editor or the action sheet twice.
                normalFab.Clicked += NewClicked;
            }
            lstSlips.ItemSelected += LstNotes_ItemSelected;

            // Runs on every appearance, so records saved in pgExpenseEntry show up when the user
            // navigates back.
            RefreshItems();

            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("[DEBUG_MODE] pgSpVisits => OnAppearing() - Visits Popuated!");
        }

        private async void NewClicked(object sender, EventArgs e)
        {
            // A new Guid identifies the record that the entry page will create.
            await Navigation.PushAsync(new pgExpenseEntry(new NSCollection() { OID = Guid.NewGuid() }));
        }

        private void LstNotes_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection at the end of this handler raises ItemSelected again with a
            // null item. This check ignores that second call.
            if (e.SelectedItem != null)
            {
                Acr.UserDialogs.ActionSheetConfig cnf = new Acr.UserDialogs.ActionSheetConfig();
                cnf.SetTitle(null);
                cnf.SetCancel(Resx.AppLocalization.BTN_CANCEL.ToUpper());

                // The actions run later, when the user picks one. They read e.SelectedItem from
                // the captured event args, which still hold the row after lstSlips.SelectedItem is
                // cleared below.
                cnf.Add(Resx.AppLocalization.BTN_EDIT, () =>
                {
                    NSCollection cActionNote = AppVALVIVIO.odService.GetExpense((e.SelectedItem as ItemData).OId);

                    AppVALVIVIO.VisitID = Guid.NewGuid();
                    // Neither navigation call is awaited. The list page is popped first, then the
                    // editor for the fetched record is pushed.
                    Navigation.PopAsync();
                    Navigation.PushAsync(new pgExpenseEntry(cActionNote));
                });

                cnf.Add(Resx.AppLocalization.BTN_DELETE, async () =>
                {
                    // The record is deleted only if the user confirms with the yes button.
                    if (await DisplayAlert(Resx.AppLocalization.LBL_WARN, Resx.AppLocalization.MSG_ASKDELETERECORD, Resx.AppLocalization.BTN_YES, Resx.AppLocalization.BTN_NO))
                    {
                        try
                        {
                            AppVALVIVIO.odService.DeleteExpense((e.SelectedItem as ItemData).OId);

                            OnNotify(new NSNotify() { Type = enumNotifyType.Info, Data = Resx.AppLocalization.MSG_RECORDDELETED });

                            // Reloads and rebinds the list the same way RefreshItems does, but
                            // inside this handler's own try, so a failed reload is reported as a
                            // delete error.
                            await PopulateListAsync();
                            lstSlips.BeginRefresh();
                            lstSlips.ItemsSource = null;
                            lstSlips.ItemsSource = itmList;
                            lstSlips.EndRefresh();

                            // The as-cast gives null when "AMP" holds something other than an
                            // mpStartup, and in that case PrepareModulItems is skipped.
                            if ((AppVALVIVIO.Current.Properties["AMP"] as mpStartup) != null)
                            {
                                (AppVALVIVIO.Current.Properties["AMP"] as mpStartup).PrepareModulItems();
                            }
                        }
                        catch (Exception excp)
                        {
                            // Unlike RefreshItems, this log entry uses -1 in place of an account
                            // OID.
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Expense, -1, "Expense.Delete() => " + excp.Message, null, null);
                            OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = Resx.AppLocalization.LBL_ERRWHLDELETE + " " + excp.Message });
                        }
                    }
                });

                // The sheet is shown without waiting for a choice, so the selection below is
                // cleared at once.
                Acr.UserDialogs.UserDialogs.Instance.ActionSheet(cnf);
            }
            // Clearing the selection lets the same row be tapped again and removes the highlight.
            lstSlips.SelectedItem = null;
        }

        protected override void OnDisappearing()
        {
            // Mirrors the subscriptions made in OnAppearing.
            lstSlips.ItemSelected -= LstNotes_ItemSelected;
            if (normalFab != null)
            {
                normalFab.Clicked -= NewClicked;
            }
            base.OnDisappearing();
        }

        #endregion
    }
}
