/*
 * Lists the collection records of the active company and branch that are not yet sent (IsSend =
 * 0), and offers edit, delete and print actions for a tapped row. Each time the page appears it
 * hooks the row-selection handler and calls RefreshItems. RefreshItems awaits PopulateListAsync,
 * which reads the rows from the local database into ItemData objects, and then rebinds the
 * ListView. The visit flag given to the constructor limits the query to the current account and
 * decides how editing sets the visit state. Application.Current.Properties supplies the active
 * company, branch and account, and the edit action writes the account and a visit flag back into
 * it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Acr.UserDialogs;
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using teltaRia.Core.Data;
using static teltaRia.Core.Data.ODataService;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public class pgCollectionList : ContentPage, INSPage
    {
        /// <summary>
        /// Row model for one collection record. PopulateListAsync fills it from a query row and the
        /// ItemTemplate cell binds to it by property name, so renaming a property silently breaks
        /// the matching binding.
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
            /// Day, month and four-digit year, separated by dots. The time of day is kept out and
            /// shown only through HourStr.
            /// </summary>
            public string DateStr
            {
                get
                {
                    return string.Format("{0:dd.MM.yyyy}", ActualDate);
                }
            }
            /// <summary>
            /// 24-hour hours and minutes of ActualDate.
            /// </summary>
            public string HourStr
            {
                get
                {
                    return string.Format("{0:HH:mm}", ActualDate);
                }
            }
            /// <summary>
            /// Two fixed decimals with group separators, so 1234.5 becomes 1,234.50 under a culture
            /// that uses commas for groups and dots for decimals.
            /// </summary>
            public string FormattedAmount
            {
                get
                {
                    return string.Format("{0:#,##0.00}", Amount);
                }
            }
        }


        /// <summary>
        /// Fixed-height row cell. The account name sits on top, and a horizontal line below it
        /// holds the coloured type badge, the date and the amount.
        /// </summary>
        public class ItemTemplate : ViewCell
        {
            public ItemTemplate()
            {
                Label lbl1 = new Label() { TextColor = Colors.DarkGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium) };
                // FillAndExpand together with end alignment makes the amount take the rest of the
                // horizontal line and pushes its text to the right edge.
                Label lbl2 = new Label() { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium), HorizontalOptions = LayoutOptions.FillAndExpand, HorizontalTextAlignment = TextAlignment.End };
                // White text on the bound SlipTypeColor background forms the type badge. The
                // spaces PopulateListAsync puts around TypeName widen the coloured area past the
                // text.
                Label lbl3 = new Label() { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), TextColor = Color.White };
                Label lbl4 = new Label() { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Micro), TextColor = Color.DarkGray, FontAttributes = FontAttributes.Bold };
                Label lbl5 = new Label() { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium), TextColor = Color.DarkGray };

                // The paths are resolved against each row's ItemData binding context, which the
                // recycling ListView swaps as cells are reused.
                lbl1.SetBinding(Label.TextProperty, "CurrAccountName");
                lbl2.SetBinding(Label.TextProperty, "FormattedAmount");
                lbl3.SetBinding(Label.TextProperty, "TypeName");
                lbl3.SetBinding(Label.BackgroundColorProperty, "SlipTypeColor");
                lbl4.SetBinding(Label.TextProperty, "DateStr");
                lbl5.SetBinding(Label.TextProperty, "HourStr");

                StackLayout sl = new StackLayout()
                {
                    Padding = new Thickness(10, 0, 10, 0),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children =
                    {
                        lbl1,
                        new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding = new Thickness(0, 0, 6, 0),
                            Children =
                            {
                                lbl3,lbl4,lbl2
                            }
                        }
                    }

                };
                View = sl;
            }
        }

        /// <summary>
        /// Created in ConstructUI and used by every refresh, so the constructor must run
        /// ConstructUI before OnAppearing subscribes to ItemSelected.
        /// </summary>
        ListView lstSlips;
        /// <summary>
        /// Replaced as a whole by PopulateListAsync rather than cleared and refilled. A refresh
        /// therefore binds a complete new list, and a failed read leaves the previous list in
        /// place.
        /// </summary>
        List<ItemData> itmList = new List<ItemData>();
        /// <summary>
        /// Set once by the constructor. PopulateListAsync reads it to add the current-account
        /// filter, and the edit action reads it to decide the OFV flag and whether VisitID is taken
        /// from the record.
        /// </summary>
        bool IsInVisit = false;

        public pgCollectionList(bool isInVisit)
        {
            // Stored before ConstructUI, and PopulateListAsync and the edit action read it later.
            IsInVisit = isInVisit;
            ConstructUI();
        }

        private void ConstructUI()
        {
            AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Pre, enumMNo.Documents, "ConstructUI() : ");

            Title = AppLocalization.LBL_COLLECTION;

            // RecycleElement reuses cells, which only works because every row has the same layout
            // and the fixed 86-unit height given with HasUnevenRows off.
            lstSlips = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = false,
                RowHeight = 86,
                ItemTemplate = new DataTemplate(typeof(ItemTemplate))
            };

            StackLayout sil = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    lstSlips
                }
            };
            this.Content = sil;
            AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Post, enumMNo.Documents, "ConstructUI() : ");
        }

        /// <summary>
        /// Builds a fresh ItemData list from the local database and stores it in itmList. It does
        /// not touch lstSlips, so callers rebind the view themselves.
        /// </summary>
        async Task PopulateListAsync()
        {
            // After this await with ConfigureAwait(false), the method continues without the
            // caller's synchronization context, so the query below does not run on the UI thread.
            // Callers resume on their own context before touching lstSlips.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
            AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Pre, enumMNo.Documents, "PopulateListAsync() : ");

            string addquery = "";
            // In a visit, only records whose CurrAcc or VCurrAcc equals the current account (CST)
            // are kept. Without a visit, all unsent records of the company and branch are listed.
            if (IsInVisit)
                addquery = string.Format(" and (s.CurrAcc = {0} or VCurrAcc = {0}) ", ((NSCurrAcc)Application.Current.Properties["CST"]).OID);

            // Column order matters to the reads below: 0 OID, 1 CType, 2 account code, 3 account
            // name, 4 amount times exchange rate, 5 RDate. An amount of 100 with rate 30 is
            // therefore listed as 3,000.00.
            string selectquery = string.Format("select s.OID, s.CType, c.Code, c.Name, s.Amount * s.ExRate, s.RDate " +
                "from ECollection s , CurrAcc c " +
                "where s.Company = {0} and s.Branch = {1} and c.OID = s.CurrAcc and s.IsSend = 0 " + addquery,
                ((NSCompany)Application.Current.Properties["ACMP"]).OID, ((NSBranch)Application.Current.Properties["ABCH"]).OID);

            // The list is built locally and only assigned to itmList once the reader has finished.
            var newList = new List<ItemData>();
            using (IDbQuery qc = AppVALVIVIO.dbService.database.CreateQuery(selectquery))
            {
                while (qc.Read())
                {
                    ItemData itd = new ItemData()
                    {
                        OId = qc.GetValueString(0),
                        CurrAccountName = qc.GetValueString(2) + "-" + qc.GetValueString(3),
                        Amount = (double)qc.GetValueDouble(4),
                        ActualDate = (DateTime)qc.GetValueDateTime(5)
                    };

                    // The stored numeric type is compared against each enumCollectionType value in
                    // turn; the first match sets the badge text, colour and Type.
                    int ctype = (int)qc.GetValueInt32(1);
                    if (ctype == (int)enumCollectionType.Cash)
                    {
                        itd.TypeName = "  " + AppLocalization.BTN_CASHCOLLECTION + "  ";
                        itd.SlipTypeColor = Color.LightSkyBlue;
                        itd.Type = enumCollectionType.Cash;
                    }
                    else if (ctype == (int)enumCollectionType.CreditCard)
                    {
                        itd.TypeName = "  " + AppLocalization.BTN_CCCOLLECTION + "  ";
                        itd.SlipTypeColor = Color.Green;
                        itd.Type = enumCollectionType.CreditCard;
                    }
                    else if (ctype == (int)enumCollectionType.Check)
                    {
                        itd.TypeName = "  " + AppLocalization.BTN_CHECKCOLLECTION + "  ";
                        itd.SlipTypeColor = Color.Tomato;
                        itd.Type = enumCollectionType.Check;
                    }
                    else if (ctype == (int)enumCollectionType.PNote)
                    {
                        itd.TypeName = "  " + AppLocalization.BTN_PNOTECOLLECTION + "  ";
                        itd.SlipTypeColor = Color.MediumPurple;
                        itd.Type = enumCollectionType.PNote;
                    }
                    else
                    {
                        itd.TypeName = "  HAVALE/EFT  ";
                        itd.SlipTypeColor = Color.MediumPurple;
                        itd.Type = enumCollectionType.Bank;
                    }

                    newList.Add(itd);
                }
            }
            // A single assignment, so readers of itmList see either the old list or the complete
            // new one.
            itmList = newList;

            AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Post, enumMNo.Documents, "PopulateListAsync() : ");
        }

        /// <summary>
        /// Reloads itmList and rebinds lstSlips. Being async void, it returns to OnAppearing or
        /// RefreshPage before the reload ends, so it catches its own errors, logs them and shows a
        /// notification.
        /// </summary>
        public async void RefreshItems()
        {
            AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Pre, enumMNo.Documents, "RefreshItems() : ");
            try
            {
                await PopulateListAsync();

                // The await above resumed on the caller's context, so the ListView is changed here
                // from the thread that called RefreshItems.
                lstSlips.BeginRefresh();
                // List<T> raises no change events, so the view only picks up new rows through a
                // new ItemsSource assignment; clearing it first drops the old binding before the
                // new list is set.
                lstSlips.ItemsSource = null;
                AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Inner, enumMNo.Documents, "RefreshItems() : BEGINREFRESH");
                lstSlips.ItemsSource = itmList;
                lstSlips.EndRefresh();
            }
            catch (Exception ex)
            {
                // The error log is tagged with the current account's OID, so this line expects CST
                // to hold an NSCurrAcc.
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Documents, ((NSCurrAcc)Application.Current.Properties["CST"]).OID, "RefreshItems() => " + ex.Message);
                OnNotify(new NSNotify()
                {
                    Type = enumNotifyType.Error,
                    Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message
                });
            }

            AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Post, enumMNo.Documents, "RefreshItems() : ");
        }

        /// <summary>
        /// Hands notifications to the running NSApplication, which handles how they are shown.
        /// </summary>
        public void OnNotify(NSNotify nSNotify)
        {
            ((NSApplication)Application.Current).OnNotify(nSNotify);
        }

        /// <summary>
        /// Calls RefreshItems so the list can be reloaded from outside the page without waiting for
        /// the reload to finish.
        /// </summary>
        public void RefreshPage()
        {
            RefreshItems();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Pre, enumMNo.Documents, "OnAppearing() : ");

            // Subscribed on every appearance and removed in OnDisappearing. The pair keeps exactly
            // one handler while the page is visible; without the removal each return to the page
            // would open one more action sheet per tap.
            lstSlips.ItemSelected += LstNotes_ItemSelected;
            RefreshItems();

            AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Post, enumMNo.Documents, "OnAppearing() : ");
        }

        /// <summary>
        /// Builds an action sheet for the tapped row. Edit and delete are offered only when VDSRD
        /// is not "Y", delete only when the collection parameter equals "02", and print is always
        /// offered. The selection is then cleared.
        /// </summary>
        private void LstNotes_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem at the end raises this event again with null; this check
            // ignores that second call.
            if (e.SelectedItem != null)
            {
                ActionSheetConfig cnf = new ActionSheetConfig();

                cnf.SetTitle(null);
                cnf.SetCancel(AppLocalization.BTN_CANCEL.ToUpper(), null);

                // Convert.ToString turns a null stored value into an empty string, which counts as
                // "not Y" and so still offers edit and delete.
                if (Convert.ToString(Application.Current.Properties["VDSRD"]) != "Y")
                {
                    cnf.Add(AppLocalization.BTN_EDIT, () =>
                    {
                        // The full NSCollection is loaded again by OId because ItemData only
                        // carries list fields.
                        NSCollection sc = AppVALVIVIO.odService.GetCollection(((ItemData)e.SelectedItem).OId);
                        // OFV records whether editing was started outside a visit: true when this
                        // page was opened without a visit, false inside one.
                        if (!IsInVisit)
                            Application.Current.Properties["OFV"] = true;
                        else
                            Application.Current.Properties["OFV"] = false;

                        // Outside a visit, the global VisitID is taken from the stored visit of
                        // the record. The string must be in a GUID format or the Guid constructor
                        // throws.
                        if (!IsInVisit)
                            AppVALVIVIO.VisitID = new Guid(AppVALVIVIO.odService.GetCollectionVisitID(((ItemData)e.SelectedItem).OId));

                        // The record's account becomes the current account so the edit page and
                        // later code work against it.
                        Application.Current.Properties["CST"] = sc.CurrAcc;

                        AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Inner, enumMNo.Documents, "LstSlipERPs_ItemSelected() : NAV POP ASYNC");
                        // This page is popped without waiting, and the edit page is then pushed on
                        // the master page's Detail navigation stack, so editing replaces the list
                        // rather than stacking on it.
                        Navigation.PopAsync();
                        // One edit page per collection type. A type outside these five cases pops
                        // the list and opens nothing.
                        if (sc.Type == enumCollectionType.Cash)
                        {
                            AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Inner, enumMNo.Documents, "LstSlipERPs_ItemSelected() : EDIT CASHCOLLECTION");
                            ((NSMasterPage)Application.Current.Properties["AMP"]).Detail.Navigation.PushAsync(new pgCashCollection(sc));
                        }

                        else if (sc.Type == enumCollectionType.CreditCard)
                        {
                            AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Inner, enumMNo.Documents, "LstSlipERPs_ItemSelected() : EDIT CCCOLLECTION");
                            ((NSMasterPage)Application.Current.Properties["AMP"]).Detail.Navigation.PushAsync(new pgCCCollection(sc));
                        }
                        else if (sc.Type == enumCollectionType.Check)
                        {
                            AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Inner, enumMNo.Documents, "LstSlipERPs_ItemSelected() : EDIT CHECKCOLLECTION");
                            ((NSMasterPage)Application.Current.Properties["AMP"]).Detail.Navigation.PushAsync(new pgCheckCollection(sc));
                        }
                        else if (sc.Type == enumCollectionType.PNote)
                        {
                            AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Inner, enumMNo.Documents, "LstSlipERPs_ItemSelected() : EDIT PNOTECOLLECTION");
                            ((NSMasterPage)Application.Current.Properties["AMP"]).Detail.Navigation.PushAsync(new pgPNoteCollection(sc));
                        }
                        else if (sc.Type == enumCollectionType.Bank)
                        {
                            AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Inner, enumMNo.Documents, "LstSlipERPs_ItemSelected() : EDIT BANKCOLLECTION");
                            ((NSMasterPage)Application.Current.Properties["AMP"]).Detail.Navigation.PushAsync(new pgBankCCollection(sc));
                        }
                    });

                    // Delete is allowed only when the collection authorization parameter equals
                    // exactly "02"; any other value, including empty, hides the option.
                    bool canDelete = true;
                    if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTCOLLECTION) != "02")
                        canDelete = false;

                    if (canDelete)
                    {
                        cnf.Add(AppLocalization.BTN_DELETE, async () =>
                        {
                            // Only a Yes answer runs the delete. The same variable is reused later
                            // for the risk question.
                            bool answer = await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_ASKDELETERECORD, AppLocalization.BTN_YES, AppLocalization.BTN_NO);
                            if (answer == true)
                            {
                                try
                                {

                                    NSCollection sc = AppVALVIVIO.odService.GetCollection(((ItemData)e.SelectedItem).OId);
                                    // The maturity and risk checks run only when parameter P0562
                                    // is on and the account has open sales orders or sales (their
                                    // totals add up to more than zero). Otherwise the record is
                                    // deleted directly.
                                    if (ParamHelper.GetBoolParameterValue("P0562") == true && (AppVALVIVIO.odService.GetCurrAccSalesOrderTotals(sc.CurrAcc.OID) + AppVALVIVIO.odService.GetCurrAccSalesTotals(sc.CurrAcc.OID)) > 0)
                                    {
                                        AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Inner, enumMNo.Documents, "LstSlipERPs_ItemSelected() : GETMATURITY");
                                        if (sc.CurrAcc.RiskActionOnSalesOrder != enumRiskAction.None)
                                        {
                                            // Maturity values are computed for a sales order using
                                            // the collection's amount, and IsWarn decides whether
                                            // the user sees a warning.
                                            CurrAccMaturityValues mv = sc.CurrAcc.GetMaturity(enumSlipType.SalesOrder, sc.Amount);
                                            if (mv.IsWarn == true)
                                            {
                                                AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Inner, enumMNo.Documents, "LstSlipERPs_ItemSelected() : WARN MATURITY");

                                                string answerstr = string.Format(AppLocalization.WARN_MATURITYEXCEEDED, string.Format("{0:#,##0.00#}", mv.MaturityAmount) + Application.Current.Properties["LCRNC"]?.ToString() + " / " +
                                                    mv.AvgMaturityDay.ToString() + "gün (" + mv.DocCount.ToString() + " belge)", string.Format("{0:#,##0.00#}{1}", mv.RequiredMinCollection, Application.Current.Properties["LCRNC"]));

                                                // When IsAvg is false, the second message is used,
                                                // which shows only the required minimum collection
                                                // and document count instead of the maturity amount
                                                // and average days.
                                                if (mv.IsAvg == false)
                                                    answerstr = string.Format(AppLocalization.WARN_MATURITYEXCEEDED2, string.Format("{0:#,##0.00#}{1} ({2} belge)", mv.RequiredMinCollection, Application.Current.Properties["LCRNC"], mv.DocCount));

                                                // WarnUser logs the message and lets the user
                                                // continue or cancel; Block logs it, shows it with
                                                // only a close button and stops the delete. Any
                                                // other action goes straight on.
                                                if (sc.CurrAcc.RiskActionOnSalesOrder == enumRiskAction.WarnUser)
                                                {
                                                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.OrderSlip, sc.CurrAcc.OID, answerstr);
                                                    if (!await DisplayAlert(AppLocalization.LBL_WARN, answerstr, AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL))
                                                        return;
                                                }
                                                else if (sc.CurrAcc.RiskActionOnSalesOrder == enumRiskAction.Block)
                                                {
                                                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.CashC, sc.CurrAcc.OID, answerstr);
                                                    await DisplayAlert(AppLocalization.LBL_WARN, answerstr, AppLocalization.LBL_CLOSE);
                                                    return;
                                                }
                                                AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Inner, enumMNo.Documents, "LstSlipERPs_ItemSelected() : WARN MATURITY ANSWER OK");
                                            }
                                        }
                                        // The amount is set to zero before the risk check, so
                                        // IsCollectionRisk receives this collection with a zero
                                        // amount.
                                        sc.Amount = 0;
                                        AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Inner, enumMNo.Documents, "LstSlipERPs_ItemSelected() : ISRISK");
                                        npRiskInfo ri = NSProductSlip.IsCollectionRisk(sc.CurrAcc, sc);
                                        // Only an active risk action with a positive risk amount
                                        // interrupts the delete, so a zero RiskAmount passes even
                                        // when the action is WarnUser or Block.
                                        if (ri.RiskAction != enumRiskAction.None && ri.RiskAmount > 0)
                                        {
                                            if (ri.RiskAction == enumRiskAction.WarnUser)
                                            {
                                                AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Inner, enumMNo.Documents, "LstSlipERPs_ItemSelected() : RISK WARN");

                                                answer = await DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.ASK_RISKEXCEEDED, string.Format("{0:#,##0.00#}", ri.RiskTotal),
                                                string.Format("{0:#,##0.00#}", ri.RiskAmount)), AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL);

                                                // Declining logs the risk message, shows a
                                                // save-error notification and leaves the record in
                                                // place.
                                                if (answer == false)
                                                {
                                                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.OrderSlip, sc.CurrAcc.OID, string.Format(AppLocalization.ASK_RISKEXCEEDED, string.Format("{0:#,##0.00#}", ri.RiskTotal),
                                                                string.Format("{0:#,##0.00#}", ri.RiskAmount)));

                                                    OnNotify(new NSNotify()
                                                    {
                                                        Type = enumNotifyType.Warn,
                                                        Data = AppLocalization.MSG_ERRWHLSAVE
                                                    });
                                                    return;
                                                }
                                            }
                                            else if (ri.RiskAction == enumRiskAction.Block)
                                            {
                                                // Block always stops the delete after logging and
                                                // showing the risk totals.
                                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.OrderSlip, sc.CurrAcc.OID, string.Format(AppLocalization.WARN_RISKEXCEEDED, string.Format("{0:#,##0.00#}", ri.RiskTotal),
                                                            string.Format("{0:#,##0.00#}", ri.RiskAmount)));

                                                await DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.WARN_RISKEXCEEDED, string.Format("{0:#,##0.00#}", ri.RiskTotal),
                                                string.Format("{0:#,##0.00#}", ri.RiskAmount)), AppLocalization.LBL_CLOSE);
                                                return;
                                            }
                                        }
                                    }

                                    // Reached only when no check returned early, and followed by a
                                    // success notification.
                                    AppVALVIVIO.odService.DeleteCollection(sc);
                                    OnNotify(new NSNotify()
                                    {
                                        Type = enumNotifyType.Success,
                                        Data = AppLocalization.MSG_RECORDDELETED
                                    });

                                    // Reloads itmList and rebinds lstSlips so the deleted row
                                    // disappears.
                                    await PopulateListAsync();
                                    lstSlips.BeginRefresh();
                                    lstSlips.ItemsSource = null;
                                    lstSlips.ItemsSource = itmList;
                                    lstSlips.EndRefresh();

                                    // When the master page is an mpStartup, its module items are
                                    // rebuilt after the delete; any other master page is left as
                                    // is.
                                    if (Application.Current.Properties["AMP"] is mpStartup)
                                        ((mpStartup)Application.Current.Properties["AMP"]).PrepareModulItems();
                                }
                                catch (Exception ex)
                                {
                                    // The error log uses the current account's OID, so it casts
                                    // CST to NSCurrAcc.
                                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Documents, ((NSCurrAcc)Application.Current.Properties["CST"]).OID, "COLLECTION.Delete() => " + ex.Message);
                                    OnNotify(new NSNotify()
                                    {
                                        Type = enumNotifyType.Error,
                                        Data = AppLocalization.LBL_ERRWHLDELETE + " " + ex.Message
                                    }); ;
                                }
                            }
                        });
                    }
                }

                // Printing is offered regardless of VDSRD and the delete parameter, after its own
                // Yes/No confirmation.
                cnf.Add(AppLocalization.BTN_PRINTSLIP, async () =>
                {
                    bool answer = false;

                    answer = await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.ASK_SLIPPRINT, AppLocalization.BTN_YES, AppLocalization.BTN_NO);

                    if (answer == true)
                    {
                        try
                        {
                            AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Inner, enumMNo.Documents, "LstSlipERPs_ItemSelected() : POPULATE ORDER START");
                            NSCollection sc = null;
                            // The record is loaded again by OId and passed to PrintHelper.
                            sc = AppVALVIVIO.odService.GetCollection(((ItemData)e.SelectedItem).OId);
                            PrintHelper printer = new PrintHelper();
                            printer.PrintCollection(sc);

                            // After printing, the list is reloaded and rebound the same way as
                            // after a delete.
                            await PopulateListAsync();
                            lstSlips.BeginRefresh();
                            lstSlips.ItemsSource = null;
                            lstSlips.ItemsSource = itmList;
                            lstSlips.EndRefresh();

                            OnNotify(new NSNotify()
                            {
                                Type = enumNotifyType.Success,
                                Data = AppLocalization.MSG_COMPLETE
                            });

                            UserDialogs.Instance.ActionSheet(cnf);

                            AppVALVIVIO.ProcessLogGetMethod(enumLogMethod.Inner, enumMNo.Documents, "LstSlipERPs_ItemSelected() : POPULATE ORDER OK");

                        }
                        catch (Exception ex)
                        {
                            int? CurrAccOID = null;
                            // The account OID is logged only when CST holds an NSCurrAcc;
                            // otherwise the error is logged with a null account.
                            if (Application.Current.Properties["CST"] is NSCurrAcc)
                            {
                                CurrAccOID = ((NSCurrAcc)Application.Current.Properties["CST"]).OID;
                            }
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Documents, CurrAccOID, "COLLECTION.PRINT() => " + ex.Message);
                            OnNotify(new NSNotify()
                            {
                                Type = enumNotifyType.Error,
                                Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message
                            });
                        }
                    }
                });

                // Shows the sheet with whatever options the checks above added; cancel is always
                // present.
                UserDialogs.Instance.ActionSheet(cnf);
            }

            // Clearing the selection lets the same row be tapped again to reopen the sheet, and
            // raises the null event filtered at the top.
            lstSlips.SelectedItem = null;
        }

        protected override void OnDisappearing()
        {
            // Matches the subscription in OnAppearing, so the handler count stays at one across
            // appearances.
            lstSlips.ItemSelected -= LstNotes_ItemSelected;
            base.OnDisappearing();
        }
    }
}
