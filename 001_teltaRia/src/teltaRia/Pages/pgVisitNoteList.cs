/*
 * Lists the current customer's unsent visit notes for the active company, with a floating add
 * button and per-row edit and delete actions. ConstructUI builds the list and button once. Each
 * time the page appears, OnAppearing attaches the handlers and calls RefreshItems, which awaits
 * PopulateListAsync to reload itmList from the local database and then rebinds the list.
 * OnDisappearing detaches the handlers, so a page that appears several times still holds one
 * subscription per event. When the "VDSRD" app property reads "Y", the add button is hidden and
 * the action sheet shows only cancel.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using FAB.Forms;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using mobileNSCoreLib.UI;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;
using Acr.UserDialogs;
using mobileNSCoreLib.Db;
using teltaRia.Resx;

namespace teltaRia.Pages
{
    public class pgVisitNoteList : NSPage
    {

        #region ClassData
        /// <summary>
        /// Row model for the list. ItemTemplate binds to Source, ImgBackColor and Description by
        /// name, so renaming any of them breaks the binding without a compile error.
        /// </summary>
        class NoteData
        {
            public string OId { get; set; }

            /// <summary>
            /// Raw type value from the database; PopulateListAsync maps it to an icon and
            /// background color.
            /// </summary>
            public int Type { get; set; }

            public string Description { get; set; }

            public Xamarin.Forms.ImageSource Source { get; set; }

            public Color ImgBackColor { get; set; }
        }
        #endregion ClassData

        #region Fields
        /// <summary>
        /// Rows from the last load. PopulateListAsync replaces this reference instead of filling
        /// the existing list, so the ListView shows the new rows only after ItemsSource is assigned
        /// again.
        /// </summary>
        List<NoteData> itmList = new List<NoteData>();
        FloatingActionButton normalFab;
        ListView lstNotes;
        #endregion Fields

        #region Methods

        #region Construct

        public override void ConstructUI()
        {
            Title = AppLocalization.LBL_NEWLYADDED;

            // RecycleElement reuses cells between rows, so every per-row value must come through
            // bindings. Rows have a fixed 106-unit height because HasUnevenRows is false.
            lstNotes = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = false,
                RowHeight = 106,
                ItemTemplate = new DataTemplate(typeof(ItemTemplate))
            };

            // A RelativeLayout lets the add button float over the list. The button created next is
            // visible only when the "VDSRD" property does not read "Y"; Convert.ToString turns a
            // null value into an empty string, which counts as not "Y".
            var layout = new RelativeLayout();

            //FAB
            normalFab = new FloatingActionButton
            {
                Source = "ic_action_add.png",
                Size = FabSize.Normal,
                RippleColor = Xamarin.Forms.Color.Gray,
                NormalColor = Colors.MainColor,
                IsVisible = Convert.ToString(AppVALVIVIO.Current.Properties["VDSRD"]) != "Y"
            };

            // The list's x, y, width and height all come from the parent, so it fills the whole
            // layout underneath the button.
            layout.Children.Add(lstNotes,
                 Constraint.RelativeToParent((parent) =>
                 {
                     return parent.X;
                 }),
                 Constraint.RelativeToParent((parent) =>
                 {
                     return parent.Y;
                 }),
                 Constraint.RelativeToParent((parent) =>
                 {
                     return parent.Width;
                 }),
                 Constraint.RelativeToParent((parent) =>
                 {
                     return parent.Height;
                 })
             );

            // Only x and y are constrained, so the button keeps its own size and sits 16 units
            // from the right and bottom edges. For example, a parent 400 wide and a button 56 wide
            // give x = 400 - 56 - 16 = 328.
            layout.Children.Add(normalFab,
                 Constraint.RelativeToParent((parent) =>
                 {
                     return parent.Width - normalFab.Width - 16;
                 }),
                 Constraint.RelativeToParent((parent) =>
                 {
                     return parent.Height - normalFab.Height - 16;
                 })
             );


            // The constraints read the button's Width and Height, which are known only once it has
            // been measured. Forcing a layout when the size changes re-runs the constraints, so
            // the button is not left placed by a stale size.
            normalFab.SizeChanged += (sender, args) => { layout.ForceLayout(); };

            Content = layout;

            base.ConstructUI();
        }

        #endregion Construct

        /// <summary>
        /// Builds a fresh list from the query and swaps it into itmList only after every row has
        /// been read. If a read throws, itmList keeps its previous rows. ConfigureAwait(false)
        /// after the short delay means the rest of the method does not resume on the caller's
        /// context.
        /// </summary>
        private async Task PopulateListAsync()
        {
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
            // The customer OID fills {0} and the company OID fills {1}, even though the company
            // comes first in the SQL text. IsSend = 0 keeps only unsent notes. If "CST" or "ACMP"
            // holds another type, the as-cast yields null and reading OID throws.
            var sqlGetImp = string.Format("select OID, Type, Description from EVisitNotes where Company = {1} and CurrAcc = {0} and IsSend = 0",
                                          (AppVALVIVIO.Current.Properties["CST"] as NSCurrAcc).OID, (AppVALVIVIO.Current.Properties["ACMP"] as NSCompany).OID);

            var newList = new List<NoteData>();
            using (IDbQuery qry = AppVALVIVIO.dbService.database.CreateQuery(sqlGetImp))
            {
                while (qry.Read())
                {
                    // GetValueInt32 returns a nullable; .Value throws when Type is null, and
                    // RefreshItems catches that as a load error.
                    var data = new NoteData { OId = qry.GetValueString(0), Type = qry.GetValueInt32(1).Value, Description = qry.GetValueString(2) };

                    // Type 0 gets the notes icon and type 1 the warning icon. Any other value,
                    // including negatives, falls to the problem icon.
                    if (data.Type == 0)
                    {
                        data.ImgBackColor = Color.FromHex("#1976D2");
                        data.Source = ImageSource.FromFile("ic_vn_notes.png");
                    }
                    else if (data.Type == 1)
                    {
                        data.ImgBackColor = Color.FromHex("#FDD835");
                        data.Source = ImageSource.FromFile("ic_vn_warn.png");
                    }
                    else
                    {
                        data.ImgBackColor = Color.FromHex("#F44336");
                        data.Source = ImageSource.FromFile("ic_vn_problem.png");
                    }

                    newList.Add(data);
                }
            }
            itmList = newList;
        }


        /// <summary>
        /// async void, so callers cannot await it or see its exceptions. Every failure is handled
        /// here by logging it and raising an error notification. Clearing ItemsSource before
        /// assigning itmList makes the ListView drop the old rows and bind the new ones.
        /// </summary>
        public async void RefreshItems()
        {
            try
            {
                await PopulateListAsync();

                lstNotes.ItemsSource = null;
                lstNotes.BeginRefresh();

                lstNotes.ItemsSource = itmList;
                lstNotes.EndRefresh();

            }
            catch (Exception e)
            {
                // The log entry is tagged with the current customer's OID, read again from "CST".
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.VisitNote,
                                                (AppVALVIVIO.Current.Properties["CST"] as NSCurrAcc).OID,
                                                "VISITNOTE.RefreshItems() => " + AppLocalization.LBL_ERRWHLPOP +
                                                "-" + e.Message);
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + e.Message });
            }
        }

        /// <summary>
        /// Reloads on every appearance, so returning from pgVisitNote after an add, edit or delete
        /// shows the change.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            normalFab.Clicked += NormalFab_Clicked;
            lstNotes.ItemSelected += LstNotes_ItemSelected;

            RefreshItems();
        }

        /// <summary>
        /// A tap opens an action sheet for the row. SelectedItem is cleared at the end so the same
        /// row can be tapped again. Clearing it raises ItemSelected again with null, and the null
        /// check ignores that call.
        /// </summary>
        private void LstNotes_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem != null)
            {
                var actSheetConfig = new ActionSheetConfig();
                actSheetConfig.SetTitle(null);
                actSheetConfig.SetCancel(AppLocalization.BTN_CANCEL.ToUpper(), null);

                // Edit and delete are offered only when "VDSRD" does not read "Y"; otherwise the
                // sheet holds only cancel.
                if (Convert.ToString(AppVALVIVIO.Current.Properties["VDSRD"]) != "Y")
                {
                    actSheetConfig.Add(AppLocalization.BTN_EDIT, () =>
                    {
                        // Opens the editor with the row's OId. The closure reads e.SelectedItem,
                        // which still holds the row after the list selection has been cleared.
                        this.Navigation.PushAsync(new pgVisitNote((e.SelectedItem as NoteData).OId));
                    }, null);

                    // Deletes only after a yes/no confirmation, then reloads and rebinds the list.
                    // Failures are logged and shown, and the list is left unchanged.
                    actSheetConfig.Add(AppLocalization.BTN_DELETE, async () =>
                    {
                        var res = await DisplayAlert(AppLocalization.LBL_WARN,
                                                AppLocalization.MSG_ASKDELETERECORD,
                                                AppLocalization.BTN_YES, AppLocalization.BTN_NO);
                        if (res)
                        {
                            try
                            {
                                // The delete goes through the service with the note OId and the
                                // current customer object.
                                AppVALVIVIO.odService.DeleteVisitNote((e.SelectedItem as NoteData).OId, (AppVALVIVIO.Current.Properties["CST"] as NSCurrAcc));
                                OnNotify(new NSNotify() { Type = enumNotifyType.Success, Data = AppLocalization.MSG_RECORDDELETED });

                                await PopulateListAsync();
                                lstNotes.BeginRefresh();
                                lstNotes.ItemsSource = null;
                                lstNotes.ItemsSource = itmList;
                                lstNotes.EndRefresh();
                            }
                            catch (Exception ex)
                            {
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.VisitNote,
                                                                (AppVALVIVIO.Current.Properties["CST"] as NSCurrAcc).OID,
                                                                "LstNotes_ItemSelected()-> Delete => " + AppLocalization.LBL_ERRWHLDELETE +
                                                                "-" + ex.Message);
                                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLDELETE + " " + ex.Message });
                            }
                        }
                    }, null);
                }
                UserDialogs.Instance.ActionSheet(actSheetConfig);
            }
            lstNotes.SelectedItem = null;
        }

        private void NormalFab_Clicked(object sender, EventArgs e)
        {
            // An empty OId opens the editor for a new note, while edit passes an existing OId.
            this.Navigation.PushAsync(new pgVisitNote(""));
        }

        protected override void OnDisappearing()
        {
            // Detaching here pairs with the attach in OnAppearing, so handlers never stack up.
            normalFab.Clicked -= NormalFab_Clicked;
            lstNotes.ItemSelected -= LstNotes_ItemSelected;

            base.OnDisappearing();
        }


        #endregion Methods

        #region ItemTemplate

        /// <summary>
        /// The cell shows a 42-unit icon on a colored strip at the left and the description filling
        /// the rest of the row. Each binding path must match a NoteData property.
        /// </summary>
        public class ItemTemplate : ViewCell
        {
            public ItemTemplate()
            {
                var img = new Image
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    WidthRequest = 42,
                    HeightRequest = 42
                };
                img.SetBinding(Image.SourceProperty, "Source");

                var lblDesc = new Label
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                };

                var layImg = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.Start,
                    Children = { img }
                };
                // The strip's color comes from ImgBackColor, so the color follows the note type.
                layImg.SetBinding(StackLayout.BackgroundColorProperty, "ImgBackColor");

                lblDesc.SetBinding(Label.TextProperty, "Description");

                var layView = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children = { layImg, lblDesc }
                };

                View = layView;
            }
        }


        #endregion ItemTemplate
    }
}
