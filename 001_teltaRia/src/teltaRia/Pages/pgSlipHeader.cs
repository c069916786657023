/*
 * Builds the header screen for a product slip that is shared through
 * Application.Current.Properties under "SLIP". It binds the slip's header fields to controls: the
 * VAT switch, due date and due days, ship-to date, the two descriptions, the payment method and
 * the two spec-code pickers plus the project-code picker. It shows, hides or locks sections
 * according to parameters read through ParamHelper. ConstructUI lays out four cards and queues
 * PopulateSelectionItems on the main thread; that method fills the pickers from the local database
 * and keeps parallel id lists, so a picker position can be turned into an OID. OnAppearing
 * attaches the selection handlers and applies a dispatch account or proposal left in the property
 * bag by pages this one pushes. OnDisappearing writes the final picker choices back into the slip
 * and stores the slip again.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Threading.Tasks;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Xamarin.Forms;
using System.Windows.Input;
using mobileNSCoreLib.UI;
using mobileNSCoreLib.Objects;

namespace teltaRia.Pages
{
    public class pgSlipHeader : NSPage
    {
        /// <summary>
        /// The slip being edited, taken from Properties["SLIP"] and also used as the
        /// BindingContext. Bindings and the handlers' direct assignments therefore change the same
        /// object.
        /// </summary>
        NSProductSlip slip;

        /// <summary>
        /// Parallel id list for spSpecCode1: entry i is the OID of picker item i, and entry 0 is -1
        /// for the leading "not available" item. If the query returns rows (12,"A") and (15,"B"),
        /// the picker holds [NA, A, B] and this list holds [-1, 12, 15], so selecting position 2
        /// yields OID 15.
        /// </summary>
        List<int> specList1 = new List<int>();
        /// <summary>
        /// Same layout as specList1, for spSpecCode2 (ship-to spec codes).
        /// </summary>
        List<int> specList2 = new List<int>();
        /// <summary>
        /// Same layout as specList1, for spProjectCode.
        /// </summary>
        List<int> projectList = new List<int>();

        Switch swVATIncluded;
        Picker spSpecCode1;
        Picker spSpecCode2;
        Picker spProjectCode;
        Picker spPaymentMethod;
        DatePicker spDueDate;
        DatePicker spShipToDate;
        Entry edDueDay;
        Entry edDesc1;
        Entry edDesc2;
        /// <summary>
        /// Hidden by PopulateSelectionItems when no spec code 2 rows were loaded.
        /// </summary>
        StackLayout pnlSpecCode2;
        /// <summary>
        /// Hidden by PopulateSelectionItems when no project rows were loaded.
        /// </summary>
        StackLayout pnlProjectCode;
        Button btnDispatchCurrAcc;
        Button btnProposalSlips;
        /// <summary>
        /// Shows the exchange rate computed in SpSpecCode2_SelectedIndexChanged; visible only when
        /// the OKOD2DOVIZ parameter is on.
        /// </summary>
        Label edtExRate;

        public override void ConstructUI()
        {
            Title = AppLocalization.LBL_SLIPHEADER;

            // A slip must already be stored under "SLIP"; the as-cast gives null for a missing or
            // different object, and the following lines dereference slip straight away.
            slip = (Application.Current.Properties["SLIP"]) as NSProductSlip;
            BindingContext = slip;

            swVATIncluded = new Switch();
            // Sales orders use the order VAT-edit parameter and every other slip type uses the
            // invoice/waybill one. The VAT section in the layout copies this IsEnabled value as
            // its visibility, so a non-editable switch is also hidden.
            swVATIncluded.IsEnabled = ParamHelper.GetBoolParameterValue((slip.Type == enumSlipType.SalesOrder ? ParamHelper.PRM_ORDERSLIPVATTYPEEDIT : ParamHelper.PRM_INVWYBILLVATTYPEEDIT));
            // Pushes the customer list filtered to accounts without a main distributor.
            // OnAppearing applies whatever account is found under "ACT_CURRACCSLIP" when this page
            // shows again.
            btnDispatchCurrAcc = new Button() { Style = Styles.ButtonEntryStyle, Text = slip.DispatchCurrAcc.Name, Command = new Command(async () => { await Navigation.PushAsync(new pgOfflineCustList(" and DistributorMainCustomer is null ", true), false); }) };
            // Visible only when P2398 is on. It pushes the proposal list for the slip's main
            // account, and OnAppearing picks up the result from the "WMS_ORDEROID" and
            // "WMS_CURRACCNAME" keys.
            btnProposalSlips = new Button() { IsVisible = ParamHelper.GetBoolParameterValue("P2398"), Style = Styles.ButtonEntryStyle, Text = "TEKLİF SEÇİN...", Command = new Command(async () => { await Navigation.PushAsync(new pgWMSProposalList(slip.CurrAcc.OID, 1), false); }) };

            string dueDate = AppLocalization.LBL_MATURITY;
            string shipToDateTitle = AppLocalization.LBL_SHIPTODATE;

            // A non-empty BTTSHIPMENTURL parameter swaps both date captions. The same check
            // further down forces the ship-to date to be shown but read-only.
            if (!string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("BTTSHIPMENTURL")))
            {
                dueDate = "G2M-DFU Sevk tarihi";
                shipToDateTitle = "BTSM Sevk tarihi";
            }

            spSpecCode1 = new Picker();
            spSpecCode2 = new Picker();
            spProjectCode = new Picker();
            edDesc1 = new Entry() { TextColor = Colors.DarkGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium) };
            edDesc2 = new Entry() { TextColor = Colors.DarkGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium) };
            // P0643 disables the due date picker and the due day entry together, so neither route
            // to the due date stays editable.
            spDueDate = new DatePicker() { IsEnabled = !ParamHelper.GetBoolParameterValue("P0643") };
            edDueDay = new Entry { TextColor = Colors.DarkGray, Keyboard = Keyboard.Numeric, WidthRequest = 120, IsEnabled = !ParamHelper.GetBoolParameterValue("P0643") };
            // The ship-to section in the layout copies this IsVisible value when the layout is
            // created. The override in the next block therefore has to run before mainLayout is
            // built.
            spShipToDate = new DatePicker() { IsVisible = ParamHelper.GetBoolParameterValue("P1170") };

            if (!string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("BTTSHIPMENTURL")))
            {
                spShipToDate.IsVisible = true;
                spShipToDate.IsEnabled = false;
            }

            spPaymentMethod = new Picker();
            // Payment caption and picker are grouped so a single IsVisible toggles both.
            StackLayout slPaymentType = new StackLayout { Orientation = StackOrientation.Vertical, Children = { new Label { Text = AppLocalization.LBL_PAYMENTMETHOD, TextColor = Colors.MediumGrey }, spPaymentMethod } };

            edtExRate = new Label() { HorizontalOptions = LayoutOptions.FillAndExpand };

            edtExRate.IsVisible = ParamHelper.GetBoolParameterValue("OKOD2DOVIZ");

            // Item order is significant: the payment handler and OnDisappearing convert
            // SelectedIndex straight into enumProductSlipPaymentMethod. Position i must equal enum
            // value i, and inserting or reordering an item shifts every mapping.
            spPaymentMethod.Items.Add(AppLocalization.LBL_PAY_CASH);
            spPaymentMethod.Items.Add(AppLocalization.LBL_PAY_PAYABLE);
            spPaymentMethod.Items.Add(AppLocalization.LBL_PAY_PAYABLECREDITCARD);
            spPaymentMethod.Items.Add(AppLocalization.LBL_PAY_PAYABLECHECK);
            spPaymentMethod.Items.Add(AppLocalization.LBL_PAY_PAYABLEPNOTES);
            spPaymentMethod.Items.Add(AppLocalization.LBL_PAY_PAYABLECASH);

            // Payment section visibility: sales orders follow P0630, all other slip types follow
            // P0631.
            if (slip.Type == enumSlipType.SalesOrder)
            {
                if (ParamHelper.GetBoolParameterValue("P0630"))
                {
                    slPaymentType.IsVisible = true;
                }
                else
                {
                    slPaymentType.IsVisible = false;
                }
            }
            else
            {
                if (ParamHelper.GetBoolParameterValue("P0631"))
                {
                    slPaymentType.IsVisible = true;
                }
                else
                {
                    slPaymentType.IsVisible = false;
                }
            }


            pnlSpecCode2 = new StackLayout { Orientation = StackOrientation.Vertical, Children = { new Label { Text = AppLocalization.LBL_SPECCODE2, TextColor = Colors.MediumGrey }, spSpecCode2 } };
            pnlProjectCode = new StackLayout { Orientation = StackOrientation.Vertical, Children = { new Label { Text = AppLocalization.LBL_PROJECTCODE, TextColor = Colors.MediumGrey }, spProjectCode } };

            string specCodeDesc = AppLocalization.LBL_SPECCODE1;
            // A non-empty P0905 replaces the default caption of spec code 1.
            string specCodeDesc1Pref = ParamHelper.GetStringParameterValue("P0905");

            if (!string.IsNullOrEmpty(specCodeDesc1Pref))
            {
                specCodeDesc = specCodeDesc1Pref;
            }

            StackLayout pnlDispatchCurrAcc = null;

            // With P2390 on, the dispatch account is a button that opens the customer list;
            // otherwise it is a read-only label. Both show the name held when the page is built.
            if (ParamHelper.GetBoolParameterValue("P2390"))
            {
                pnlDispatchCurrAcc = new StackLayout { Orientation = StackOrientation.Vertical, Children = { new Label { Text = AppLocalization.LBL_DISPATCHCURRACC, TextColor = Colors.MediumGrey }, btnDispatchCurrAcc } };
            }
            else
            {
                pnlDispatchCurrAcc = new StackLayout { Orientation = StackOrientation.Vertical, Children = { new Label { Text = AppLocalization.LBL_DISPATCHCURRACC, TextColor = Colors.MediumGrey }, new Label { Text = slip.DispatchCurrAcc.Name, TextColor = Colors.DarkGray } } };
            }

            ScrollView svLayout = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Colors.HavyLightGrey };
            // Four cards: account, dispatch account and payment; VAT and dates; codes, exchange
            // rate, project and proposal; descriptions. Containers that copy IsVisible from a
            // control take the value at this moment and do not follow later changes to that
            // control.
            StackLayout mainLayout = new StackLayout { Margin = new Thickness(8, 10, 8, 10), Children = {
                new Frame{ BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, Content = new StackLayout { Orientation = StackOrientation.Vertical, Padding = new Thickness(8, 8, 8, 8), BackgroundColor = Color.White, Children ={
                                new StackLayout { Orientation = StackOrientation.Vertical, Children = { new Label { Text = AppLocalization.LBL_CURRACC, TextColor = Colors.MediumGrey }, new Label { Text = slip.CurrAcc.Name, TextColor = Colors.DarkGray } } },
                                pnlDispatchCurrAcc,
                                slPaymentType }}},
                new Frame{ BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, Content = new StackLayout { Orientation = StackOrientation.Vertical, Padding = new Thickness(8, 8, 8, 8), BackgroundColor = Color.White, Children = {
                                new StackLayout {IsVisible=swVATIncluded.IsEnabled,  Orientation = StackOrientation.Vertical, Children = { new Label { Text = AppLocalization.LBL_ISVATINCLUDE, TextColor = Colors.MediumGrey }, swVATIncluded }},
                                new StackLayout { Orientation = StackOrientation.Vertical, Children = { new Label { Text = dueDate, TextColor = Colors.MediumGrey },
                                    new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, Children = { spDueDate, edDueDay } } } },
                                new StackLayout {IsVisible=spShipToDate.IsVisible, Orientation = StackOrientation.Vertical, Children = { new Label { Text = shipToDateTitle, TextColor = Colors.MediumGrey }, spShipToDate } } }} },
                new Frame{ BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, Content = new StackLayout { Orientation = StackOrientation.Vertical, Padding = new Thickness(8, 8, 8, 8), BackgroundColor = Color.White, Children = {
                                new StackLayout { Orientation = StackOrientation.Vertical, Children = { new Label { Text = specCodeDesc, TextColor = Colors.MediumGrey }, spSpecCode1 } },
                                pnlSpecCode2,
                                edtExRate,
                                pnlProjectCode,
                                btnProposalSlips }}},
                new Frame{ BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, Content = new StackLayout { Orientation = StackOrientation.Vertical, Padding = new Thickness(8, 8, 8, 8), BackgroundColor = Color.White,Children = {
                                new StackLayout { Orientation = StackOrientation.Vertical, Children = { new Label { Text = AppLocalization.LBL_DESC1, TextColor = Colors.MediumGrey }, edDesc1 } },
                                new StackLayout { Orientation = StackOrientation.Vertical, Children = { new Label { Text = AppLocalization.LBL_DESC2, TextColor = Colors.MediumGrey },edDesc2 } } }} }
                }
            };

            svLayout.Content = mainLayout;

            Content = svLayout;

            // Cancel: after confirmation, with the "OFV" flag true it returns to the documents
            // page. Otherwise it first stores the dispatch account under "CST" when that account
            // differs from the main one, then opens the account page. In both cases it posts a
            // slip-cancelled notice.
            ToolbarItems.Add(new ToolbarItem("", null, (async () =>
            {
                if (await DisplayAlert(AppLocalization.LBL_EXIT, AppLocalization.MSG_ASKEXITSLIP, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                {
                    if (Convert.ToBoolean(Application.Current.Properties["OFV"]))
                    {
                        ((Application.Current.Properties["AMP"]) as NSMasterPage).NavigatePage(new pgDocuments(false));
                    }
                    else
                    {
                        if (slip.DispatchCurrAcc != null)
                        {
                            if (slip.DispatchCurrAcc.OID != slip.CurrAcc.OID)
                            {
                                Application.Current.Properties["CST"] = slip.DispatchCurrAcc;
                            }
                        }

                        ((Application.Current.Properties["AMP"]) as NSMasterPage).NavigatePage(new pgCurrAcc());
                    }

                    OnNotify(new NSNotify() { Type = enumNotifyType.Info, Data = AppLocalization.MSG_SLIPCANCELED });
                }
            })) { Text = AppLocalization.BTN_CANCEL.ToUpper(), Priority = 1, Order = ToolbarItemOrder.Primary });

            // Account used for the loading-slip check: the dispatch account when one is set,
            // otherwise the main account. The load-list button below also captures this value.
            int _cr = slip.CurrAcc.OID;

            if (slip.DispatchCurrAcc != null)
            {
                _cr = slip.DispatchCurrAcc.OID;
            }

            // The load button is added only when all three conditions hold: the account has
            // loading slips, the slip is a sales invoice, and P0710 equals "04".
            if (AppVALVIVIO.odService.HasLoadingSlips(_cr))
            {
                if (slip.Type == enumSlipType.SalesInvoice)
                {
                    if (ParamHelper.GetStringParameterValue("P0710") == "04")
                    {
                        ToolbarItems.Add(new ToolbarItem("", null, (() =>
                        {
                            Navigation.PushAsync(new pgSlipLoadList(_cr));
                        })) { Text = "YÜKLEME", Priority = 1, Order = ToolbarItemOrder.Primary });
                    }

                }
            }

            // Switch.IsToggled, Picker.SelectedIndex and Entry.Text bind two-way by default in
            // Xamarin.Forms, so these behave like the explicitly two-way date bindings.
            swVATIncluded.SetBinding(Switch.IsToggledProperty, "IsVATIncluded");

            // These bind picker positions, not OIDs. They only point at real items once
            // PopulateSelectionItems has filled the pickers and their id lists.
            spSpecCode1.SetBinding(Picker.SelectedIndexProperty, "SpecCode1SelectedIndex");
            spSpecCode2.SetBinding(Picker.SelectedIndexProperty, "SpecCode2SelectedIndex");
            spProjectCode.SetBinding(Picker.SelectedIndexProperty, "ProjectCodeIndex");

            spDueDate.SetBinding(DatePicker.DateProperty, "DueDate", BindingMode.TwoWay);
            edDueDay.SetBinding(Entry.TextProperty, "DueDay", BindingMode.TwoWay);
            spShipToDate.SetBinding(DatePicker.DateProperty, "ShipToDate", BindingMode.TwoWay);

            edDesc1.SetBinding(Entry.TextProperty, "Desc1");
            edDesc2.SetBinding(Entry.TextProperty, "Desc2");

            spPaymentMethod.SetBinding(Picker.SelectedIndexProperty, "PaymentMethodIndex");

            // BeginInvokeOnMainThread queues the work, so base.ConstructUI runs and the page
            // finishes construction before any database reads start.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () => { await PopulateSelectionItems(); });
            base.ConstructUI();
        }

        async Task PopulateSelectionItems()
        {
            // Yields once and resumes on the captured UI context, so the picker items are added
            // after the queued call has returned.
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(true);

            try
            {
                // Each picker gets its "not available" item at position 0, paired with -1 in its
                // id list. This keeps every later item index equal to its list index.
                spSpecCode1.Items.Add(AppLocalization.LBL_NA);
                specList1.Add(-1);
                spSpecCode2.Items.Add(AppLocalization.LBL_NA);
                specList2.Add(-1);
                spProjectCode.Items.Add(AppLocalization.LBL_NA);
                projectList.Add(-1);

                // {0} is the active company from "ACMP" and {1} is the spec-code type; rows with
                // no company are included for every company.
                string sql = string.Format("select OID, Name from SpecCode where Type={1} and (Company is null or Company = {0})", (Application.Current.Properties["ACMP"] as NSCompany).OID, (int)enumSpecCodeType.General);
                using (var cmdSpecCode = AppVALVIVIO.dbService.database.CreateQuery(sql))
                {
                    while (cmdSpecCode.Read())
                    {
                        spSpecCode1.Items.Add(cmdSpecCode.GetValueString(1));
                        // GetValueInt32 returns a nullable value and .Value takes it, so a row
                        // with a null OID would throw here and land in the catch block.
                        specList1.Add(cmdSpecCode.GetValueInt32(0).Value);
                    }
                }

                // With this parameter on, ship-to spec codes are limited to those whose Code also
                // appears in CurrAcc; otherwise every ship-to code for the company is loaded.
                if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SHIPTOINSPECCODE))
                {
                    sql = string.Format("select OID, Name from SpecCode where Type={1} and (Company is null or Company = {0}) and Code in (select Code from CurrAcc)", (Application.Current.Properties["ACMP"] as NSCompany).OID, (int)enumSpecCodeType.ShipTo);
                    using (var cmdSpecList = AppVALVIVIO.dbService.database.CreateQuery(sql))
                    {
                        while (cmdSpecList.Read())
                        {
                            spSpecCode2.Items.Add(cmdSpecList.GetValueString(1));
                            specList2.Add(cmdSpecList.GetValueInt32(0).Value);
                        }
                    }
                }
                else
                {
                    sql = string.Format("select OID, Name from SpecCode where Type={1} and (Company is null or Company = {0})", (Application.Current.Properties["ACMP"] as NSCompany).OID, (int)enumSpecCodeType.ShipTo);
                    using (var cmdSpecList = AppVALVIVIO.dbService.database.CreateQuery(sql))
                    {
                        while (cmdSpecList.Read())
                        {
                            spSpecCode2.Items.Add(cmdSpecList.GetValueString(1));
                            specList2.Add(cmdSpecList.GetValueInt32(0).Value);
                        }
                    }
                }

                sql = string.Format("select OID, Name from ProjectCode where (Company is null or Company = {0})", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (var cmdProjects = AppVALVIVIO.dbService.database.CreateQuery(sql))
                {
                    while (cmdProjects.Read())
                    {
                        spProjectCode.Items.Add(cmdProjects.GetValueString(1));
                        projectList.Add(cmdProjects.GetValueInt32(0).Value);
                    }
                }

                // Turns the slip's stored OIDs back into picker positions. With list [-1, 12, 15],
                // SpecCode1 = 15 gives index 2. IndexOf returns -1 for an OID that was not loaded,
                // leaving the picker without a selection.
                if (slip.SpecCode1 != null)
                {
                    var v = specList1.IndexOf(slip.SpecCode1.Value);
                    slip.SpecCode1SelectedIndex = v;
                }
                else
                {
                    slip.SpecCode1SelectedIndex = -1;
                }

                if (slip.SpecCode2 != null)
                {
                    var v = specList2.IndexOf(slip.SpecCode2.Value);
                    slip.SpecCode2SelectedIndex = v;
                }
                else
                {
                    slip.SpecCode2SelectedIndex = -1;
                }

                if (slip.ProjectCode.HasValue)
                {
                    var v = projectList.IndexOf(slip.ProjectCode.Value);
                    slip.ProjectCodeIndex = v;
                }
                else
                {
                    slip.ProjectCodeIndex = -1;
                }
            }
            catch (Exception ex)
            {
                // Picks the log module from the slip type: order slip by default, invoice,
                // waybill, or return for the three return types.
                ODataService.enumMNo mno = ODataService.enumMNo.OrderSlip;

                if (slip.Type == enumSlipType.SalesInvoice)
                {
                    mno = ODataService.enumMNo.Invoice;
                }
                else if (slip.Type == enumSlipType.SalesDispatch)
                {
                    mno = ODataService.enumMNo.Waybill;
                }
                else if (slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice || slip.Type == enumSlipType.PurchaseReturnWaybill)
                {
                    mno = ODataService.enumMNo.Return;
                }

                // The failure is logged against the main account and shown to the user. Items
                // added before the exception stay in the pickers.
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, mno, slip.CurrAcc.OID, "SLIP.PopulateSelectionItems() => " + ex.Message);
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
            }

            // Runs after population even if it failed. A count of 1 means only the "not available"
            // entry exists, so the matching section is hidden.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                if (specList2.Count == 1)
                {
                    pnlSpecCode2.IsVisible = false;
                }

                if (projectList.Count == 1)
                {
                    pnlProjectCode.IsVisible = false;
                }
            });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The handlers write OIDs and the payment method into the slip as the user changes
            // selections. OnDisappearing recomputes the codes from the bound indexes anyway.
            spSpecCode1.SelectedIndexChanged += SpSpecCode1_SelectedIndexChanged;
            spSpecCode2.SelectedIndexChanged += SpSpecCode2_SelectedIndexChanged;
            spProjectCode.SelectedIndexChanged += SpProjectCode_SelectedIndexChanged;
            spPaymentMethod.SelectedIndexChanged += SpPaymentMethod_SelectedIndexChanged;


            // Applies the account left under "ACT_CURRACCSLIP" and shows it as "code,name". The
            // key is not cleared here, so it is applied again on every appearance while it stays
            // set.
            if (Application.Current.Properties["ACT_CURRACCSLIP"] != null)
            {
                slip.DispatchCurrAcc = Application.Current.Properties["ACT_CURRACCSLIP"] as NSCurrAcc;
                btnDispatchCurrAcc.Text = slip.DispatchCurrAcc.Code + "," + slip.DispatchCurrAcc.Name;
            }

            // Applies a chosen proposal: the button shows the stored account name and the slip
            // gets the proposal id. The proposal's items are fetched through the REST manager and
            // also published under "PROPOSAL_ITEMS". This repeats on each appearance while the key
            // is set.
            if (Application.Current.Properties["WMS_ORDEROID"] != null)
            {
                btnProposalSlips.Text = Convert.ToString(Application.Current.Properties["WMS_CURRACCNAME"]);

                string id = Convert.ToString(Application.Current.Properties["WMS_ORDEROID"]);
                slip.ProposalID = id;

                slip.ProposalItems = AppVALVIVIO.restServiceManager.WMS_GetProposalSlipItems(id);
                Application.Current.Properties["PROPOSAL_ITEMS"] = slip.ProposalItems;


            }
        }

        /// <summary>
        /// The picker position is converted to the enum by numeric value; no selection (-1) falls
        /// back to Payable.
        /// </summary>
        private void SpPaymentMethod_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (spPaymentMethod.SelectedIndex != -1)
            {
                slip.PaymentMethod = (enumProductSlipPaymentMethod)Enum.ToObject(typeof(enumProductSlipPaymentMethod), spPaymentMethod.SelectedIndex);
            }
            else
            {
                slip.PaymentMethod = enumProductSlipPaymentMethod.Payable;
            }
        }

        /// <summary>
        /// Position 0 is the "not available" item, so it stores -1 rather than null; only no
        /// selection at all clears the project code.
        /// </summary>
        private void SpProjectCode_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (spProjectCode.SelectedIndex == -1)
            {
                slip.ProjectCode = null;
            }
            else
            {
                slip.ProjectCode = projectList[spProjectCode.SelectedIndex];
            }
        }

        /// <summary>
        /// Stores the ship-to spec code OID and, when OKOD2DOVIZ is on, computes the exchange rate
        /// shown in edtExRate. With no selection, or with the parameter off, the label shows "1".
        /// </summary>
        private void SpSpecCode2_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (spSpecCode2.SelectedIndex == -1)
            {
                slip.SpecCode2 = null;
                edtExRate.Text = "1";
            }
            else
            {
                slip.SpecCode2 = specList2[spSpecCode2.SelectedIndex];

                if (ParamHelper.GetBoolParameterValue("OKOD2DOVIZ"))
                {
                    // When the rate service returns null, the label keeps its previous text.
                    var altinRo = HaremAltinServis.GetData();

                    if (altinRo != null)
                    {
                        var culture = CultureInfo.CurrentCulture;

                        double kur = 1;

                        int _bankSpecCode = specList2[spSpecCode2.SelectedIndex];
                        // The selected spec code's Code decides the currency. "1", "2" and "3" are
                        // first renamed USD, EUR and GBP. TL and GR give 1; USD, EUR and GBP use
                        // the buying rate. CHF, JPY, CAD, NOK, AUD, DKK and SEK divide their
                        // buying rate by the gold selling rate. Any other code keeps 1.
                        string dovizTipi = AppVALVIVIO.odService.GetSpecCode(_bankSpecCode).Code;

                        if (dovizTipi == "1")
                            dovizTipi = "USD";
                        else if (dovizTipi == "2")
                            dovizTipi = "EUR";
                        else if (dovizTipi == "3")
                            dovizTipi = "GBP";

                        if (dovizTipi == "TL")
                            kur = 1;
                        else if (dovizTipi == "USD")
                            kur = Convert.ToDouble(altinRo.data.USDTRY.alis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));
                        else if (dovizTipi == "EUR")
                            kur = Convert.ToDouble(altinRo.data.EURTRY.alis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));
                        else if (dovizTipi == "GR")
                            kur = 1;
                        else if (dovizTipi == "CHF")
                        {
                            double _chf = Convert.ToDouble(altinRo.data.CHFTRY.alis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));
                            double _gr = Convert.ToDouble(altinRo.data.ALTIN.satis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));

                            // Ratio of the currency's buying rate to the gold selling rate; for
                            // example 36 / 2400 gives 0.015.
                            kur = _chf / _gr;
                        }
                        else if (dovizTipi == "GBP")
                            kur = Convert.ToDouble(altinRo.data.GBPTRY.alis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));
                        else if (dovizTipi == "JPY")
                        {
                            double _jpy = Convert.ToDouble(altinRo.data.JPYTRY.alis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));
                            double _gr = Convert.ToDouble(altinRo.data.ALTIN.satis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));

                            kur = _jpy / _gr;
                        }
                        else if (dovizTipi == "CAD")
                        {
                            double _cad = Convert.ToDouble(altinRo.data.CADTRY.alis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));
                            double _gr = Convert.ToDouble(altinRo.data.ALTIN.satis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));

                            kur = _cad / _gr;
                        }
                        else if (dovizTipi == "NOK")
                        {
                            double _nok = Convert.ToDouble(altinRo.data.NOKTRY.alis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));
                            double _gr = Convert.ToDouble(altinRo.data.ALTIN.satis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));

                            kur = _nok / _gr;
                        }
                        else if (dovizTipi == "AUD")
                        {
                            double _aud = Convert.ToDouble(altinRo.data.AUDTRY.alis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));
                            double _gr = Convert.ToDouble(altinRo.data.ALTIN.satis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));

                            kur = _aud / _gr;
                        }
                        else if (dovizTipi == "DKK")
                        {
                            double _dkk = Convert.ToDouble(altinRo.data.DKKTRY.alis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));
                            double _gr = Convert.ToDouble(altinRo.data.ALTIN.satis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));

                            kur = _dkk / _gr;
                        }
                        else if (dovizTipi == "SEK")
                        {
                            double _sek = Convert.ToDouble(altinRo.data.SEKTRY.alis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));
                            double _gr = Convert.ToDouble(altinRo.data.ALTIN.satis.Replace(".", culture.NumberFormat.NumberDecimalSeparator));

                            kur = _sek / _gr;
                        }


                        // "0.###" keeps at most three decimals and drops trailing zeros: 0.015
                        // shows as "0.015", 1 as "1", and 32.4567 rounds to "32.457".
                        edtExRate.Text = string.Format("{0:0.###}", kur);
                    }
                }
                else
                {
                    edtExRate.Text = "1";
                }
            }
        }

        /// <summary>
        /// Stores the spec code 1 OID (-1 for the "not available" item, null for no selection).
        /// When BTTPOINTURL is set, the spec code's Code controls points: "P" copies HasPoints into
        /// EarnedPoints, "K" leaves EarnedPoints unchanged, and any other code sets it to 0.
        /// </summary>
        private void SpSpecCode1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (spSpecCode1.SelectedIndex == -1)
            {
                slip.SpecCode1 = null;
            }
            else
            {
                slip.SpecCode1 = specList1[spSpecCode1.SelectedIndex];
            }

            if (slip.SpecCode1 != null)
            {
                if (!string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("BTTPOINTURL")))
                {
                    var npIDNameTmp = AppVALVIVIO.odService.GetSpecCode(slip.SpecCode1.Value);

                    if (npIDNameTmp.Code == "K" || npIDNameTmp.Code == "P")
                    {
                        if (npIDNameTmp.Code == "P")
                        {
                            slip.EarnedPoints = slip.HasPoints;
                        }
                    }
                    else
                    {
                        slip.EarnedPoints = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the three codes, then rebuilds them from the bound index properties, so the
        /// slip's OIDs follow the final picker positions even when no handler fired. An index of -1
        /// leaves the code null, and position 0 yields -1. The Count checks skip lists that were
        /// never filled.
        /// </summary>
        protected override void OnDisappearing()
        {
            slip.ProjectCode = null;
            slip.SpecCode1 = null;
            slip.SpecCode2 = null;

            if (slip.ProjectCodeIndex != -1)
            {
                if (projectList.Count > 0)
                {
                    slip.ProjectCode = projectList[slip.ProjectCodeIndex];
                }
            }

            if (slip.SpecCode1SelectedIndex != -1)
            {
                if (specList1.Count > 0)
                {
                    slip.SpecCode1 = specList1[slip.SpecCode1SelectedIndex];
                }
            }

            if (slip.SpecCode2SelectedIndex != -1)
            {
                if (specList2.Count > 0)
                {
                    slip.SpecCode2 = specList2[slip.SpecCode2SelectedIndex];
                }
            }

            // Uses the picker index directly without the handler's -1 fallback, so no selection
            // becomes enum value -1. The slip is then stored back under "SLIP" for the next page.
            slip.PaymentMethod = (enumProductSlipPaymentMethod)Enum.ToObject(typeof(enumProductSlipPaymentMethod), spPaymentMethod.SelectedIndex);
            Application.Current.Properties["SLIP"] = slip;
            base.OnDisappearing();
        }
    }
}
