/*
 * Builds and runs the header form for the product slip held in
 * Application.Current.Properties["SLIP"]. The form covers customer, pending order, serial state,
 * payment method, document number, warehouses, VAT flag, maturity, special and project codes, and
 * descriptions. ConstructUI creates the controls, shows or hides groups by slip type and
 * parameters, binds them to the slip, and starts PopulateSelectionItems, which fills the pickers
 * from the local database on the main thread. Each picker has a parallel List<int> of OIDs whose
 * index 0 is an N/A entry paired with -1. OnAppearing applies a customer or order passed back
 * through application properties from a pushed page, and OnDisappearing turns the bound picker
 * indexes back into OIDs on the slip.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Acr.UserDialogs;
using mobileNSCoreLib.UI;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
namespace teltaRia.Pages {
	public class pgWMSSlipHeader : mobileNSCoreLib.Paging.NSPage {
		//
		#region Members
		private List<int> specList1 = new List<int>();
		/// <summary>
		/// specList1, specList2, projectList and the two warehouse lists run parallel to the Items
		/// of spSpecCode1, spSpecCode2, spProjectCode, spWarehouse and spWarehouse2. The OID at
		/// position i belongs to picker item i, and PopulateSelectionItems adds each pair together,
		/// starting with the N/A item paired with -1.
		/// </summary>
		private List<int> specList2 = new List<int>();
		private List<int> projectList = new List<int>();
		private List<int> warehouseList1 = new List<int>();
        private List<int> warehouseList2 = new List<int>();
        /// <summary>
        /// Holds the serial-state records whose names fill spSerialState, in the same order, so
        /// OnDisappearing can take the record at the picker's selected index.
        /// </summary>
        private List<NSCodeNameObject> serialStateList = new List<NSCodeNameObject>();
        //
        NSProductSlip slip;
        //
        Switch swVATIncluded;
		Picker spSerialState;
		Picker spSpecCode1;
		Picker spSpecCode2;
		Picker spProjectCode;
		Picker spPaymentMethod;
		DatePicker spDueDate;
		Picker spWarehouse;
        Picker spWarehouse2;
		Entry edDueDay;
		Entry edDesc1;
		Entry edDesc2;
        Entry edDocNo;
        Label lblShipTo;
		Button btnCurrAcc;
		Button btnOrderSlips;

        /// <summary>
        /// Set once the customer from the CST property has been applied in OnAppearing. The
        /// customer button clears it before pushing the customer list, so the next appearance
        /// applies the new pick once. _isordersync does the same for a selected order.
        /// </summary>
        bool _issync = false;
		bool _isordersync = false;
		#endregion "Members"

		public override void ConstructUI() {
            //
            Title = AppLocalization.LBL_SLIPHEADER;
            //
            slip = (Application.Current.Properties["SLIP"] as NSProductSlip);
			//
			BindingContext = slip;
			//
            swVATIncluded = new Switch() {  IsEnabled = ParamHelper.GetBoolParameterValue( ( slip.Type == enumSlipType.SalesOrder ? ParamHelper.PRM_ORDERSLIPVATTYPEEDIT : ParamHelper.PRM_INVWYBILLVATTYPEEDIT ) ) };
            // spSerialState is shown only when parameter P1310 is on. Its group in the first card
            // is further limited to invoice, waybill, warehouse receive and warehouse issue slips.
            spSerialState = new Picker() { IsVisible = ParamHelper.GetBoolParameterValue("P1310") };            spSpecCode1 = new Picker();
			spSpecCode2 = new Picker();
			spProjectCode = new Picker();
			spWarehouse = new Picker();
            spWarehouse2 = new Picker();
			edDesc1 = new Entry() { TextColor = Colors.DarkGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal) };
			edDesc2 = new Entry() { TextColor = Colors.DarkGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal) };
            edDocNo = new Entry() { TextColor = Colors.DarkGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal) };
            // Due date and due-day fields are read-only when parameter P0643 is on. Their values
            // then come from code, such as the customer defaults applied in OnAppearing.
            spDueDate = new DatePicker() { IsEnabled = !ParamHelper.GetBoolParameterValue("P0643") };
            edDueDay = new Entry { TextColor = Colors.DarkGray, Keyboard = Keyboard.Numeric, WidthRequest = 120, IsEnabled = !ParamHelper.GetBoolParameterValue("P0643") };
            spPaymentMethod = new Picker();
            //
            StackLayout stPayMet = new StackLayout() { Orientation = StackOrientation.Vertical };
            stPayMet.Children.Add(new Label() { Text = AppLocalization.LBL_PAYMENTMETHOD, TextColor = Colors.MediumGrey });
            stPayMet.Children.Add(spPaymentMethod);
			//
			spPaymentMethod.Items.Add(AppLocalization.LBL_PAY_CASH);
			spPaymentMethod.Items.Add(AppLocalization.LBL_PAY_PAYABLE);
            spPaymentMethod.Items.Add(AppLocalization.LBL_PAY_PAYABLECREDITCARD);
            spPaymentMethod.Items.Add(AppLocalization.LBL_PAY_PAYABLECHECK);
            spPaymentMethod.Items.Add(AppLocalization.LBL_PAY_PAYABLEPNOTES);
            spPaymentMethod.Items.Add(AppLocalization.LBL_PAY_PAYABLECASH);
            lblShipTo = new Label() { Text = "...", TextColor = Colors.DarkGray };
            // Resets _issync before pushing the customer list. When this page appears again,
            // OnAppearing reads the chosen customer from the CST property and applies it.
            btnCurrAcc = new Button() { Style = Styles.ButtonEntryStyle, Text = "...", Command = new Command(async () => {
				_issync = false;
                await Navigation.PushAsync(new pgWMSCustList(), false);
            }) };
            btnOrderSlips = new Button() { Style = Styles.ButtonEntryStyle, Text = "...", Command = new Command(async () => {
				// Order status filter passed to the order list: 110 for sales dispatch and sales
				// invoice slips, 120 for every other type. With no customer chosen yet, -1 is
				// passed instead of slip.CurrAcc.OID.
				int dostatus = 120;
				if (slip.Type == enumSlipType.SalesDispatch || slip.Type == enumSlipType.SalesInvoice)
					dostatus = 110;
				// Reset so that OnAppearing applies the order picked on the list page.
				_isordersync = false;
				if (slip.CurrAcc != null)
					await Navigation.PushAsync(new pgWMSOrderList(slip.CurrAcc.OID, dostatus), false);
				else
					await Navigation.PushAsync(new pgWMSOrderList(-1, dostatus), false);
			})};
            //
            if (slip.Type == enumSlipType.CycleCountSlip || slip.Type == enumSlipType.HotSaleLoadingRequest)
                stPayMet.IsVisible = false;
            else if(slip.Type==enumSlipType.SalesOrder)
            {
                // Sales orders show the payment method only when P0630 is on. All other types
                // except cycle count slips and hot-sale loading requests depend on P0631.
                if(ParamHelper.GetBoolParameterValue("P0630"))
                {
                    stPayMet.IsVisible = true;
                }
                else
                {
                    stPayMet.IsVisible = false;
                }
            }
            else
            {
                if (ParamHelper.GetBoolParameterValue("P0631"))
                {
                    stPayMet.IsVisible = true;
                }
                else
                {
                    stPayMet.IsVisible = false;
                }
            }
            //
            bool iswarehouse = false;
            bool iswarehouseout = false;
            string tt = AppLocalization.LBL_INPUT;
            if(slip.Type==enumSlipType.WarehouseTransfer)
            {
                iswarehouseout = true;
                tt = AppLocalization.LBL_INPUT;
            }
            else
            {
                iswarehouseout = false;
                tt = AppLocalization.LBL_WAREHOUSE;
            }
            if (slip.Type == enumSlipType.HotSaleLoadingRequest || slip.Type == enumSlipType.InOutSlip || slip.Type == enumSlipType.WarehouseReceive || slip.Type == enumSlipType.WarehouseTransfer || slip.Type == enumSlipType.CycleCountSlip)
                iswarehouse = true;

            if (slip.Type == enumSlipType.HotSaleLoadingRequest)
                iswarehouse = false;

            // Customer and ship-to rows are hidden for hot-sale loading requests and cycle count
            // slips; every other type shows them.
            bool iscustomer = true;
            if (slip.Type == enumSlipType.HotSaleLoadingRequest || slip.Type == enumSlipType.CycleCountSlip)
                iscustomer = false;

            // The page is a scroll view holding four card frames: customer and document data, VAT
            // and maturity, special and project codes, and the two descriptions.
            ScrollView scMain = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Colors.HavyLightGrey };
			StackLayout stLayer = new StackLayout { Margin = new Thickness(8, 10, 8, 10) };
			stLayer.Children.Add(
				new Frame {
					BorderColor = Colors.OutLineColor,
					HasShadow = Styles.HasCardGroupShadow,
					Content = new StackLayout {
						Padding = new Thickness(8, 8, 8, 8),
						Orientation = StackOrientation.Vertical,
						BackgroundColor = Color.White,
						Children = {
                            new StackLayout
                            {
                                // The customer button's caption becomes "code,name" once
                                // OnAppearing applies a picked account or an order's account;
                                // until then it shows "...".
                                Orientation = StackOrientation.Vertical,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                IsVisible = iscustomer,
                                Children =
                                {
                                    new Label {Text = AppLocalization.LBL_CURRACC,TextColor=Colors.MediumGrey},
                                    btnCurrAcc
                                }
                            }
                            ,
                            new StackLayout
                            {
                                Orientation = StackOrientation.Vertical,
                                IsVisible = iscustomer,
                                Children =
                                {
                                    new Label {Text = AppLocalization.LBL_DISPATCHCURRACC,TextColor=Colors.MediumGrey },
                                    lblShipTo
                                }
                            }
                            ,
                            new StackLayout
                            {
                                Orientation = StackOrientation.Vertical,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                IsVisible = ((slip.Type == enumSlipType.SalesInvoice) || (slip.Type == enumSlipType.SalesDispatch) || (slip.Type == enumSlipType.PurchaseInvoice) || (slip.Type==enumSlipType.PurchaseWaybill) ),
                                Children =
                                {
                                    new Label { Text = AppLocalization.LBL_PENDINGORDERS,TextColor=Colors.MediumGrey },
                                    btnOrderSlips
                                }
                            }
                            ,
                            new StackLayout
                            {
                                IsVisible = ((ParamHelper.GetBoolParameterValue("P1310")) && ( slip.Type == enumSlipType.SalesInvoice || slip.Type == enumSlipType.SalesDispatch || slip.Type == enumSlipType.PurchaseInvoice || slip.Type == enumSlipType.PurchaseWaybill || slip.Type==enumSlipType.WarehouseReceive || slip.Type==enumSlipType.WarehouseIssue)),
                                Orientation = StackOrientation.Vertical,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Children =
                                {
                                    new Label { Text="SERİ DURUM",TextColor=Colors.MediumGrey },
                                     spSerialState
                                }
                            },
                            stPayMet,
                            new StackLayout
                            {
                                Orientation = StackOrientation.Vertical,
                                Children =
                                {
                                    new Label { Text="Belge No",TextColor=Colors.MediumGrey },
                                    edDocNo,
                                    new Label { Text=tt,TextColor=Colors.MediumGrey },
                                    spWarehouse
                                }
                            },
                            new StackLayout
                            {
                                IsVisible = iswarehouseout,
                                Orientation = StackOrientation.Vertical,
                                Children =
                                {
                                    new Label {Text = AppLocalization.LBL_OUTPUT,TextColor=Colors.MediumGrey},
                                    spWarehouse2
                                }
                            }
                        }
					}
				}
			) ;
            // Second card, hidden when iswarehouse is set.
            stLayer.Children.Add(
				new Frame {
					BorderColor = Colors.OutLineColor,
					HasShadow = Styles.HasCardGroupShadow,
                    IsVisible= !iswarehouse,
					Content = new StackLayout {
						Padding = new Thickness(8, 8, 8, 8),
						Orientation = StackOrientation.Vertical,
						BackgroundColor = Color.White,
						Children = {
                            new StackLayout
                            {
                                // The VAT row is shown only when editing is allowed. That flag
                                // comes from the order-slip or the invoice/waybill VAT edit
                                // parameter, chosen by slip type when the switch is created.
                                Orientation = StackOrientation.Vertical,
                                IsVisible = swVATIncluded.IsEnabled,
                                Children =
                                {
                                    new Label {Text = AppLocalization.LBL_ISVATINCLUDE,TextColor=Colors.MediumGrey},
                                    swVATIncluded
                                }
                            }
                            ,
                            new StackLayout
                            {
                                IsVisible=slip.Type!=enumSlipType.HotSaleLoadingRequest || slip.Type!=enumSlipType.InOutSlip || slip.Type!=enumSlipType.WarehouseReceive || slip.Type!=enumSlipType.WarehouseTransfer,
                                Orientation = StackOrientation.Vertical,
                                Children =
                                {
                                    new Label {Text = AppLocalization.LBL_MATURITY,TextColor=Colors.MediumGrey},
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Horizontal,
                                        HorizontalOptions=LayoutOptions.FillAndExpand,
                                        Children=
                                        {
                                            spDueDate,
                                            edDueDay
                                        }
                                    }

                                }
                            }
                        }
					}
				}
			);
            // Third card: special code 1, special code 2 and project code pickers. Their items
            // come from PopulateSelectionItems, and their selections map to OIDs through
            // specList1, specList2 and projectList.
            stLayer.Children.Add(
				new Frame {
					BorderColor = Colors.OutLineColor,
					HasShadow = Styles.HasCardGroupShadow,
					Content = new StackLayout {
						Padding = new Thickness(8, 8, 8, 8),
						Orientation = StackOrientation.Vertical,
						BackgroundColor = Color.White,
						Children = {
                            new StackLayout
                            {
                                Orientation = StackOrientation.Vertical,
                                Children =
                                {
                                    new Label {Text = AppLocalization.LBL_SPECCODE1,TextColor=Colors.MediumGrey},
                                    spSpecCode1
                                }
                            }
                            ,
                            new StackLayout
                            {
                                Orientation = StackOrientation.Vertical,
                                Children =
                                {
                                    new Label {Text = AppLocalization.LBL_SPECCODE2,TextColor=Colors.MediumGrey},
                                    spSpecCode2
                                }
                            }
                            ,
                            new StackLayout
                            {
                                Orientation = StackOrientation.Vertical,
                                Children =
                                {
                                    new Label {Text = AppLocalization.LBL_PROJECTCODE,TextColor=Colors.MediumGrey},
                                    spProjectCode
                                }
                            }
                        }
					}
				}
			);
			// Last card holds the two free-text description entries.
			stLayer.Children.Add(
				new Frame {
					BorderColor = Colors.OutLineColor,
					HasShadow = Styles.HasCardGroupShadow,
					Content = new StackLayout {
						Padding = new Thickness(8, 8, 8, 8),
						Orientation = StackOrientation.Vertical,
						BackgroundColor = Color.White,
                        Children =
                        {
                            new StackLayout
                            {
                                Orientation= StackOrientation.Vertical,
                                Children=
                                {
                                    new Label {Text = AppLocalization.LBL_DESC1, TextColor=Colors.MediumGrey},
                                    edDesc1
                                }
                            }
                            ,
                            new StackLayout
                            {
                                Orientation= StackOrientation.Vertical,
                                Children=
                                {
                                    new Label {Text = AppLocalization.LBL_DESC2, TextColor=Colors.MediumGrey},
                                    edDesc2
                                }
                            }
                        }
					}
				}
			);
			// The pickers are still empty at this point; PopulateSelectionItems fills them after
			// the page is built.
			scMain.Content = stLayer;
			//
			Content = scMain;

            //
            ToolbarItems.Add(new ToolbarItem("", Icon = null, async () => {
                // Cancel asks for confirmation, then leaves the slip by switching the master page
                // stored under AMP. WMS slips go to the WMS operation page; otherwise the
                // documents page opens when the OFV property is true, else the current account
                // page. A slip-cancelled notification is then posted.
                if (await DisplayAlert(AppLocalization.LBL_EXIT, AppLocalization.MSG_ASKEXITSLIP, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                {
                    if (slip.IsWMS)
                        (Application.Current.Properties["AMP"] as mobileNSCoreLib.Paging.NSMasterPage).NavigatePage(new Pages.WMS.pgOperation());
                    else if (Convert.ToBoolean(Application.Current.Properties["OFV"]))
                        (Application.Current.Properties["AMP"] as mobileNSCoreLib.Paging.NSMasterPage).NavigatePage(new pgDocuments(false));
                    else
                        (Application.Current.Properties["AMP"] as mobileNSCoreLib.Paging.NSMasterPage).NavigatePage(new pgCurrAcc());
                    OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Read, Data = AppLocalization.MSG_SLIPCANCELED });
                }
            }, ToolbarItemOrder.Default, 0) { Text = AppLocalization.BTN_CANCEL.ToUpper(), Priority = 1, Order = ToolbarItemOrder.Primary});
			//
			swVATIncluded.SetBinding(Switch.IsToggledProperty, "IsVATIncluded");
            // Pickers bind to index properties on the slip, not to OIDs. The SelectedIndexChanged
            // handlers and OnDisappearing translate those indexes into OIDs through the parallel
            // lists.
            spSpecCode1.SetBinding(Picker.SelectedIndexProperty, "SpecCode1SelectedIndex");
            spSpecCode2.SetBinding(Picker.SelectedIndexProperty, "SpecCode2SelectedIndex");
            spProjectCode.SetBinding(Picker.SelectedIndexProperty, "ProjectCodeIndex");
            spWarehouse.SetBinding(Picker.SelectedIndexProperty, "WarehouseIndex");
            spWarehouse2.SetBinding(Picker.SelectedIndexProperty, "WarehouseIndex2");
            // Due date and due day are bound two-way explicitly, so values set on the slip in
            // OnAppearing reach the controls and user edits go back to the slip.
            spDueDate.SetBinding(DatePicker.DateProperty, new Binding("DueDate", mode: BindingMode.TwoWay));
            edDueDay.SetBinding(Entry.TextProperty, new Binding("DueDay", mode: BindingMode.TwoWay));
            edDesc1.SetBinding(Entry.TextProperty, "Desc1");
            edDesc2.SetBinding(Entry.TextProperty, "Desc2");
            edDocNo.SetBinding(Entry.TextProperty, "DocumentNo");
            spPaymentMethod.SetBinding(Picker.SelectedIndexProperty, "PaymentMethodIndex");

            // Population starts on a worker task under a loading dialog, so ConstructUI finishes
            // without waiting for it. The dialog is disposed when the awaited call returns.
            Task.Run(async () => {
                using (IProgressDialog prgb = UserDialogs.Instance.Loading())
                {
                    prgb.Title = AppLocalization.LBL_LOADING;
                    prgb.Show();
                    await PopulateSelectionItems();
                }
            });
            //
            base.ConstructUI();
		}

	    /// <summary>
	    /// Fills the pickers with an N/A entry plus rows from the local database, then selects a
	    /// default warehouse from parameters and restores earlier selections from the slip. When
	    /// P1310 is on, it also loads serial states from the REST service. Any exception is logged
	    /// when a customer is set and reported as a notification instead of propagating.
	    /// </summary>
	    private async Task PopulateSelectionItems()
	    {
            // The delay with ConfigureAwait(false) returns control before the real work.
            // Everything after it is queued to the main thread because it changes picker Items.
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);
            Device.BeginInvokeOnMainThread(() => {
                try
                {
                    //
                    ////Populate SpecCode1
                    spSpecCode1.Items.Add(AppLocalization.LBL_NA);
                    // Index 0 of every picker is N/A paired with OID -1, so database rows start at
                    // index 1 in both the picker and its list.
                    specList1.Add(-1);
                    spSpecCode2.Items.Add(AppLocalization.LBL_NA);
                    specList2.Add(-1);
                    spProjectCode.Items.Add(AppLocalization.LBL_NA);
                    projectList.Add(-1);
                    spWarehouse.Items.Add(AppLocalization.LBL_NA);
                    warehouseList1.Add(-1);
                    spWarehouse2.Items.Add(AppLocalization.LBL_NA);
                    warehouseList2.Add(-1);
                    ////Populate Warehouse
                    string[] siplist = ParamHelper.GetStringParameterValue("P1091").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);//GİRİŞ DEPO LİSTESİ
                    // P1091 and P1092 are comma-separated warehouse code lists with empty entries
                    // dropped. An empty list means no filtering in the loop below.
                    string[] List = ParamHelper.GetStringParameterValue("P1092").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);//ÇIKIŞ DEPO LİSTESİ
                    //
                    List<string> wcodelist = new List<string>();
                    wcodelist.Add(AppLocalization.LBL_NA);
                    //
                    List<string> warehouse1 = new List<string>();
                    // warehouse1 and warehouse2 hold codes in the same order as the names in
                    // spWarehouse and spWarehouse2. A code's index there is therefore also its
                    // picker index and its position in warehouseList1 or warehouseList2.
                    warehouse1.Add(AppLocalization.LBL_NA);
                    List<string> warehouse2 = new List<string>();
                    warehouse2.Add(AppLocalization.LBL_NA);

                    // Columns are OID, Name and Code, read below by ordinal 0, 1 and 2. Only
                    // warehouses with no company or the active company from the ACMP property are
                    // returned.
                    string query = string.Format("select OID, Name, Code from Warehouse where  (Company is null or Company = {0})", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                    using (var qr = AppVALVIVIO.dbService.database.CreateQuery(query))
                    {
                        while (qr.Read())
                        {
                            wcodelist.Add(qr.GetValueString(2));
                            // Transfers fill both pickers: the first from the P1091 list and the
                            // second from P1092. Purchase-side and warehouse receive slips fill
                            // only the first picker, from P1091. All other types fill it from
                            // P1092.
                            if ((slip.Type == enumSlipType.WarehouseTransfer))
                            {
                                // Example: with P1091 = "A,B" and rows coded A, C, B, the first
                                // picker gets N/A, A's name and B's name, and warehouseList1 gets
                                // -1, A's OID and B's OID. Row C is skipped.
                                if (Array.IndexOf(siplist, qr.GetValueString(2)) != -1 || siplist.Length == 0)
                                {
                                    warehouse1.Add(qr.GetValueString(2));
                                    spWarehouse.Items.Add(qr.GetValueString(1));
                                    warehouseList1.Add(qr.GetValueInt32(0).Value);
                                }

                                if (Array.IndexOf(List, qr.GetValueString(2)) != -1 || List.Length == 0)
                                {
                                    warehouse2.Add(qr.GetValueString(2));
                                    spWarehouse2.Items.Add(qr.GetValueString(1));
                                    warehouseList2.Add(qr.GetValueInt32(0).Value);
                                }
                            }
                            else if ((slip.Type == enumSlipType.PurchaseInvoice || slip.Type == enumSlipType.PurchaseReturnInvoice || slip.Type == enumSlipType.PurchaseReturnWaybill || slip.Type == enumSlipType.PurchaseWaybill || slip.Type == enumSlipType.WarehouseReceive))
                            {
                                if (Array.IndexOf(siplist, qr.GetValueString(2)) != -1 || siplist.Length == 0)
                                {
                                    warehouse1.Add(qr.GetValueString(2));
                                    spWarehouse.Items.Add(qr.GetValueString(1));
                                    warehouseList1.Add(qr.GetValueInt32(0).Value);
                                }
                            }
                            else
                            {
                                if (Array.IndexOf(List, qr.GetValueString(2)) != -1 || List.Length == 0)
                                {
                                    warehouse1.Add(qr.GetValueString(2));
                                    spWarehouse.Items.Add(qr.GetValueString(1));
                                    warehouseList1.Add(qr.GetValueInt32(0).Value);
                                }
                            }
                        }
                    }

                    // Default warehouse comes from P0100 for these types and from P0201 otherwise.
                    // The code is looked up in warehouse1, so a code filtered out above or not in
                    // the database leaves the slip unchanged. Continuing the example, P0100 = "B"
                    // on a purchase return slip gives index 2 and sets slip.Warehouse to B's OID.
                    if (slip.Type == enumSlipType.CycleCountSlip || slip.Type == enumSlipType.SalesDispatch || slip.Type == enumSlipType.SalesInvoice || slip.Type == enumSlipType.PurchaseReturnInvoice || slip.Type == enumSlipType.PurchaseReturnWaybill || slip.Type == enumSlipType.InOutSlip)
                    {
                        string pp2 = ParamHelper.GetStringParameterValue("P0100");
                        if (!string.IsNullOrEmpty(pp2))
                        {
                            int ss = warehouse1.IndexOf(pp2);
                            if (ss != -1)
                            {
                                slip.Warehouse = warehouseList1[ss];
                                slip.WarehouseIndex = ss;
                            }
                        }
                    }
                    else
                    {
                        string pp2 = ParamHelper.GetStringParameterValue("P0201");
                        if (!string.IsNullOrEmpty(pp2))
                        {
                            int ss = warehouse1.IndexOf(pp2);
                            if (ss != -1)
                            {
                                slip.Warehouse = warehouseList1[ss];
                                slip.WarehouseIndex = ss;
                            }
                        }
                    }
                    //Populate Spec Codes
                    query = string.Format("select OID, Name from SpecCode where Type={1} and (Company is null or Company = {0})", (Application.Current.Properties["ACMP"] as NSCompany).OID, (int)enumSpecCodeType.Other);
                    // Special code 1 lists codes of type Other; special code 2, below, lists codes
                    // of type Customer.
                    using (var qr = AppVALVIVIO.dbService.database.CreateQuery(query))
                    {
                        while (qr.Read())
                        {
                            spSpecCode1.Items.Add(qr.GetValueString(1));
                            specList1.Add(qr.GetValueInt32(0).Value);
                        }
                    }
                    // With PRM_SHIPTOINSPECCODE on, special code 2 offers only customer codes
                    // whose Code also exists in the CurrAcc table.
                    if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SHIPTOINSPECCODE))
                    {
                        query = string.Format("select OID, Name from SpecCode where Type={1} and (Company is null or Company = {0}) and Code in (select Code from CurrAcc)", (Application.Current.Properties["ACMP"] as NSCompany).OID, (int)enumSpecCodeType.Customer);
                        using (var qr = AppVALVIVIO.dbService.database.CreateQuery(query))
                        {
                            while (qr.Read())
                            {
                                spSpecCode2.Items.Add(qr.GetValueString(1));
                                specList2.Add(qr.GetValueInt32(0).Value);
                            }
                        }
                    }
                    else
                    {
                        query = string.Format("select OID, Name from SpecCode where Type={1} and (Company is null or Company = {0})", (Application.Current.Properties["ACMP"] as NSCompany).OID, (int)enumSpecCodeType.Customer);
                        using (var qr = AppVALVIVIO.dbService.database.CreateQuery(query))
                        {
                            while (qr.Read())
                            {
                                spSpecCode2.Items.Add(qr.GetValueString(1));
                                specList2.Add(qr.GetValueInt32(0).Value);
                            }
                        }
                    }
                    //Populate ProjectCode
                    query = string.Format("select OID, Name from ProjectCode where (Company is null or Company = {0})", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                    // Project codes for the active company or with no company, added in the same
                    // lockstep as the other pickers.
                    using (var qr = AppVALVIVIO.dbService.database.CreateQuery(query))
                    {
                        while (qr.Read())
                        {
                            spProjectCode.Items.Add(qr.GetValueString(1));
                            projectList.Add(qr.GetValueInt32(0).Value);
                        }
                    }
                    //
                    ////Set SpecCode1 Selection
                    if (slip.SpecCode1 != null)
                    {
                        // Restores the slip's saved OIDs as picker indexes through the parallel
                        // lists. An OID not found in the list gives -1, leaving nothing selected.
                        var index = specList1.IndexOf(slip.SpecCode1.Value);
                        slip.SpecCode1SelectedIndex = index;
                    }
                    else
                    {
                        slip.SpecCode1SelectedIndex = -1;
                    }
                    ////Set SpecCode2 Selection
                    if (slip.SpecCode2 != null)
                    {
                        var index = specList2.IndexOf(slip.SpecCode2.Value);
                        slip.SpecCode2SelectedIndex = index;
                    }
                    else
                    {
                        slip.SpecCode2SelectedIndex = -1;
                    }
                    ////Set ProjectCode Selection
                    if (slip.ProjectCode != null)
                    {
                        var index = projectList.IndexOf(slip.ProjectCode.Value);
                        slip.ProjectCodeIndex = index;
                    }
                    else
                    {
                        slip.ProjectCodeIndex = -1;
                    }
                    ////Set Warehouse Selection
                    if (slip.Warehouse != null)
                    {
                        // Recomputes WarehouseIndex from slip.Warehouse, so either a warehouse
                        // already on the slip or the default set above is selected. If that OID is
                        // not in the filtered list, the index becomes -1.
                        var index = warehouseList1.IndexOf(slip.Warehouse.Value);
                        slip.WarehouseIndex = index;
                    }
                    else
                    {
                        slip.WarehouseIndex = -1;
                    }
                    //
                    if (ParamHelper.GetBoolParameterValue("P1310"))
                    {
                        // Only records whose A1 equals "S" are used as serial states; the rest of
                        // the returned list is skipped. A null result leaves the picker empty.
                        var list = AppVALVIVIO.restServiceManager.WMS_GetProductManufacturersAndSerialStates();
                        string selecteddurum = null;
                        if (list != null)
                        {
                            foreach (var item in list)
                            {
                                if (item.A1 == "S")
                                {
                                    //
                                    serialStateList.Add(item);
                                    spSerialState.Items.Add(item.Name);
                                    //
                                    if (item.Code == ParamHelper.GetStringParameterValue("P1311"))
                                        selecteddurum = item.Name;
                                }
                            }
                        }
                        //
                        if (!String.IsNullOrEmpty(selecteddurum))
                        {
                            // The record whose Code matches parameter P1311 is preselected by the
                            // position of its name in the picker items.
                            int selid = spSerialState.Items.IndexOf(selecteddurum);
                            if (selid != -1)
                            {
                                spSerialState.SelectedIndex = selid;
                            }
                        }
                    }
                }
                catch (Exception ax)
                {
                    // Chooses the log module from the slip type: invoice, waybill or return, with
                    // order slip for the remaining types. The log entry is written only when a
                    // customer is set. The notification, prefixed with "1:", is sent in every
                    // failure.
                    ODataService.enumMNo mno = ODataService.enumMNo.OrderSlip;
                    if (slip.Type == enumSlipType.SalesInvoice || slip.Type == enumSlipType.PurchaseInvoice)
                        mno = ODataService.enumMNo.Invoice;
                    else if (slip.Type == enumSlipType.SalesDispatch || slip.Type == enumSlipType.PurchaseWaybill)
                        mno = ODataService.enumMNo.Waybill;
                    else if (slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice || slip.Type == enumSlipType.PurchaseReturnWaybill)
                        mno = ODataService.enumMNo.Return;
                    if (slip != null && slip.CurrAcc != null)
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, mno, slip.CurrAcc.OID, "SLIP.PopulateSelectionItems => " + AppLocalization.LBL_ERRWHLPOP + "-" + ax.Message);
                    OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.InternetError, Data = "1:" + AppLocalization.LBL_ERRWHLPOP + " - " + ax.Message });
                }
            });
        }

		/// <summary>
		/// Runs on every appearance, including the return from the customer list, order list or
		/// sync popup, and subscribes the picker handlers. Unless the slip is a hot-sale loading
		/// request, it applies a selected order (WMS_ORDEROID) first, else a selected customer
		/// (CST). With neither present, it opens the sync popup.
		/// </summary>
		protected override async void OnAppearing() {
            base.OnAppearing();
			//
			spSpecCode1.SelectedIndexChanged += new EventHandler(SpSpecCode1_SelectedIndexChanged);
			spSpecCode2.SelectedIndexChanged += new EventHandler(SpSpecCode2_SelectedIndexChanged);
			spProjectCode.SelectedIndexChanged += new EventHandler(SpProjectCode_SelectedIndexChanged);
			spWarehouse.SelectedIndexChanged += new EventHandler(SpWarehouse_SelectedIndexChanged);
            spWarehouse2.SelectedIndexChanged += new EventHandler(SpWarehouse2_SelectedIndexChanged);
            spPaymentMethod.SelectedIndexChanged += new EventHandler(SpPaymentMethod_SelectedIndexChanged);
			//
            if (slip.Type != enumSlipType.HotSaleLoadingRequest)
            {
                //
                if (Application.Current.Properties["WMS_ORDEROID"] != null)
                {
                    // The order branch runs once per selection: the flag is set and WMS_ORDEROID
                    // cleared, so later appearances skip it.
                    if (!_isordersync)
                    {
                        _isordersync = true;
                        slip.SalesOrderOid = Convert.ToString(Application.Current.Properties["WMS_ORDEROID"]);
                        //
                        var encordid = "('" + Application.Current.Properties["WMS_ORDEROID"]?.ToString() + "')";
                        Application.Current.Properties["WMS_ORDEROID"] = null;
                        // Replaces CST with a current account built from WMS_ROID and
                        // WMS_CURRACCNAME, so the CST property now holds the order's account.
                        Application.Current.Properties["CST"] = new NSCurrAcc() { OID = Convert.ToInt32(Application.Current.Properties["WMS_ROID"]), Name = Convert.ToString(Application.Current.Properties["WMS_CURRACCNAME"]) };
                        var cr = (Application.Current.Properties["CST"] as NSCurrAcc);
                        //
                        var dcs = cr.DistributorMainCustomer;
                        // When the account has a distributor main customer, the slip's customer
                        // becomes that main account, fetched by OID, while the picked account
                        // stays as the ship-to. Otherwise both are the picked account.
                        if (dcs != null) {
                            slip.CurrAcc = AppVALVIVIO.odService.GetCurrAcc(cr.DistributorMainCustomer.Value);
                            slip.DispatchCurrAcc = cr;
                        } else {
                            slip.CurrAcc = cr;
                            slip.DispatchCurrAcc = cr;
                        }
                        //
                        if (spSerialState.IsVisible)
                        {
                            if (cr.Type == enumCurrAccType.Supplier)
                            {
                                if (slip.Type == enumSlipType.SalesDispatch || slip.Type == enumSlipType.InOutSlip)
                                {
                                    spSerialState.SelectedIndex = 0;
                                }
                                else
                                {
                                    spSerialState.SelectedIndex = 1;
                                }
                            }
                            else
                            {
                                if (slip.Type == enumSlipType.SalesDispatch || slip.Type == enumSlipType.InOutSlip)
                                {
                                    spSerialState.SelectedIndex = 1;
                                }
                                else
                                {
                                    spSerialState.SelectedIndex = 0;
                                }
                            }
                        }
                        //
                        btnCurrAcc.Text = slip.CurrAcc.Code + "," + slip.CurrAcc.Name;
                        lblShipTo.Text = slip.DispatchCurrAcc.Code + "," + slip.DispatchCurrAcc.Name;
                        //
                        if (slip.Type == enumSlipType.DispatchOrder || slip.Type == enumSlipType.PurchaseInvoice || slip.Type == enumSlipType.PurchaseReturnInvoice || slip.Type == enumSlipType.PurchaseReturnWaybill || slip.Type == enumSlipType.PurchaseWaybill || slip.Type == enumSlipType.SalesDispatch || slip.Type == enumSlipType.SalesInvoice || slip.Type == enumSlipType.SalesOrder || slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice) {
                            if (slip.CurrAcc.DefaultDueDay != null) {
                                slip.DueDate = DateTime.Today.AddDays(slip.CurrAcc.DefaultDueDay.Value);
                                slip.DueDay = slip.CurrAcc.DefaultDueDay.Value;
                            }
                            //Vadeleri T+2 olarak ayarlar
                            if (ParamHelper.GetBoolParameterValue("BTTVDCMT+2"))
                            {
                                // With parameter BTTVDCMT+2 on, a Saturday, or any day from 17:00
                                // on, sets the due date to today plus two days. Friday 18:00 gives
                                // Sunday, and Saturday morning gives Monday. Before 17:00 on other
                                // days, the customer default stays.
                                if (DateTime.Today.DayOfWeek == DayOfWeek.Saturday)
                                {
                                    slip.DueDate = DateTime.Today.AddDays(2);
                                    slip.DueDay = 2;
                                }
                                else if (DateTime.Now.Hour >= 17)
                                {
                                    slip.DueDate = DateTime.Today.AddDays(2);
                                    slip.DueDay = 2;
                                }
                            }
                            //
                            slip.PaymentMethod = slip.CurrAcc.DefaultPaymentMethod;
                            slip.PaymentMethodIndex = (int)slip.PaymentMethod;
                        }
                        // Order items are fetched under a progress dialog and stored in WMSOITMS.
                        // The order button caption is switched to WMS_ORDERNO on the main thread.
                        // A failure hides the dialog and raises a notification.
                        using (IProgressDialog prg = UserDialogs.Instance.Progress(new ProgressDialogConfig() { MaskType = MaskType.Clear }))
                        {
                            prg.Title = AppLocalization.DB_INITIALIZING;
                            prg.Show();
                            try
                            {
                                var olst = AppVALVIVIO.restServiceManager.WMS_GetOrderSlipItems(encordid);
                                Application.Current.Properties["WMSOITMS"] = olst;
                                Device.BeginInvokeOnMainThread(() => { btnOrderSlips.Text = Convert.ToString(Application.Current.Properties["WMS_ORDERNO"]); });
                                prg.Hide();
                            }
                            catch (Exception ex)
                            {
                                prg.Hide();
                                OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.InternetError, Data = ex.Message });
                            }
                        }
                    }
                }
                else if (Application.Current.Properties["CST"] != null)
                {
                    // Customer branch, also applied once per pick. It sets the account the same
                    // way as the order branch, then clears the order link, order properties and
                    // cached order items, resetting the order button to "...".
                    if (!_issync)
                    {
                        _issync = true;

                        var cr = (Application.Current.Properties["CST"] as NSCurrAcc);
                        var dcs = cr.DistributorMainCustomer;
                        if (dcs != null) {
                            slip.CurrAcc = AppVALVIVIO.odService.GetCurrAcc(cr.DistributorMainCustomer.Value);
                            slip.DispatchCurrAcc = cr;
                        } else {
                            slip.CurrAcc = cr;
                            slip.DispatchCurrAcc = cr;
                        }
                        //
                        Application.Current.Properties["WMS_ORDEROID"] = null;
                        Application.Current.Properties["WMS_ORDERONO"] = null;
                        slip.SalesOrderOid = null;
                        btnOrderSlips.Text = "...";
                        Application.Current.Properties["WMSOITMS"] = null;
                        btnCurrAcc.Text = slip.CurrAcc.Code + "," + slip.CurrAcc.Name;
                        lblShipTo.Text = slip.DispatchCurrAcc.Code + "," + slip.DispatchCurrAcc.Name;
                        if (slip.Type == enumSlipType.DispatchOrder || slip.Type == enumSlipType.PurchaseInvoice || slip.Type == enumSlipType.PurchaseReturnInvoice || slip.Type == enumSlipType.PurchaseReturnWaybill || slip.Type == enumSlipType.PurchaseWaybill || slip.Type == enumSlipType.SalesDispatch || slip.Type == enumSlipType.SalesInvoice || slip.Type == enumSlipType.SalesOrder || slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice) {
                            if (slip.CurrAcc.DefaultDueDay != null) {
                                slip.DueDate = DateTime.Today.AddDays(slip.CurrAcc.DefaultDueDay.Value);
                                slip.DueDay = slip.CurrAcc.DefaultDueDay.Value;
                            }
                            //Vadeleri T+2 yapar
                            if (ParamHelper.GetBoolParameterValue("BTTVDCMT+2"))
                            {
                                // Same two-day rule as the order branch, but the cut-off hour
                                // comes from parameter BTTVDCMT+2HH instead of a fixed 17.
                                if (DateTime.Today.DayOfWeek == DayOfWeek.Saturday)
                                {
                                    slip.DueDate = DateTime.Today.AddDays(2);
                                    slip.DueDay = 2;
                                }
                                else if (DateTime.Now.Hour >= ParamHelper.GetIntParameterValue("BTTVDCMT+2HH"))
                                {
                                    slip.DueDate = DateTime.Today.AddDays(2);
                                    slip.DueDay = 2;
                                }
                            }
                            //
                            slip.PaymentMethod = slip.CurrAcc.DefaultPaymentMethod;
                            slip.PaymentMethodIndex = (int)slip.PaymentMethod;
                        }
                    }
                }
                else
                {
                    // With neither an order nor a customer in the properties, the sync popup is
                    // pushed, and only once until a button resets _issync.
                    if (!_issync)
                    {
                        _issync = true;
                        await Navigation.PushPopupAsync(new Pages.Popups.ppWMSSyncSend(null), false);
                    }
                }
                //
            }
        }

        /// <summary>
        /// Maps the picker index straight to the enum. With nothing selected, the method falls back
        /// to Payable.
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
        /// Index -1 clears the project code; otherwise projectList supplies the OID, with index 0
        /// giving -1 for N/A.
        /// </summary>
        private void SpProjectCode_SelectedIndexChanged(object sender, EventArgs e) {
			if (spProjectCode.SelectedIndex == -1)
				slip.ProjectCode = null;
			else
				slip.ProjectCode = projectList[spProjectCode.SelectedIndex];
		}
		/// <summary>
		/// Same index-to-OID mapping for special code 2 through specList2.
		/// </summary>
		private void SpSpecCode2_SelectedIndexChanged(object sender, EventArgs e) {
			if (spSpecCode2.SelectedIndex == -1)
				slip.SpecCode2 = null;
			else
				slip.SpecCode2 = specList2[spSpecCode2.SelectedIndex];
		}
		/// <summary>
		/// Same index-to-OID mapping for special code 1 through specList1.
		/// </summary>
		private void SpSpecCode1_SelectedIndexChanged(object sender, EventArgs e) {
			if (spSpecCode1.SelectedIndex == -1)
				slip.SpecCode1 = null;
			else
				slip.SpecCode1 = specList1[spSpecCode1.SelectedIndex];
		}

		/// <summary>
		/// Besides setting the warehouse OID, marks the product filter stored under PRFL as changed
		/// when one exists.
		/// </summary>
		private void SpWarehouse_SelectedIndexChanged(object sender, EventArgs e) {
			if (spWarehouse.SelectedIndex == -1)
				slip.Warehouse = null;
			else
				slip.Warehouse = warehouseList1[spWarehouse.SelectedIndex];
            //
            var np = Application.Current.Properties["PRFL"] as npProductFilter;
            if (np != null)
                np.IsChanged = true;
            //
        }

        /// <summary>
        /// Second warehouse, shown only for transfers, mapped through warehouseList2. Index -1
        /// clears it.
        /// </summary>
        private void SpWarehouse2_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (spWarehouse2.SelectedIndex == -1)
                slip.Warehouse2 = null;
            else
                slip.Warehouse2 = warehouseList2[spWarehouse2.SelectedIndex];
        }

        /// <summary>
        /// Rebuilds the OIDs from the bound index properties instead of keeping the values set by
        /// the handlers. Each OID is cleared, then set from its list when the index is not -1 and
        /// the list is filled; the count check covers leaving before PopulateSelectionItems has
        /// run. Payment method and serial state come from the current picker selections, and the
        /// slip is stored back under SLIP.
        /// </summary>
        protected override void OnDisappearing() {
			slip.ProjectCode = null;
			slip.SpecCode1 = null;
            slip.SpecCode2 = null;
            slip.Warehouse = null;
            slip.Warehouse2 = null;
            if (slip.ProjectCodeIndex != -1 && projectList.Count > 0)
				slip.ProjectCode = projectList[slip.ProjectCodeIndex];
			if (slip.SpecCode1SelectedIndex != -1 && specList1.Count > 0)
				slip.SpecCode1 = specList1[slip.SpecCode1SelectedIndex];
            if (slip.SpecCode2SelectedIndex != -1 && specList2.Count > 0)
                slip.SpecCode2 = specList2[slip.SpecCode2SelectedIndex];
            if (slip.WarehouseIndex != -1 && warehouseList1.Count > 0)
                slip.Warehouse = warehouseList1[slip.WarehouseIndex];
            if (slip.WarehouseIndex2 != -1 && warehouseList2.Count>0)
                slip.Warehouse2 = warehouseList2[slip.WarehouseIndex2];
            //
            slip.PaymentMethod = (enumProductSlipPaymentMethod)Enum.ToObject(typeof(enumProductSlipPaymentMethod), spPaymentMethod.SelectedIndex);
            //
			Application.Current.Properties["SLIP"] = slip;
            //
            if (spSerialState.SelectedIndex != -1)
            {
                // serialStateList parallels spSerialState.Items, so the selected index picks the
                // matching record.
                slip.SerialState = serialStateList[spSerialState.SelectedIndex];
            }
            else
            {
                slip.SerialState = null;
            }
            //
            base.OnDisappearing();
		}
	}
}
