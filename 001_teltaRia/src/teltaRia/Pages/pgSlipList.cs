/*
 * Lists the unsent sales documents (product slips and order slips) of the active company and
 * branch, optionally narrowed to the current customer, and offers per-row actions on them.
 * OnAppearing hooks row selection and calls RefreshItems, which awaits PopulateListAsync to run
 * one union SQL query into a fresh ItemData list and then rebinds the ListView to it. Tapping a
 * row builds an action sheet whose options depend on the slip type, app parameters and flags in
 * Application.Current.Properties. Each action loads the full slip through odService, and most
 * reload the list afterwards. App-wide state such as ACMP, ABCH, CST, PNDSP, VDSRD, OFV and AMP is
 * read from and written to Application.Current.Properties.
 */
using Xamarin.Forms;
using Rg.Plugins.Popup.Extensions;

using mobileNSCoreLib;
using mobileNSCoreLib.UI;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Objects;
using teltaRia.Core.Helpers;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using teltaRia.Pages.Popups;

using System;
using System.Linq;
using System.Net.Http;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using Acr.UserDialogs;
using Plugin.Permissions;
using static mobileNSCoreLib.Db.DbPersist;

namespace teltaRia.Pages
{
    /// <summary>
    /// Page that owns the slip list, the selection handler and the action sheet; it also implements
    /// INSPage's RefreshPage and OnNotify.
    /// </summary>
    public class pgSlipList : ContentPage, INSPage
    {
        /// <summary>
        /// Created once in ConstructUI; every later method assumes it is non-null, so ConstructUI
        /// must run from the constructor before the page appears.
        /// </summary>
        private ListView lstSlips;
        /// <summary>
        /// When true, the query is limited to the customer stored under "CST", and editing keeps
        /// the current visit instead of loading the slip's own visit ID.
        /// </summary>
        private bool IsInVisit = false;

        /// <summary>
        /// Flat row model bound by ItemTemplate; its values are filled once per query row in
        /// PopulateListAsync and never change afterwards.
        /// </summary>
        private class ItemData
        {
            public string OId { get; set; }

            public enumSlipType Type { get; set; }

            public string TypeName { get; set; }

            public string CurrAccountName { get; set; }

            public DateTime ActualDate { get; set; }

            public double GrandTotal { get; set; }

            public bool IsCancelled { get; set; }

            public string CancelledText { get; set; }

            public Color SlipTypeColor { get; set; }

            /// <summary>
            /// Gives red text for cancelled rows and black for all others.
            /// </summary>
            public Color RowForeColor
            {
                get
                {
                    if (IsCancelled)
                        return Color.Red;
                    else
                        return Color.Black;
                }
            }

            public string DocNo { get; set; }
            /// <summary>
            /// False for order-slip rows, because the order half of the query selects '' as
            /// DocumentNo; the template hides the document-number badge in that case.
            /// </summary>
            public bool ShowDocNo
            {
                get
                {
                    return !(String.IsNullOrEmpty(DocNo));
                }                
            }

            /// <summary>
            /// Fixed day.month.year pattern; for example 5 March 2024 14:07 gives "05.03.2024".
            /// </summary>
            public string DateStr
            {
                get
                {
                    return $"{ActualDate:dd.MM.yyyy}";
                }
            }

            /// <summary>
            /// 24-hour clock, so the same example gives "14:07".
            /// </summary>
            public string HourStr
            {
                get
                {
                    return $"{ActualDate:HH:mm}";
                }
            }

            /// <summary>
            /// Thousands grouping with two to three decimals; 1234.5 gives "1,234.50" and 1234.5678
            /// gives "1,234.568". Separators follow the current culture.
            /// </summary>
            public string FormattedGrandTotal
            {
                get
                {
                    return String.Format("{0:#,##0.00#}", GrandTotal);
                }
            }
        }

        /// <summary>
        /// Replaced wholesale by PopulateListAsync rather than edited in place; callers then
        /// reassign it to lstSlips.ItemsSource.
        /// </summary>
        List<ItemData> itmList = new List<ItemData>();

        /// <summary>
        /// Only builds the controls; data loading waits until OnAppearing.
        /// </summary>
        public pgSlipList(bool isInVisit)
        {
            this.IsInVisit = isInVisit;
            ConstructUI();
        }

        /// <summary>
        /// Builds a single full-page list inside a stack layout; the debug lines only trace timing
        /// when IsDebugMode is on.
        /// </summary>
        private void ConstructUI()
        {
            if (AppVALVIVIO.IsDebugMode)
                Debug.WriteLine($" {DateTime.Now.ToLongTimeString()} ******* pgSlipList.ConstructUI => Started");

            this.Title = AppLocalization.LBL_ORDERINVOICE;

			// With RecycleElement, cells are reused across rows, so all per-row content has to
			// come through bindings in ItemTemplate. The fixed 86-unit row height (uneven rows
			// off) must fit the template's three lines.
			lstSlips = new ListView(caching:ListViewCachingStrategy.RecycleElement)
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HasUnevenRows = false,
                RowHeight = 86,
                ItemTemplate = new DataTemplate(typeof(ItemTemplate))
			};

            StackLayout slMain = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            slMain.Children.Add(lstSlips);

            this.Content = slMain;

            if (AppVALVIVIO.IsDebugMode)
                Debug.WriteLine($" {DateTime.Now.ToLongTimeString()} ******* pgSlipList.ConstructUI => Finished");
        }

        /// <summary>
        /// Produces the suffix appended to invoice and waybill labels; for example Cash gives "-"
        /// plus the cash label, so the badge reads "  &lt;invoice label&gt;-&lt;cash label&gt;  ".
        /// </summary>
        private string GetPaymentStr(enumProductSlipPaymentMethod method)
        {
            if (method == enumProductSlipPaymentMethod.Cash)
            {
                return "-" + AppLocalization.LBL_PAY_CASH;
            }
            else if (method == enumProductSlipPaymentMethod.Payable)
            {
                return "-" + AppLocalization.LBL_PAY_PAYABLE;
            }
            else if (method == enumProductSlipPaymentMethod.PayableCash)
            {
                return "-" + AppLocalization.LBL_PAY_PAYABLECASH;
            }
            else if (method == enumProductSlipPaymentMethod.PayableChecks)
            {
                return "-" + AppLocalization.LBL_PAY_PAYABLECHECK;
            }
            else if (method == enumProductSlipPaymentMethod.PayableCreditCard)
            {
                return "-" + AppLocalization.LBL_PAY_PAYABLECREDITCARD;
            }
            else if (method == enumProductSlipPaymentMethod.PayablePNotes)
            {
                return "-" + AppLocalization.LBL_PAY_PAYABLEPNOTES;
            }

            // Any other payment method adds no suffix.
            return "";
        }

        /// <summary>
        /// Builds the row list from the local database; it does not touch the ListView, so callers
        /// must rebind after awaiting it.
        /// </summary>
        private async Task PopulateListAsync()
        {
            // ConfigureAwait(false) lets the rest of this method, including the database read, run
            // off the UI thread. The caller's own await still resumes on its original context.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            if (AppVALVIVIO.IsDebugMode)
                Debug.WriteLine($" {DateTime.Now.ToLongTimeString()} ******* pgSlipList.PopulateListAsync()");

            // Optional customer filter inserted into both halves of the union; it stays empty when
            // the page is not inside a visit.
            string strCA = "";

            string sqlSlipQuery = "";

            // The "PNDSP" key must exist in Properties, because a missing key makes the dictionary
            // indexer throw. Its value only decides which slip column the visit filter uses.
            if (Application.Current.Properties["PNDSP"] != null)
            {
                // Filters on the slip's CurrAcc column; the other branch filters on ShipTo.
                if (IsInVisit)
                {
                    strCA = $" and (s.CurrAcc = {(Application.Current.Properties["CST"] as NSCurrAcc).OID}) ";
                }

                // Unsent (IsSend = 0) product slips and order slips of the active company and
                // branch are merged with union all into the same ten columns. The left join keeps
                // slips without a cancel reason, whose reason name is then NULL.
                sqlSlipQuery = $"select s.OID, s.Type, c.Code, c.Name, s.GrandTotal, s.IsCanceled, cs.Name, s.RDate, s.PaymentMethod, s.DocumentNo from" +
                    $" EProductSlip s" +
                    $" left join CancelReason cs on (cs.OID = s.CancelReason)" +
                    $"," +
                    $" CurrAcc c" +
                    $" where s.Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID} and s.Branch = {(Application.Current.Properties["ABCH"] as NSBranch).OID}" +
                    $" and c.OID = s.ShipTo" +
                    $" and s.IsSend = 0 " +
                    strCA +
                    " union all " +
                    $"select s.OID, s.Type, c.Code, c.Name, s.GrandTotal, s.IsCanceled, cs.Name, s.RDate, s.PaymentMethod, '' as DocumentNo from" +
                $" EOrderSlip s" +
                $" left join CancelReason cs on (cs.OID = s.CancelReason) " +
                $" , CurrAcc c" +
                $" where s.Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID} and s.Branch = {(Application.Current.Properties["ABCH"] as NSBranch).OID}" +
                $" and c.OID = s.ShipTo" +
                $" and s.IsSend = 0 " +
                strCA;
            }
            else
            {
                // Without "PNDSP", the visit filter matches the delivery account (ShipTo) instead
                // of CurrAcc; the rest of the query is identical.
                if (IsInVisit)
                {
                    strCA = $" and (s.ShipTo = {(Application.Current.Properties["CST"] as NSCurrAcc).OID}) ";
                }

                sqlSlipQuery = $"select s.OID, s.Type, c.Code, c.Name, s.GrandTotal, s.IsCanceled, cs.Name, s.RDate, s.PaymentMethod, s.DocumentNo from" +
                $" EProductSlip s" +
                $" left join CancelReason cs on (cs.OID = s.CancelReason)" +
                $"," +
                $" CurrAcc c" +
                $" where s.Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID} and s.Branch = {(Application.Current.Properties["ABCH"] as NSBranch).OID}" +
                $" and c.OID = s.ShipTo" +
                $" and s.IsSend = 0 " +
                strCA +
                " union all " +
                $"select s.OID, s.Type, c.Code, c.Name, s.GrandTotal, s.IsCanceled, cs.Name, s.RDate, s.PaymentMethod, '' as DocumentNo from" +
                $" EOrderSlip s" +
                $" left join CancelReason cs on (cs.OID = s.CancelReason) " +
                $" , CurrAcc c" +
                $" where s.Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID} and s.Branch = {(Application.Current.Properties["ABCH"] as NSBranch).OID}" +
                $" and c.OID = s.ShipTo" +
                $" and s.IsSend = 0 " +
                strCA;
            }

            // Filled separately and swapped in at the end, so itmList never holds a half-built
            // list.
            var newList = new List<ItemData>();

            ItemData itmData;

            // Column order follows the select list: 0 OID, 1 Type, 2 Code, 3 Name, 4 GrandTotal, 5
            // IsCanceled, 6 reason name, 7 RDate, 8 PaymentMethod, 9 DocumentNo.
            using (mobileNSCoreLib.Db.IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(sqlSlipQuery))
            {
                while (query.Read())
                {
                    // A row whose OID is already in the list is skipped, so the first occurrence
                    // wins when the union returns the same OID twice.
                    if (newList.FindIndex(x => x.OId == query.GetValueString(0)) == -1)
                    {
                        // The .Value reads need non-null total, cancel flag and date columns; a
                        // NULL there throws and the refresh ends in the error notice. The account
                        // shows as code and name joined by a dash, for example "120-North".
                        itmData = new ItemData
                        {
                            OId = query.GetValueString(0),
                            CurrAccountName = $"{query.GetValueString(2)}-{query.GetValueString(3)}",
                            GrandTotal = query.GetValueDouble(4).Value,
                            IsCancelled = query.GetValueBool(5).Value,
                            CancelledText = query.GetValueString(6),
                            ActualDate = query.GetValueDateTime(7).Value,
                            DocNo = query.GetValueString(9)
                        };

                        // The numeric slip type sets the badge text, the badge colour and the
                        // enumSlipType that later chooses which service calls and menu options
                        // apply.
                        var typeVal = query.GetValueInt32(1).Value;

                        // Code 400 gets its own enum value. It is not in the print/PDF type lists,
                        // and the delete/cancel parameter checks do not cover it, so those two
                        // options show for it unless VDSRD is "Y".
                        if (typeVal == 400)
                        {
                            itmData.TypeName = "  BİREBİR DEĞİŞİM  ";
                            itmData.SlipTypeColor = Color.LightSkyBlue;
                            itmData.Type = enumSlipType.OneToOneExchange;
                        }
                        else if (typeVal == 110)
                        {
                            itmData.TypeName = $"  {AppLocalization.LBL_SALESORDER}  ";
                            itmData.SlipTypeColor = Color.LightSkyBlue;
                            itmData.Type = enumSlipType.SalesOrder;
                        }
                        else if (typeVal == 10)
                        {
                            // The payment method in column 8 is converted to the enum and turned
                            // into a suffix by GetPaymentStr; unknown values give no suffix.
                            itmData.TypeName = $"  {AppLocalization.LBL_SALESINVOICE}{GetPaymentStr((enumProductSlipPaymentMethod)Enum.ToObject(typeof(enumProductSlipPaymentMethod), query.GetValueInt32(8)))}  ";
                            itmData.SlipTypeColor = Color.Green;
                            itmData.Type = enumSlipType.SalesInvoice;
                        }
                        else if (typeVal == 30)
                        {
                            itmData.TypeName = $"  {AppLocalization.LBL_SALESWAYBILL}{GetPaymentStr((enumProductSlipPaymentMethod)Enum.ToObject(typeof(enumProductSlipPaymentMethod), query.GetValueInt32(8)))}  ";
                            itmData.SlipTypeColor = Color.Tomato;
                            itmData.Type = enumSlipType.SalesDispatch;
                        }
                        else if (typeVal == 33)
                        {
                            itmData.TypeName = "  Alıştan İade  ";
                            itmData.SlipTypeColor = Color.LightSkyBlue;
                            itmData.Type = enumSlipType.SalesOrder;
                        }
                        else
                        {
                            // Every type code not matched above falls here and is treated as
                            // SalesReturnDispatch.
                            itmData.TypeName = $"  {AppLocalization.LBL_RETURNFROMCUSTOMER}  ";
                            itmData.SlipTypeColor = Color.MediumPurple;
                            itmData.Type = enumSlipType.SalesReturnDispatch;
                        }

                        newList.Add(itmData);
                    }
                }
            }
            // Only the reference is swapped; the ListView keeps showing the old list until a
            // caller reassigns ItemsSource.
            itmList = newList;

            if (AppVALVIVIO.IsDebugMode)
                Debug.WriteLine($" {DateTime.Now.ToLongTimeString()} ******* pgSlipList.PopulateListAsync()");
        }

        /// <summary>
        /// async void, so callers cannot await it or see its exceptions. Any failure in loading or
        /// binding is logged and shown as a notification instead.
        /// </summary>
        public async void RefreshItems()
        {
            if (AppVALVIVIO.IsDebugMode)
                Debug.WriteLine($" {DateTime.Now.ToLongTimeString()} ******* pgSlipList.RefreshItems()");

            try
            {
                // Awaited without ConfigureAwait, so the binding below resumes on the caller's
                // context, which is the UI thread when called from OnAppearing.
                await PopulateListAsync();

                lstSlips.BeginRefresh();
                // A List<T> raises no change notifications, so reassigning ItemsSource is the only
                // way the view picks up the new rows. Clearing it first makes the reset complete.
                lstSlips.ItemsSource = null;

                if (AppVALVIVIO.IsDebugMode)
                    Debug.WriteLine($" {DateTime.Now.ToLongTimeString()} ******* pgSlipList.RefreshItems()");

                lstSlips.ItemsSource = itmList;
                lstSlips.EndRefresh();
            }
            catch (Exception ex)
            {
                // Logging reads the "CST" customer's OID for the log entry, then the user is told
                // that populating failed.
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Documents, (Application.Current.Properties["CST"] as NSCurrAcc).OID, $"RefreshItems() => {ex.Message}");
                OnNotify(new NSNotify { Type = enumNotifyType.NSError, Data = $"{AppLocalization.LBL_ERRWHLPOP} - {ex.Message}" });
            }

            if (AppVALVIVIO.IsDebugMode)
                Debug.WriteLine($" {DateTime.Now.ToLongTimeString()} ******* pgSlipList.RefreshItems()");
        }

        /// <summary>
        /// Forwards notifications to the application, which must be an NSApplication.
        /// </summary>
        public void OnNotify(NSNotify nSNotify)
        {
            (Application.Current as NSApplication).OnNotify(nSNotify);
        }

        /// <summary>
        /// INSPage entry point for outside callers; it performs the same reload as OnAppearing.
        /// </summary>
        public void RefreshPage()
        {
            RefreshItems();
        }

        /// <summary>
        /// Selection is wired here and unwired in OnDisappearing. Pairing them keeps exactly one
        /// subscription, so reappearing does not open the action sheet twice. The list reloads on
        /// every appearance, so changes made on pgSlip show up on return.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (AppVALVIVIO.IsDebugMode)
                Debug.WriteLine($" {DateTime.Now.ToLongTimeString()} ******* pgSlipList.OnAppearing()");

            lstSlips.ItemSelected += LstNotes_ItemSelected;
            RefreshItems();

            if (AppVALVIVIO.IsDebugMode)
                Debug.WriteLine($" {DateTime.Now.ToLongTimeString()} ******* pgSlipList.OnAppearing()");
        }

        /// <summary>
        /// Builds and shows the per-row action sheet. Because e.SelectedItem is fixed in the event
        /// args, the action closures still see the tapped row after the list selection is cleared
        /// at the end.
        /// </summary>
        private void LstNotes_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing lstSlips.SelectedItem raises this event again with a null item; this check
            // makes that second call do nothing except clear the selection again.
            if (e.SelectedItem != null)
            {
                // Cancelled slips offer no actions; the row is only deselected.
                if ((e.SelectedItem as ItemData).IsCancelled)
                {
                    lstSlips.SelectedItem = null;

                    return;
                }

                // Options are added in a fixed order: edit, delete, cancel, print, document
                // number, send, PDF. Each one is added only if its own conditions hold.
                ActionSheetConfig conf = new ActionSheetConfig();
                conf.SetTitle(null);
                conf.SetCancel(AppLocalization.BTN_CANCEL.ToUpper(), null);

                // "VDSRD" set to "Y" hides editing here, and also hides delete, cancel and
                // document-number change further down.
                if(Convert.ToString(Application.Current.Properties["VDSRD"]) != "Y")
                {
                    // Editing prepares app state for pgSlip and then replaces this page with it.
                    // The steps below must complete before navigation, because pgSlip reads the
                    // "CST" customer and the listing sets.
                    conf.Add(AppLocalization.BTN_EDIT, () =>
                    {
                        NSProductSlip slip = null;
                        // "OFV" records whether the slip is opened from outside a visit.
                        if (!IsInVisit)
                        {
                            Application.Current.Properties["OFV"] = true;
                        }
                        else
                        {
                            Application.Current.Properties["OFV"] = false;
                        }

                        // Order-type rows are loaded as order slips and all others as product
                        // slips. Outside a visit, the app's VisitID is taken from the slip's
                        // stored visit, and new Guid throws if that string is not a valid GUID.
                        if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesOrder)
                        {
                            slip = AppVALVIVIO.odService.GetOrderSlip((e.SelectedItem as ItemData).OId);
                            if (!IsInVisit)
                            {
                                AppVALVIVIO.VisitID = new Guid(AppVALVIVIO.odService.GetOrderSlipVisitID(slip.OID));
                            }
                        }
                        else
                        {
                            slip = AppVALVIVIO.odService.GetProductSlip((e.SelectedItem as ItemData).OId);
                            if (!IsInVisit)
                            {
                                AppVALVIVIO.VisitID = new Guid(AppVALVIVIO.odService.GetProductSlipVisitID(slip.OID));
                            }
                        }


                        // Makes the slip's account the current customer and caches its five
                        // listing OID sets, types 0 to 4, under fixed property keys.
                        Application.Current.Properties["CST"] = slip.CurrAcc;
                        Application.Current.Properties["CurrAccInPrdList"] = AppVALVIVIO.odService.GetCurrAccListingOIDs(slip.CurrAcc, 0);
                        Application.Current.Properties["CurrAccOutPrdList"] = AppVALVIVIO.odService.GetCurrAccListingOIDs(slip.CurrAcc, 1);
                        Application.Current.Properties["CurrAccAppePrdList"] = AppVALVIVIO.odService.GetCurrAccListingOIDs(slip.CurrAcc, 2);
                        Application.Current.Properties["CurrAccCatPrdList"] = AppVALVIVIO.odService.GetCurrAccListingOIDs(slip.CurrAcc, 3);
                        Application.Current.Properties["CurrAccMandPrdList"] = AppVALVIVIO.odService.GetCurrAccListingOIDs(slip.CurrAcc, 4);
                       

                        // Discounts and maturities are recalculated before the slip reaches the
                        // editor.
                        slip.CalculateDiscounts(false);
                        slip.FillMaturities(false);
                        foreach (var itm in slip.Items)
                        {
                            // Each item's maturity group is matched by due day; Find gives null
                            // when no entry matches, and items without a maturity list are left as
                            // they are.
                            if (itm.MaturityList != null && itm.MaturityList.Count > 0)
                            {
                                itm.MaturityGroup = itm.MaturityList.Find(o => o.MaturityDay == itm.DueDay);
                            }
                        }

                        // This page is popped first, and then the master page stored under "AMP"
                        // opens pgSlip with the row's type and the loaded slip.
                        Navigation.PopAsync();

                        (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgSlip((e.SelectedItem as ItemData).Type, slip));
                    });
                }

                // Delete is offered by default. For the four mapped types, it stays only when the
                // type's authority parameter equals "02".
                bool showDelete = true;

                if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesOrder)
                {
                    if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESORDER) != "02")
                    {
                        showDelete = false;
                    }
                }
                else if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesInvoice)
                {
                    if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESINV) != "02")
                    {
                        showDelete = false;
                    }
                }
                else if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesDispatch)
                {
                    if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESWYBILL) != "02")
                    {
                        showDelete = false;
                    }
                }
                else if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesReturnDispatch)
                {
                    if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTCUSTOMERRETURN) != "02")
                    {
                        showDelete = false;
                    }
                }

                // VDSRD overrides the type checks above in every case.
                if (Convert.ToString(Application.Current.Properties["VDSRD"]) == "Y")
                {
                    showDelete = false;
                }

                if (showDelete)
                {
                    // Delete asks for confirmation, removes the slip through the matching order or
                    // product service, reloads the list, and then refreshes the startup master
                    // page's module items if that page is active.
                    conf.Add(AppLocalization.BTN_DELETE, async () =>
                    {
                        if (await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_ASKDELETERECORD, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                        {
                            try
                            {
                                
                                NSProductSlip slip = null;

                                if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesOrder)
                                {
                                    slip = AppVALVIVIO.odService.GetOrderSlip((e.SelectedItem as ItemData).OId);
                                    AppVALVIVIO.odService.DeleteOrderSlip(slip);

                                }
                                else
                                {
                                    slip = AppVALVIVIO.odService.GetProductSlip((e.SelectedItem as ItemData).OId);
                                    AppVALVIVIO.odService.DeleteProductSlip(slip);
                                }

                                OnNotify(new NSNotify { Type = enumNotifyType.NSInformation, Data = AppLocalization.MSG_RECORDDELETED });

                                // Same reload-and-rebind sequence as RefreshItems. It must stay in
                                // this order: populate first, then reassign ItemsSource.
                                await PopulateListAsync();

                                lstSlips.BeginRefresh();
                                lstSlips.ItemsSource = null;
                                lstSlips.ItemsSource = itmList;
                                lstSlips.EndRefresh();

                                // Only an mpStartup master page gets PrepareModulItems; any other
                                // page type under "AMP" is left untouched.
                                if (Application.Current.Properties["AMP"] is mpStartup)
                                {
                                    (Application.Current.Properties["AMP"] as mpStartup).PrepareModulItems();
                                }
                            }
                            catch (Exception ex)
                            {
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Documents, (Application.Current.Properties["CST"] as NSCurrAcc).OID, $"SLIPS.Delete() => {ex.Message}");
                                OnNotify(new NSNotify { Type = enumNotifyType.NSError, Data = $"{AppLocalization.LBL_ERRWHLDELETE} {ex.Message}" });
                            }
                        }
                    });
                }

                // Cancellation uses the same parameters as delete but requires "03". A type whose
                // parameter is "02" therefore gets delete and never cancel, and the reverse holds
                // for "03".
                bool showCancell = true;

                if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesOrder)
                {
                    if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESORDER) != "03")
                    {
                        showCancell = false;
                    }
                }
                else if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesInvoice)
                {
                    if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESINV) != "03")
                    {
                        showCancell = false;
                    }
                }
                else if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesDispatch)
                {
                    if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESWYBILL) != "03")
                    {
                        showCancell = false;
                    }
                }
                else if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesReturnDispatch)
                {
                    if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTCUSTOMERRETURN) != "03")
                    {
                        showCancell = false;
                    }
                }

                if (Convert.ToString(Application.Current.Properties["VDSRD"]) == "Y")
                {
                    showCancell = false;
                }

                if (showCancell)
                {
                    conf.Add(AppLocalization.BTN_CANCELSLIP, async () =>
                    {
                        // After confirmation, a second sheet lists the cancel reasons; the slip is
                        // only loaded and cancelled when a reason is picked, inside that reason's
                        // callback.
                        if (await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_ASKCANCELSLIP, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                        {
                            try
                            {
                                NSProductSlip slip = null;

                                // The cancel button on this inner sheet has no action, so
                                // dismissing it leaves the slip unchanged.
                                ActionSheetConfig sconf = new ActionSheetConfig();
                                sconf.SetTitle(AppLocalization.LBL_CHOOSEREASON);
                                sconf.SetCancel(AppLocalization.BTN_CANCEL.ToUpper(), null);

                                foreach (var reas in AppVALVIVIO.odService.GetCancelReasons())
                                {
                                    // Each callback captures its own loop variable, so the chosen
                                    // reason's OID is passed on. The callbacks share the single
                                    // slip variable declared above.
                                    sconf.Add(reas.Name, async () =>
                                    {
                                        try
                                        {
                                            if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesOrder)
                                            {
                                                slip = AppVALVIVIO.odService.GetOrderSlip((e.SelectedItem as ItemData).OId);
                                                AppVALVIVIO.odService.CancelSalesOrderSlip(slip, reas.OID);
                                            }
                                            else
                                            {
                                                slip = AppVALVIVIO.odService.GetProductSlip((e.SelectedItem as ItemData).OId);
                                                AppVALVIVIO.odService.CancelProductSlip(slip, reas.OID);
                                            }

                                            await PopulateListAsync();

                                            lstSlips.BeginRefresh();
                                            lstSlips.ItemsSource = null;
                                            lstSlips.ItemsSource = itmList;
                                            lstSlips.EndRefresh();


                                            OnNotify(new NSNotify { Type = enumNotifyType.NSInformation, Data = AppLocalization.MSG_SLIPCANCELED });
                                        }
                                        catch (Exception ex)
                                        {
                                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Documents, (Application.Current.Properties["CST"] as NSCurrAcc).OID, $"SLIPS.CANCEL(1) => {ex.Message}");
                                            OnNotify(new NSNotify { Type = enumNotifyType.NSError, Data = $"{AppLocalization.LBL_ERRWHLDELETE} {ex.Message}" });
                                        }
                                    });
                                }

                                // Showing the sheet returns at once; the outer try only covers
                                // building it, and failures during the actual cancel are caught
                                // inside each reason callback.
                                Acr.UserDialogs.UserDialogs.Instance.ActionSheet(sconf);
                            }
                            catch (Exception ex)
                            {
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Documents, (Application.Current.Properties["CST"] as NSCurrAcc).OID, $"SLIPS.CANCEL(2) => {ex.Message}");
                                OnNotify(new NSNotify { Type = enumNotifyType.NSError, Data = $"{AppLocalization.LBL_ERRWHLDELETE} {ex.Message}" });
                            }
                        }
                    });
                }

                // Print is offered only for these sales and return types; other types, such as
                // code 400 rows, get no print option.
                if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesOrder || 
                    (e.SelectedItem as ItemData).Type == enumSlipType.SalesInvoice || 
                    (e.SelectedItem as ItemData).Type == enumSlipType.SalesDispatch ||
                    (e.SelectedItem as ItemData).Type == enumSlipType.SalesReturnDispatch || 
                    (e.SelectedItem as ItemData).Type == enumSlipType.SalesReturnInvoice)
                {
                    conf.Add(AppLocalization.BTN_PRINTSLIP, async () =>
                    {
                        if (await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.ASK_SLIPPRINT, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                        {
                            try
                            {
                                NSProductSlip slip = null;

                                if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesOrder)
                                {
                                    slip = AppVALVIVIO.odService.GetOrderSlip((e.SelectedItem as ItemData).OId);
                                }
                                else
                                {
                                    slip = AppVALVIVIO.odService.GetProductSlip((e.SelectedItem as ItemData).OId);
                                }

                                // When parameter P0678 is non-empty, the user picks between two
                                // print choices whose labels are the values of P0501 and P0678.
                                // Each choice passes its own value to PrintSlip.
                                if (!String.IsNullOrEmpty(ParamHelper.GetStringParameterValue("P0678")))
                                {
                                    ActionSheetConfig pconf = new ActionSheetConfig();
                                    pconf.SetTitle(null);
                                    // No cancel button, so the sheet can only be left by choosing
                                    // a print choice.
                                    pconf.SetCancel(null, null);

                                    pconf.Add(ParamHelper.GetStringParameterValue("P0501"), () =>
                                    {
                                        PrintHelper firstHlp = new PrintHelper();
                                        firstHlp.PrintSlip(slip, ParamHelper.GetStringParameterValue("P0501"));
                                    });

                                    pconf.Add(ParamHelper.GetStringParameterValue("P0678"), () =>
                                    {
                                        PrintHelper secondHlp = new PrintHelper();
                                        secondHlp.PrintSlip(slip, ParamHelper.GetStringParameterValue("P0678"));
                                    });

                                    Acr.UserDialogs.UserDialogs.Instance.ActionSheet(pconf);
                                }
                                else
                                {
                                    // With no second choice configured, the slip prints with a
                                    // null second argument.
                                    var prHlp = new PrintHelper();
                                    prHlp.PrintSlip(slip, null);
                                }

                                // This reload and the completion notice run right after the choice
                                // sheet is shown, not after the chosen print has finished.
                                await PopulateListAsync();

                                lstSlips.BeginRefresh();
                                lstSlips.ItemsSource = null;
                                lstSlips.ItemsSource = itmList;
                                lstSlips.EndRefresh();

                                OnNotify(new NSNotify { Type = enumNotifyType.NSInformation, Data = AppLocalization.MSG_COMPLETE });
                            }
                            catch (Exception ex)
                            {
                                // Unlike the other handlers, the customer OID for the log is read
                                // only if "CST" really holds an NSCurrAcc; otherwise it stays
                                // null.
                                int? currPPCode = null;

                                if (Application.Current.Properties["CST"] is NSCurrAcc)
                                {
                                    currPPCode = (Application.Current.Properties["CST"] as NSCurrAcc).OID;
                                }
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Documents, currPPCode, $"SLIPS.PRINT() => {ex.Message}");
                                OnNotify(new NSNotify { Type = enumNotifyType.NSError, Data = $"{AppLocalization.LBL_ERRWHLPOP} {ex.Message}" });
                            }
                        }
                    });
                }

                // Parameter P0545 enables changing the document number for invoices, waybills and
                // customer returns; order-type rows never get this option.
                if (ParamHelper.GetBoolParameterValue("P0545") == true)
                {
                    if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesInvoice ||
                        (e.SelectedItem as ItemData).Type == enumSlipType.SalesDispatch ||
                        (e.SelectedItem as ItemData).Type == enumSlipType.SalesReturnDispatch)
                    {
                        if (Convert.ToString(Application.Current.Properties["VDSRD"]) != "Y")
                        {
                            conf.Add("Belge No Değiştir", async () =>
                            {
                                try
                                {
                                    NSProductSlip slip = null;

                                    if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesInvoice)
                                    {
                                        // Both branches load a product slip, because every type
                                        // allowed here is stored as a product slip.
                                        slip = AppVALVIVIO.odService.GetProductSlip((e.SelectedItem as ItemData).OId);
                                    }
                                    else if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesDispatch || (e.SelectedItem as ItemData).Type == enumSlipType.SalesReturnDispatch)
                                    {
                                        slip = AppVALVIVIO.odService.GetProductSlip((e.SelectedItem as ItemData).OId);
                                    }

                                    // The ppDocNo popup receives the loaded slip; the two false
                                    // arguments are passed to it as they stand.
                                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new ppDocNo(slip, false, false), true);

                                    OnNotify(new NSNotify { Type = enumNotifyType.NSInformation, Data = AppLocalization.MSG_RECORDDELETED });

                                    await PopulateListAsync();

                                    lstSlips.BeginRefresh();
                                    lstSlips.ItemsSource = null;
                                    lstSlips.ItemsSource = itmList;
                                    lstSlips.EndRefresh();
                                }
                                catch (Exception ex)
                                {
                                    OnNotify(new NSNotify { Type = enumNotifyType.NSError, Data = $"{ex.Message}" });
                                }
                            });
                        }
                    }
                }

                // Parameter P0554 enables sending a single slip. After confirmation, both branches
                // do the same thing.
                if (ParamHelper.GetBoolParameterValue("P0554") == true)
                {
                     conf.Add(AppLocalization.SYNC_SENDDATA, async () =>
                     {
                         if (await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.ASK_SENDINGDATA, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                         {
                            try
                            {
                                if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesOrder)
                                {
                                     // On the main thread, the single-slip sync popup is pushed
                                     // for this row's OID, but only if the REST service reports
                                     // itself available; otherwise nothing happens and no message
                                     // is shown.
                                     Device.BeginInvokeOnMainThread(() =>
                                     {
                                         if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                                         {
                                             Navigation.PushPopupAsync(new ppSyncSingle((e.SelectedItem as ItemData).OId), false);
                                         }
                                     });
                                }
                                else
                                {
                                     Device.BeginInvokeOnMainThread(() =>
                                     {
                                         if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                                         {
                                             Navigation.PushPopupAsync(new ppSyncSingle((e.SelectedItem as ItemData).OId), false);
                                         }
                                     });
                                }
                            }
                            catch (Exception ex)
                            {
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Documents, (Application.Current.Properties["CST"] as NSCurrAcc).OID, $"SLIPS.CANCEL(2) => {ex.Message}");
                                OnNotify(new NSNotify { Type = enumNotifyType.NSError, Data = $"{AppLocalization.LBL_ERRWHLDELETE} {ex.Message}" });
                            }
                         }
                     });
                }

                // PDF uses the same type list as print but skips the confirmation and the choice
                // sheet, and does not reload the list.
                if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesOrder ||
                    (e.SelectedItem as ItemData).Type == enumSlipType.SalesInvoice ||
                    (e.SelectedItem as ItemData).Type == enumSlipType.SalesDispatch ||
                    (e.SelectedItem as ItemData).Type == enumSlipType.SalesReturnDispatch ||
                    (e.SelectedItem as ItemData).Type == enumSlipType.SalesReturnInvoice)
                {
                    conf.Add("PDF", () =>
                    {
                        try
                        {
                            NSProductSlip slip = null;

                            if ((e.SelectedItem as ItemData).Type == enumSlipType.SalesOrder)
                            {
                                slip = AppVALVIVIO.odService.GetOrderSlip((e.SelectedItem as ItemData).OId);
                            }
                            else
                            {
                                slip = AppVALVIVIO.odService.GetProductSlip((e.SelectedItem as ItemData).OId);
                            }

                            PrintHelper pHlp = new PrintHelper();
                            // Always prints with a null second argument, even when P0678 is
                            // configured.
                            pHlp.PrintSlip(slip, null);
                        }
                        catch (Exception ex)
                        {
                            int? currPPCode = null;

                            if (Application.Current.Properties["CST"] is NSCurrAcc)
                            {
                                currPPCode = (Application.Current.Properties["CST"] as NSCurrAcc).OID;
                            }
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Documents, currPPCode, $"SLIPS.PRINT() => {ex.Message}");
                            OnNotify(new NSNotify { Type = enumNotifyType.NSError, Data = $"{AppLocalization.LBL_ERRWHLPOP} {ex.Message}" });
                        }
                    });
                }

                // Shows the assembled sheet. It always has at least the cancel button, even when
                // every conditional option is hidden.
                Acr.UserDialogs.UserDialogs.Instance.ActionSheet(conf);
            }

            // Clears the highlight so the same row can be tapped again, since ItemSelected only
            // fires when the selection changes.
            lstSlips.SelectedItem = null;
        }

        /// <summary>
        /// Removes the handler added in OnAppearing, so a page that is not visible no longer reacts
        /// to selections.
        /// </summary>
        protected override void OnDisappearing()
        {
            lstSlips.ItemSelected -= LstNotes_ItemSelected;

            base.OnDisappearing();
        }


        /// <summary>
        /// Row cell for lstSlips. Every value comes from ItemData through string-named bindings, so
        /// renaming an ItemData property breaks the matching binding without a compile error.
        /// </summary>
        public class ItemTemplate : ViewCell
        {
            public ItemTemplate()
            {
                Label lblCurrAcc = new Label
                {
                    TextColor = Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium)
                };

                // FillAndExpand together with End text alignment pushes the total to the right end
                // of the row's horizontal line.
                Label lblGrandTotal = new Label
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HorizontalTextAlignment = TextAlignment.End,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium)
                };

                // Red badge that shows the cancel reason name; it is visible only for cancelled
                // rows.
                Label lblCancelled = new Label
                {
                    BackgroundColor = Color.Red,
                    TextColor = Color.White,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.XSmall)
                };

                // Its background comes from SlipTypeColor, so the badge colour follows the type
                // code chosen in PopulateListAsync.
                Label lblSlipType = new Label
                {
                    TextColor = Color.White,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.XSmall)
                };

                Label lblActualDate = new Label
                {
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                    TextColor = Color.DarkGray,
                    FontAttributes = FontAttributes.Bold,
                };

                Label lblActualHour = new Label
                {
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    TextColor = Color.DarkGray
                };

                Label lblDocNo = new Label
                {
                    TextColor = Color.Black,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.XSmall),
                    FontAttributes = FontAttributes.Bold
                };

                // Fixed-width badge for the document number; it is hidden through ShowDocNo when
                // DocNo is null or empty.
                Frame fDocNo = new Frame
                {
                    CornerRadius = 6,
                    Padding = new Thickness(6, 6, 6, 6),
                    BackgroundColor = Color.FromHex("#FB8C00"),
                    HorizontalOptions = LayoutOptions.End,
                    WidthRequest = 90,
                    Content = new StackLayout()
                    {
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Children =
                        {
                            lblDocNo
                        }
                    }
                };

                // Binding paths must match ItemData property names exactly; this includes computed
                // ones such as ShowDocNo, FormattedGrandTotal, DateStr and HourStr.
                lblDocNo.SetBinding(Label.TextProperty, new Binding("DocNo"));
                fDocNo.SetBinding(Frame.IsVisibleProperty, new Binding("ShowDocNo"));
                lblCurrAcc.SetBinding(Label.TextProperty, new Binding("CurrAccountName"));
                lblGrandTotal.SetBinding(Label.TextProperty, new Binding("FormattedGrandTotal"));
                lblCancelled.SetBinding(Label.TextProperty, new Binding("CancelledText"));
                lblCancelled.SetBinding(Label.IsVisibleProperty, new Binding("IsCancelled"));
                lblSlipType.SetBinding(Label.TextProperty, new Binding("TypeName"));
                lblSlipType.SetBinding(Label.BackgroundColorProperty, new Binding("SlipTypeColor"));
                lblActualDate.SetBinding(Label.TextProperty, new Binding("DateStr"));
                lblActualHour.SetBinding(Label.TextProperty, new Binding("HourStr"));

                // Three stacked lines: the account name; a horizontal row with the cancel badge,
                // type badge, date, hour and total; and the document-number badge.
                StackLayout slLine1 = new StackLayout
                {
                    Padding = new Thickness(10, 0, 10, 0),
                    Orientation = StackOrientation.Vertical,
                    Children = {
                        lblCurrAcc,
                        new StackLayout(){Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children = { lblCancelled,
                            lblSlipType,
                            lblActualDate,
                            lblActualHour,
                        lblGrandTotal }, Padding = new Thickness(0,0,6,0) },
                        fDocNo},
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2
                };

                // The whole row is this single vertical stack.
                View = slLine1;
            }
        }
    }

}
