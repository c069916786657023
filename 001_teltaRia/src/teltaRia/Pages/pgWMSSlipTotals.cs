/*
 * Shows the totals page for the slip stored in Application.Current.Properties["SLIP"] and saves
 * that slip. Each time the page appears, OnAppearing calls RefreshScreen. RefreshScreen pulls
 * pending items in from the pgWMSSlipItems page stored under "ITMPG", reapplies prices, discounts
 * and maturity groups, and then calls RefreshTotals, which recalculates the slip and writes money,
 * quantity, volume and weight figures into labels. The Save toolbar item runs CheckforSaveSlip, a
 * chain of checks that stops at the first failure, and then SaveSlip. SaveSlip deals with credit
 * risk and open WMS order lines, then either sends the slip to the WMS sync popup or saves it
 * locally, split by slip parsing where that applies. The _iscalculating flag keeps the toolbar
 * items idle while a refresh runs, and _iswaitingforsignature lets OnAppearing pick up the result
 * of the signature page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;

using teltaRia.Core.Objects;
using teltaRia.Resx;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using Rg.Plugins.Popup.Extensions;
using teltaRia.Pages.Popups;
using Xamarin.Essentials;

namespace teltaRia.Pages
{
    /// <summary>
    /// The layout is built by overriding ConstructUI. Page state lives in the fields below and in
    /// shared Application.Current.Properties entries such as SLIP, WMSOITMS, PRFL, ITMPG, AMP and
    /// OFV, so other pages must fill those entries before this page uses them.
    /// </summary>
    public class pgWMSSlipTotals : NSPage
    {
        /// <summary>
        /// Slip being totalled and saved. It is the reference held under
        /// Application.Current.Properties["SLIP"]. It is read in ConstructUI and read again in
        /// OnAppearing after a signature, so changes made here go to the object stored under that
        /// key.
        /// </summary>
        NSProductSlip slip;
        /// <summary>
        /// Value labels filled by RefreshTotals. The caption label beside each one is created
        /// inline in ConstructUI and never changes after construction.
        /// </summary>
        Label lblGross, lblNet, lblVAT, lblGrand, lblDiscounts,lblgrossvolume,lblgrosswight,lblnetvolume,lblnetweight;
        Label lblitemcnt, lbltotqty;
        Label lbldiscountrate;
        Label lblSubDis;
        /// <summary>
        /// Shown by RefreshScreen only while some discount template on the slip is not applied.
        /// While it is visible, CheckforSaveSlip refuses to save, so its visibility is also a save
        /// rule, not only a display choice.
        /// </summary>
        Button btnApplyGiven;
        /// <summary>
        /// Overlay that holds the busy indicator. It is shown while a refresh or local save runs
        /// and hidden again when they end or fail.
        /// </summary>
        StackLayout stackind;
        ActivityIndicator indicator;
        
        /// <summary>
        /// True while OnAppearing recalculates the slip. The Sign and Save toolbar handlers and
        /// BtnApplyGiven_Clicked do nothing while it is set, so the slip is not saved or signed
        /// halfway through a recalculation.
        /// </summary>
        bool _iscalculating = false;
        /// <summary>
        /// Set just before the signature page is pushed, so that the next OnAppearing reloads the
        /// slip and copies the signature results from application properties instead of only
        /// recalculating.
        /// </summary>
        bool _iswaitingforsignature = false;

        /// <summary>
        /// Builds the layout once, adds the toolbar items and then lets the base class finish. The
        /// slip is read here and its Type is used while the layout is built, so the SLIP property
        /// must hold a slip before this runs.
        /// </summary>
        public override void ConstructUI()
        {
            slip = Application.Current.Properties["SLIP"] as NSProductSlip;

            Title = AppLocalization.LBL_SLIPTOTAL;
            Icon = null;

            // Shared style for the value labels. It right-aligns them, so each caption sits at the
            // left of its row and the value at the right.
            Style _labelstyle = new Style(typeof(Label))
            {
                Setters = {
                  new Setter {Property = Label.HorizontalOptionsProperty, Value = LayoutOptions.EndAndExpand },
                  new Setter {Property = Label.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                  new Setter { Property = Label.TextColorProperty, Value = Core.Helpers.Colors.DarkGray },
                  new Setter { Property=Label.HorizontalTextAlignmentProperty,Value=TextAlignment.End  }
            }
            };
            // Captions for the net and VAT rows. When parameter P0440 is "02" they are replaced
            // with the fixed texts below, and RefreshTotals then fills those two rows from
            // _totalhas and _totalham instead of the net and VAT totals.
            var _tlname = AppLocalization.LBL_NETTOTAL;
            var _vlname = AppLocalization.LBL_VATTOTAL;
            if (ParamHelper.GetStringParameterValue("P0440") == "02")
            {
                _tlname = "Has Toplam";
                _vlname = "Ham Toplam";
            }

            lblGross = new Label { Style = _labelstyle };
            lblSubDis = new Label { Style = _labelstyle };
            lblNet = new Label { Style = _labelstyle };
            lblVAT = new Label { Style = _labelstyle };
            lblDiscounts = new Label { Style = _labelstyle };
            // The grand total and discount rate labels are bold and use the large font size so
            // they stand out from the other figures.
            lblGrand = new Label { Style = _labelstyle, FontAttributes = FontAttributes.Bold, FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Large) };
            lblgrossvolume = new Label { Style = _labelstyle };
            lblgrosswight = new Label { Style = _labelstyle };
            lblnetvolume = new Label { Style = _labelstyle };
            lblnetweight = new Label { Style = _labelstyle };

            // Hidden at first; RefreshScreen decides when it is shown. Its Clicked handler is
            // attached in OnAppearing and removed in OnDisappearing, not here.
            btnApplyGiven = new Button { IsVisible = false, Margin = new Thickness(20, 5, 20, 5), BackgroundColor = Color.FromRgb(253, 216, 53), TextColor = Colors.DarkGray, Text = AppLocalization.BTN_APPLYDISCOUNTS.ToUpper() };

            lblitemcnt = new Label { Style = _labelstyle };
            lbltotqty = new Label { Style = _labelstyle };
            lbldiscountrate = new Label { Style = _labelstyle, FontAttributes = FontAttributes.Bold, FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Large) };

            // The scrolling content holds the apply-discounts button, a card of money totals, and
            // two side-by-side cards with item count, total quantity, volumes and weights.
            ScrollView _scrl = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions=LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.HavyLightGrey,
                Content = new StackLayout
                {
                    Margin = new Thickness(10, 10, 10, 10),
                    Children = {
                        btnApplyGiven,
                        new Frame
                        {
                            OutlineColor=Colors.OutLineColor,
                            HasShadow = Styles.HasCardGroupShadow,
                            HorizontalOptions=LayoutOptions.FillAndExpand,
                            IsVisible=(slip.Type != enumSlipType.HotSaleLoadingRequest),
                            Content = new StackLayout
                            {
                                Padding = new Thickness(8, 8, 15, 8),
                                Orientation = StackOrientation.Vertical,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                BackgroundColor = Color.White,
                                Spacing = 20,
                                Children = {
                                    new StackLayout
                                    {
                                        // First row of the money card, the gross total. The whole
                                        // money card is hidden for HotSaleLoadingRequest slips, so
                                        // those slips show only the quantity cards.
                                        Orientation=StackOrientation.Horizontal,
                                        HorizontalOptions=LayoutOptions.FillAndExpand,
                                        Children = {
                                            new Label {Text=AppLocalization.LBL_GROSSTOTAL,HorizontalOptions=LayoutOptions.Start,TextColor=Colors.MediumGrey },
                                            lblGross
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Horizontal,
                                        HorizontalOptions=LayoutOptions.FillAndExpand,
                                        Children = {
                                            new Label {Text=AppLocalization.LBL_DISCOUNTTOTAL,HorizontalOptions=LayoutOptions.Start,TextColor=Colors.MediumGrey },
                                            lblDiscounts
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Horizontal,
                                        HorizontalOptions=LayoutOptions.FillAndExpand,
                                        Children = {
                                            new Label {Text="Alt İsk.",HorizontalOptions=LayoutOptions.Start,TextColor=Colors.MediumGrey },
                                            lblSubDis
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Horizontal,
                                        HorizontalOptions=LayoutOptions.FillAndExpand,
                                        Children = {
                                            new Label {Text=_tlname,HorizontalOptions=LayoutOptions.Start,TextColor=Colors.MediumGrey },
                                            lblNet
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Horizontal,
                                        HorizontalOptions=LayoutOptions.FillAndExpand,
                                        Children = {
                                            new Label {Text=_vlname,HorizontalOptions=LayoutOptions.Start,TextColor=Colors.MediumGrey },
                                            lblVAT
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Horizontal,
                                        HorizontalOptions=LayoutOptions.FillAndExpand,
                                        Children = {
                                            new Label {Text=AppLocalization.LBL_GRANDTOTAL,FontAttributes=FontAttributes.Bold,HorizontalOptions=LayoutOptions.Start,TextColor=Colors.MediumGrey },
                                            lblGrand
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Horizontal,
                                        HorizontalOptions=LayoutOptions.FillAndExpand,
                                        Children = {
                                            new Label {Text=AppLocalization.LBL_DISRATE,FontAttributes=FontAttributes.Bold,HorizontalOptions=LayoutOptions.Start,TextColor=Colors.MediumGrey },
                                            lbldiscountrate
                                        }
                                    }
                                }
                                
                            }
                        },
                        new StackLayout
                        {
                            Orientation=StackOrientation.Horizontal,
                            HorizontalOptions=LayoutOptions.FillAndExpand ,

                            Children = {
                                new Frame
                                {
                                    // Left quantity card with item count, gross volume and net
                                    // volume.
                                    OutlineColor=Colors.OutLineColor,
                                     HasShadow=Styles.HasCardGroupShadow,
                                    HorizontalOptions=LayoutOptions.FillAndExpand,
                                    BackgroundColor=Color.FromHex("#81C784"),
                                    Content = new StackLayout
                                    {
                                        Padding = new Thickness(8, 8, 8, 8),
                                        Orientation = StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                BackgroundColor = Color.FromHex("#81C784"),
                                Spacing = 20,
                                Children = {
                                    new StackLayout
                                    {
                                        // The item count is the number of slip rows, not the
                                        // summed quantity. The summed quantity appears in the
                                        // right card.
                                        Orientation=StackOrientation.Horizontal,
                                        HorizontalOptions=LayoutOptions.FillAndExpand,
                                        Children = {
                                            new Label {Text=AppLocalization.LBL_ITEMCNT,HorizontalOptions=LayoutOptions.Start,TextColor=Color.Black },
                                            lblitemcnt
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Horizontal,
                                        HorizontalOptions=LayoutOptions.FillAndExpand,
                                        Children = {
                                            new Label {Text=AppLocalization.LBL_GROSSVOLUME,HorizontalOptions=LayoutOptions.Start,TextColor=Color.Black },
                                            lblgrossvolume
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Horizontal,
                                        HorizontalOptions=LayoutOptions.FillAndExpand,
                                        Children = {
                                            new Label {Text=AppLocalization.LBL_NETVOLUME,HorizontalOptions=LayoutOptions.Start,TextColor=Color.Black },
                                            lblnetvolume
                                        }
                                    } } }
                                },
                                new Frame
                                {
                                    OutlineColor=Colors.OutLineColor,
                                     HasShadow=Styles.HasCardGroupShadow,
                                    HorizontalOptions=LayoutOptions.FillAndExpand,
                                    BackgroundColor=Color.FromHex("#81D4FA"),
                                    Content = new StackLayout
                                    {
                                        Padding = new Thickness(8, 8, 8, 8),
                                        Orientation = StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        BackgroundColor = Color.FromHex("#81D4FA"),
                                        Spacing = 20,
                                        Children = {
                                            new StackLayout
                                            {
                                                // Right quantity card with total quantity across
                                                // rows and the summed gross and net weights.
                                                Orientation=StackOrientation.Horizontal,
                                                HorizontalOptions=LayoutOptions.FillAndExpand,
                                                Children = {
                                            new Label {Text=AppLocalization.LBL_TOTALQTY,HorizontalOptions=LayoutOptions.Start,TextColor=Color.Black},
                                            lbltotqty
                                        }
                                            },
                                            new StackLayout
                                            {
                                                Orientation=StackOrientation.Horizontal,
                                                HorizontalOptions=LayoutOptions.FillAndExpand,
                                                Children = {
                                            new Label {Text=AppLocalization.LBL_GROSSWIGHT,HorizontalOptions=LayoutOptions.Start,TextColor=Color.Black },
                                            lblgrosswight
                                        }
                                            },
                                            new StackLayout
                                            {
                                                Orientation=StackOrientation.Horizontal,
                                                HorizontalOptions=LayoutOptions.FillAndExpand,
                                                Children = {
                                            new Label {Text=AppLocalization.LBL_NETWEIGHT,HorizontalOptions=LayoutOptions.Start,TextColor=Color.Black },
                                            lblnetweight
                                        }
                                            }
                                   }
                                }

                                }
                            }
                        }


                    }
                }
            };

            // Busy indicator centred inside the overlay; RefreshScreen, SaveSlip and OnAppearing
            // start and stop it together with the overlay's visibility.
            indicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, BackgroundColor = Color.Transparent };
            // Semi-transparent black overlay, hidden until a refresh or save starts.
            stackind = new StackLayout
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 30),
                Children = {
                    indicator
                }
            };

            // Proportional bounds (1,1,1,1) with AbsoluteLayoutFlags.All make both children fill
            // the whole layout. stackind is added after the scroll view, so it is drawn on top and
            // covers the totals while busy.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(_scrl, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(_scrl, AbsoluteLayoutFlags.All);
            AbsoluteLayout _absl = new AbsoluteLayout { Children = { _scrl, stackind } };

            Content = _absl;

            // The Sign item is added only when PRM_SALESORDERSIGN is on. That is also the only
            // case in which CheckforSaveSlip requires signature points before saving.
            if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SALESORDERSIGN))
            {
                ToolbarItems.Add(new ToolbarItem("", Icon, async () =>
                {
                    if (!_iscalculating)
                    {
                        // Set before navigation so that OnAppearing, when it runs again after the
                        // signature page closes, reloads the slip and applies SIGNOK, SIGN64DATA
                        // and SIGNDATA.
                        _iswaitingforsignature = true;
                        await Navigation.PushAsync(new Popups.ppSignature(slip.SignaturePoints), true);
                    }
                }, ToolbarItemOrder.Default, 0) { Text = AppLocalization.BTN_SIGN, Priority = 1, Order = ToolbarItemOrder.Primary });
            }

            // Save runs validation first and calls SaveSlip only when every check passes. SaveSlip
            // is async void and is not awaited, so this handler returns before saving finishes.
            ToolbarItems.Add(new ToolbarItem("", Icon, () =>
            {
                if (!_iscalculating)
                {
                    if (CheckforSaveSlip())
                        SaveSlip();
                }
            }, ToolbarItemOrder.Default, 0) { Text = AppLocalization.BTN_SAVE, Priority = 1, Order = ToolbarItemOrder.Primary });

            base.ConstructUI();
        }

        /// <summary>
        /// Saves the slip split into one slip per distinct SlipParsing id on its items, plus one
        /// slip for the items without an id, and returns the number of slips saved. When no item
        /// has an id, it saves the slip unchanged and returns 0.
        /// </summary>
        private int SaveSlipWithSlipParsing()
        {
            int _ret = 0;
            List < NSProductSlip > _slips = new List<NSProductSlip>();
            List<int> _sparsing = new List<int>();
            // Collects the distinct parsing ids in the order they are first seen. For items with
            // ids 3, 5, 3 and null, the list becomes [3, 5].
            foreach (var trx in slip.Items)
            {
                if (trx.SlipParsing != null)
                {
                    if (_sparsing.IndexOf(trx.SlipParsing.Value) == -1)
                        _sparsing.Add(trx.SlipParsing.Value);
                }

            }
            if (_sparsing.Count > 0)
            {
                for (int i = 0; i < _sparsing.Count; i++)
                {
                    // Each SlipParsing row supplies the description (Desc2) and project code of
                    // its split slip. Every other header field is copied from the original slip.
                    string _query = string.Format("select SlipDescription, SlipProjectCode from SlipParsing where OID = {0}", _sparsing[i]);
                    using (var query = AppVALVIVIO.dbService.database.CreateQuery(_query))
                    {
                        while (query.Read())
                        {
                            // Split slips get new OIDs and IsNew = true. They also carry the risk
                            // and maturity warnings already set on the original slip, so a risk
                            // answer given in SaveSlip reaches every part.
                            NSProductSlip _tmp = new NSProductSlip(slip.Type);
                            _tmp.HasMaturityIssue = slip.HasMaturityIssue;
                            _tmp.HasRiskIssue = slip.HasRiskIssue;
                            _tmp.IssueMaturityMessage = slip.IssueMaturityMessage;
                            _tmp.IssueRiskMessage = slip.IssueRiskMessage;

                            _tmp.OID = System.Guid.NewGuid().ToString();
                            _tmp.Desc2 = query.GetValueString(0);
                            _tmp.ProjectCode = query.GetValueInt32(1);

                            _tmp.Type = slip.Type;
                            _tmp.CurrAcc = slip.CurrAcc;
                            _tmp.Desc1 = slip.Desc1;
                            _tmp.DispatchCurrAcc = slip.DispatchCurrAcc;
                            _tmp.DueDate = slip.DueDate;
                            _tmp.DueDay = slip.DueDay;
                            _tmp.IsVATIncluded = slip.IsVATIncluded;
                            _tmp.SpecCode1 = slip.SpecCode1;
                            _tmp.SpecCode2 = slip.SpecCode2;
                            _tmp.SignaturePoints = slip.SignaturePoints;
                            _tmp.Signature64 = slip.Signature64;

                            _tmp.RDate = slip.RDate;

                            _tmp.IsNew = true;
                            // Only items whose SlipParsing equals the current id go into this
                            // slip. Its totals are then recalculated from those items alone.
                            _tmp.Items = new List<NSProductTransaction>();
                            foreach (var trx in slip.Items)
                            {
                                if (trx.SlipParsing == _sparsing[i])
                                    _tmp.Items.Add(trx);
                            }
                            _tmp.CalculateSlipTotals(false);
                            _slips.Add(_tmp);
                        }
                    }
                }
                {
                    // Remainder slip for the items with no parsing id. It keeps the original
                    // Desc2, ProjectCode and IsNew flag but still gets a new OID.
                    NSProductSlip _tmp = new NSProductSlip(slip.Type);
                    _tmp.OID = Guid.NewGuid().ToString();
                    _tmp.HasMaturityIssue = slip.HasMaturityIssue;
                    _tmp.HasRiskIssue = slip.HasRiskIssue;
                    _tmp.IssueMaturityMessage = slip.IssueMaturityMessage;
                    _tmp.IssueRiskMessage = slip.IssueRiskMessage;

                    _tmp.Desc2 = slip.Desc2;
                    _tmp.ProjectCode = slip.ProjectCode;

                    _tmp.Type = slip.Type;
                    _tmp.CurrAcc = slip.CurrAcc;
                    _tmp.Desc1 = slip.Desc1;
                    _tmp.DispatchCurrAcc = slip.DispatchCurrAcc;
                    _tmp.DueDate = slip.DueDate;
                    _tmp.DueDay = slip.DueDay;
                    _tmp.IsVATIncluded = slip.IsVATIncluded;
                    _tmp.SpecCode1 = slip.SpecCode1;
                    _tmp.SpecCode2 = slip.SpecCode2;
                    _tmp.SignaturePoints = slip.SignaturePoints;
                    _tmp.Signature64 = slip.Signature64;

                    _tmp.IsNew = slip.IsNew;
                    _tmp.RDate = slip.RDate;

                    _tmp.Items = new List<NSProductTransaction>();
                    foreach (var trx in slip.Items)
                    {
                        if (trx.SlipParsing == null)
                            _tmp.Items.Add(trx);
                    }
                    // The remainder is saved only if it has items. When it is empty and the
                    // original slip already exists, the first split slip takes over the original
                    // OID with IsNew = false, so the first split slip carries the original slip's
                    // identity.
                    if (_tmp.Items.Count > 0)
                        _slips.Add(_tmp);
                    else
                    {
                        if (!slip.IsNew)
                        {
                            _slips[0].OID = slip.OID;
                            _slips[0].IsNew = false;
                        }
                        _tmp = null;
                    }
                    if (_slips.Count > 0)
                    {
                        // The count includes the remainder slip: two parsing ids plus leftover
                        // items give 3.
                        _ret = _slips.Count;
                        // With more than one slip and parameter P0930 on, slip i gets the
                        // product-slip spec code 2 whose Name is the i-th letter of _sparams. The
                        // first slip gets 'A' and the third gets 'C'. A slip whose letter has no
                        // matching spec code keeps the SpecCode2 copied from the original.
                        if (_ret > 1 && ParamHelper.GetBoolParameterValue("P0930"))
                        {
                            string _sparams = "ABCDEFGHIJKLMNOPRSUZ";
                            var _lspcs = AppVALVIVIO.odService.GetSpecCodes(enumSpecCodeType.tyProductSlip2);
                            for (int i = 0; i < _slips.Count; i++)
                            {
                                var _tspc = _lspcs.Find(x => x.Name == _sparams[i].ToString());
                                if (_tspc != null)
                                    _slips[i].SpecCode2 = _tspc.OID;
                            }
                        }
                        // now save all
                        using (var trans = AppVALVIVIO.dbService.database.CreateTransaction())
                        {
                            // All slips are written inside one database transaction through
                            // SaveSlipWithTransaction and committed together. An exception skips
                            // Commit and is thrown again carrying only its message, which
                            // SaveSlip's catch then logs and shows.
                            trans.Begin();
                            try
                            {
                                foreach (var sl in _slips)
                                {
                                    AppVALVIVIO.odService.SaveSlipWithTransaction(sl);
                                }
                                
                                trans.Commit();
                            }
                            catch (Exception ex) { throw new Exception(ex.Message); }
                        }
                        
                    }
                }
                
            }
            else
            {
                // No item has a parsing id, so the slip is saved as it is.
                AppVALVIVIO.odService.SaveSlip(slip);
            }
            return _ret;
        }

        /// <summary>
        /// Returns a warning text for the first item that would take a warehouse balance below
        /// zero, or null when the check passes or does not apply. It applies only when negative
        /// stock is not allowed, the type is not HotSaleLoadingRequest or CycleCountSlip, and the
        /// slip is a sales dispatch, a sales invoice or a WMS slip that is not one of the four
        /// receiving types listed.
        /// </summary>
        private string CheckfroSlipWHAmounts()
        {
            string _ret = null;
            if (slip.Type != enumSlipType.HotSaleLoadingRequest && slip.Type != enumSlipType.CycleCountSlip && !slip.AllowNegativeWH)
            {
                if (slip.Type == enumSlipType.SalesDispatch || 
                    slip.Type == enumSlipType.SalesInvoice || 
                    slip.IsWMS)
                {
                    if (slip.Type != enumSlipType.WarehouseReceive && 
                        slip.Type != enumSlipType.PurchaseInvoice && 
                        slip.Type != enumSlipType.SalesReturnInvoice && 
                        slip.Type != enumSlipType.PurchaseWaybill)
                    {
                        // Balances are fetched once and reduced item by item, so rows of the same
                        // product add up. With a balance of 10 and rows of 6 and 5 base units, the
                        // second row leaves -1 and the warning reports -1.
                        List<tProductBalance> _bl = AppVALVIVIO.odService.GetWarehouseTotalBalance(slip.OID);
                        foreach (var itm in slip.Items)
                        {
                            tProductBalance bl = _bl.Find(x => x.Product == itm.Product);
                            // Products with no balance entry are skipped, not rejected.
                            if (bl != null)
                            {
                                bl.Balance = bl.Balance - itm.BaseQuantity;
                                if (bl.Balance < 0)
                                {
                                    return string.Format(AppLocalization.WARN_INSUFICENTBALANCE, itm.Code + "," + itm.Name, bl.Balance);
                                }
                            }
                        }
                    }

                }
            }
            return _ret;
        }

        /// <summary>
        /// Runs the save checks in a fixed order and returns false at the first failure. On failure
        /// it shows a warning and, for most checks, writes a system log entry when the slip has a
        /// current account. Several checks also flag the offending items through HasProblem and
        /// mark the shared PRFL product filter as changed.
        /// </summary>
        private bool CheckforSaveSlip()
        {
            bool _ret = true;
            // warehouse total check

            string _fwha = CheckfroSlipWHAmounts();
            if (_fwha != null)
            {
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = _fwha });
                return false;
            }

            // Both descriptions are limited to 100 characters; a null description passes.
            if (slip.Desc1 != null && slip.Desc1.Length > 100)
            {
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_SLIPDESC100 });
                return false;
            }

            if (slip.Desc2 != null && slip.Desc2.Length > 100)
            {
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_SLIPDESC100 });
                return false;
            }


            // For slip types other than these five, parameter P0157 rejects a grand total of zero
            // or less.
            if (slip.Type != enumSlipType.HotSaleLoadingRequest && slip.Type != enumSlipType.CycleCountSlip && slip.Type != enumSlipType.ProductionEntryFromOrder && slip.Type != enumSlipType.WarehouseReceive && slip.Type != enumSlipType.WarehouseTransfer)
            {
                if (ParamHelper.GetBoolParameterValue("P0157") && slip.GrandTotal <= 0)
                {
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_SLIPTOTALMINUS });
                    return false;
                }
            }

            // When parameter P1352 is on and WMS order lines are stored under WMSOITMS, a slip row
            // linked to an order line must not exceed that line's quantity converted into the
            // row's unit by Numerator/Denominator. An order quantity of 2 with Numerator 12 and
            // Denominator 1 allows up to 24.
            if (ParamHelper.GetBoolParameterValue("P1352") && Application.Current.Properties["WMSOITMS"] != null)
            {
                // Control for WMS Orders
                var lsn = Application.Current.Properties["WMSOITMS"] as List<raProductTransaction>;
                foreach (var itm in slip.Items)
                {
                    if (itm.DispatchItem != null && (lsn.Find(x => x.Oid == itm.DispatchItem).Quantity * itm.Unit.Numerator / itm.Unit.Denominator) < itm.Quantity)
                    {
                        OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = itm.Code + "-" + itm.Name + " için fazla okuma yapıldı!" });
                        return false;
                    }
                }
            }
            

                // Log module for the warnings below: invoice, waybill or return by slip type,
                // otherwise OrderSlip.
                ODataService.enumMNo _lm = ODataService.enumMNo.OrderSlip;
            if (slip.Type == enumSlipType.SalesInvoice)
                _lm = ODataService.enumMNo.Invoice;
            else if (slip.Type == enumSlipType.SalesDispatch)
                _lm = ODataService.enumMNo.Waybill;
            else if (
                slip.Type == enumSlipType.SalesReturnDispatch ||
                slip.Type == enumSlipType.SalesReturnInvoice)
                _lm = ODataService.enumMNo.Return;

            // Signature points are required whenever the Sign toolbar item is enabled; an empty
            // string counts as missing.
            if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SALESORDERSIGN) && String.IsNullOrEmpty(slip.SignaturePoints))
            {
                if (slip.CurrAcc != null)
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _lm, slip.CurrAcc.OID, "SLIP.Saving => " + AppLocalization.WARN_SIGNATURE);
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_SIGNATURE });
                return false;
            }

            // A slip with no rows is never saved.
            if (slip.Items.Count == 0)
            {
                if (slip.CurrAcc != null)
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _lm, (int)slip.CurrAcc.OID, "SLIP.Saving => " + AppLocalization.MSG_ATLEASTONEROW);
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_ATLEASTONEROW });
                return false;
            }

            // A visible apply-discounts button means some discount templates are still unapplied,
            // so saving is refused until that changes.
            if (btnApplyGiven.IsVisible)
            {
                if (slip.CurrAcc != null)
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _lm, (int)slip.CurrAcc.OID, "SLIP.Saving => " + AppLocalization.MSG_THEREARECOMPAIGNS);
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_THEREARECOMPAIGNS });
                return false;
            }

            // The slip reports limit problems itself through HasLimitProblem. The shared product
            // filter is flagged as changed before the warning is shown.
            if (slip.HasLimitProblem())
            {
                npProductFilter _tprf = Application.Current.Properties["PRFL"] as npProductFilter;
                if (_tprf != null)
                    _tprf.IsChanged = true;

                if (slip.CurrAcc != null)
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _lm, (int)slip.CurrAcc.OID, "SLIP.Saving => " + AppLocalization.WARN_LIMITPROBLEM);

                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_LIMITPROBLEM });
                return false;
            }

            // The item count limit depends on type: the order parameter for sales orders, the
            // invoice parameter for sales invoices, return invoices and dispatches. A limit of 0
            // or less, which includes every other type, means no limit.
            int _itemmaxcnt = 0;
            if (slip.Type == enumSlipType.SalesOrder)
            {
                _itemmaxcnt = ParamHelper.GetIntParameterValue(ParamHelper.PRM_SALESORDERITEMCOUNT);
            }
            else if (slip.Type == enumSlipType.SalesInvoice
                || slip.Type == enumSlipType.SalesReturnInvoice
                || slip.Type == enumSlipType.SalesDispatch)
            {
                _itemmaxcnt = ParamHelper.GetIntParameterValue(ParamHelper.PRM_INVOICEITEMCOUNT);
            }
            if (_itemmaxcnt > 0 && (slip.Items.Count > _itemmaxcnt))
            {
                if (slip.CurrAcc != null)
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _lm, (int)slip.CurrAcc.OID, "SLIP.Saving => " + AppLocalization.WARN_ITEMCOUNT);
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = string.Format(AppLocalization.WARN_ITEMCOUNT, _itemmaxcnt, slip.Items.Count) });
                return false;
            }

            // A project code of null or -1 counts as empty. It fails only when PRM_PRJCODEMATURITY
            // is on.
            if (slip.ProjectCode == null || slip.ProjectCode == -1)
            {
                if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_PRJCODEMATURITY))
                {
                    if (slip.CurrAcc != null)
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _lm, (int)slip.CurrAcc.OID, "SLIP.Saving => " + AppLocalization.MSG_PROJECTCODEEMPTY);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_PROJECTCODEEMPTY });
                    return false;

                }
            }

            // A missing SpecCode1 fails when the parameter for the slip's group is on: orders,
            // returns, or sales invoices and dispatches. Other types never require it.
            if (slip.SpecCode1 == null)
            {
                bool _sp1e = false;
                if (slip.Type == enumSlipType.SalesOrder && ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE1MATURITYFORORDER))
                {
                    _sp1e = true;
                }
                if (slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice)
                {
                    if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE1MATURITYFORRETURN))
                    {
                        _sp1e = true;
                    }
                }
                if (slip.Type == enumSlipType.SalesInvoice || slip.Type == enumSlipType.SalesDispatch)
                {
                    if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE1MATURITYFORSALES))
                    {
                        _sp1e = true;
                    }
                }

                if (_sp1e)
                {
                    if (slip.CurrAcc != null)
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _lm, (int)slip.CurrAcc.OID, "SLIP.Saving => " + AppLocalization.MSG_SPECCODE1EMPTY);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_SPECCODE1EMPTY });
                    return false;
                }
            }

            // A missing SpecCode2 fails for any slip type when PRM_SPECODE2MATURITY is on.
            if (slip.SpecCode2 == null)
            {
                if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE2MATURITY))
                {
                    if (slip.CurrAcc != null)
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _lm, (int)slip.CurrAcc.OID, "SLIP.Saving => " + AppLocalization.MSG_SPECCODE2EMPTY);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_SPECCODE2EMPTY });
                    return false;

                }
            }

            // With PRM_MATURITYZERO on, every item is flagged by whether its DueDay is zero or
            // less, which also clears the flag on items that pass. Any flagged item stops the
            // save.
            if (slip.Type != enumSlipType.HotSaleLoadingRequest && slip.Type != enumSlipType.CycleCountSlip && ParamHelper.GetBoolParameterValue(ParamHelper.PRM_MATURITYZERO))
            {
                bool _ismt = false;
                foreach (var trx in slip.Items)
                {
                    trx.HasProblem = (trx.DueDay <= 0);
                    if (trx.HasProblem)
                        _ismt = true;
                }
                if (_ismt)
                {
                    npProductFilter _tprf = Application.Current.Properties["PRFL"] as npProductFilter;
                    if (_tprf != null)
                        _tprf.IsChanged = true;

                    if (slip.CurrAcc != null)
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _lm, (int)slip.CurrAcc.OID, "SLIP.Saving => " + AppLocalization.WARN_MATURITYZERO);

                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_MATURITYZERO });
                    return false;

                }
            }

            // Same pattern for a zero unit price under PRM_PRICEZERO. This loop again rewrites
            // HasProblem on every item.
            if (slip.Type != enumSlipType.HotSaleLoadingRequest && slip.Type != enumSlipType.CycleCountSlip && ParamHelper.GetBoolParameterValue(ParamHelper.PRM_PRICEZERO))
            {
                bool _ism = false;
                foreach (var trx in slip.Items)
                {
                    trx.HasProblem = (trx.UnitPrice == 0);
                    if (trx.HasProblem)
                        _ism = true;
                }
                if (_ism)
                {
                    npProductFilter _tprf = Application.Current.Properties["PRFL"] as npProductFilter;
                    if (_tprf != null)
                        _tprf.IsChanged = true;

                    if (slip.CurrAcc != null)
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _lm, (int)slip.CurrAcc.OID, "SLIP.Saving => " + AppLocalization.WARN_PRICEZERO);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_PRICEZERO });
                    return false;

                }
            }

            // Return slips need a reason on every item. Items are flagged first. With parameter
            // P0644 on, each product is also checked as returnable for this customer and serial
            // number, and that failure is reported before the missing-reason one.
            if (slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice)
            {
                bool _ism = false;
                foreach (var trx in slip.Items)
                {
                    trx.HasProblem = (trx.Reason == null);
                    if (trx.HasProblem)
                        _ism = true;
                }

                if (ParamHelper.GetBoolParameterValue("P0644"))
                {
                    foreach (var trx in slip.Items)
                    {
                        if (!AppVALVIVIO.odService.CheckProductForReturn(trx.Product, slip.CurrAcc.OID, trx.SerialNo))
                        {
                            OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = $"{trx.Name + (!String.IsNullOrEmpty(trx.SerialNo) ? "/" + trx.SerialNo : "")} \r\n {AppLocalization.WARN_RETURNPRODUCTSALES}" });
                            return false;
                        }
                    }
                }

                if (_ism)
                {
                    npProductFilter _tprf = Application.Current.Properties["PRFL"] as npProductFilter;
                    if (_tprf != null)
                        _tprf.IsChanged = true;

                    if (slip.CurrAcc != null)
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _lm, (int)slip.CurrAcc.OID, "SLIP.Saving => " + AppLocalization.MSG_REASONNEEDED);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_REASONNEEDED });
                    return false;
                }
            }
            return _ret;
        }

        /// <summary>
        /// Saves after validation has passed. It first applies the credit risk rule for sales
        /// dispatches, invoices and orders, then asks about open WMS order lines, and then either
        /// hands WMS slips to the sync popup or saves locally, offers printing and navigates away.
        /// Exceptions from the saving part are logged and shown rather than thrown.
        /// </summary>
        async void SaveSlip()
        {
            if (slip.Type == enumSlipType.SalesDispatch || slip.Type == enumSlipType.SalesInvoice || slip.Type == enumSlipType.SalesOrder)
            {
                // The risk flags are cleared before each check, so an earlier answer does not
                // carry over to this save.
                slip.HasRiskIssue = false;
                slip.IssueRiskMessage = null;
                npRiskInfo _risk = slip.IsRisk();
                if (_risk.RiskAction != enumRiskAction.None)
                {
                    // Action is taken only when RiskAmount is positive.
                    if (_risk.RiskAmount > 0)
                    {
                        if (_risk.RiskAction == enumRiskAction.WarnUser)
                        {
                            // On Continue the slip is kept and the risk message is stored on it as
                            // HasRiskIssue and IssueRiskMessage. On Cancel the refusal is logged
                            // and saving stops.
                            bool _answer = await DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.ASK_RISKEXCEEDED, string.Format("{0:#,##0.00#}", _risk.RiskTotal), string.Format("{0:#,##0.00#}", _risk.RiskAmount)), AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL);
                            if (!_answer)
                            {
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.OrderSlip, (int)slip.CurrAcc.OID, string.Format(AppLocalization.ASK_RISKEXCEEDED, string.Format("{0:#,##0.00#}", _risk.RiskTotal), string.Format("{0:#,##0.00#}", _risk.RiskAmount)));
                                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_SLIPCANCELED });

                                return;

                            }
                            slip.HasRiskIssue = true;
                            slip.IssueRiskMessage = string.Format(AppLocalization.ASK_RISKEXCEEDED, string.Format("{0:#,##0.00#}", _risk.RiskTotal), string.Format("{0:#,##0.00#}", _risk.RiskAmount));
                        }
                        else if (_risk.RiskAction == enumRiskAction.Block)
                        {
                            // Block logs the event, shows the warning and stops, without giving
                            // the user a choice.
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.OrderSlip, (int)slip.CurrAcc.OID, string.Format(AppLocalization.WARN_RISKEXCEEDED, string.Format("{0:#,##0.00#}", _risk.RiskTotal), string.Format("{0:#,##0.00#}", _risk.RiskAmount)));
                            await DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.WARN_RISKEXCEEDED, string.Format("{0:#,##0.00#}", _risk.RiskTotal), string.Format("{0:#,##0.00#}", _risk.RiskAmount)), AppLocalization.LBL_CLOSE);
                            return;
                        }
                    }
                }
            }

            // Compares the stored WMS order lines with the slip. For each order line, the
            // quantities of the rows linked to it are converted back into order units by
            // Denominator/Numerator and subtracted. With an order quantity of 3, Numerator 12,
            // Denominator 1 and one row of 24, 3 - 2 leaves 1, so the user is asked whether to
            // continue.
            if (Application.Current.Properties["WMSOITMS"] != null)
            {
                List<raProductTransaction> lsn = Application.Current.Properties["WMSOITMS"] as List<raProductTransaction>;
                bool brl = false;
                string lsloc = "";
                // Control for WMS Orders
                foreach (var itm in lsn)
                {
                    var orqty = itm.Quantity;
                    foreach (var slt in slip.Items)
                    {
                        if (slt.DispatchItem == itm.Oid)
                            orqty = orqty - slt.Quantity * slt.Unit.Denominator / slt.Unit.Numerator;
                    }
                    if (orqty <= 0)
                    { // tamam
                    }
                    else
                    {
                        brl = true;
                        var _prd = AppVALVIVIO.odService.AddProductTransaction(itm.Product);
                        lsloc = _prd.Code + "," + _prd.Name + " Kalan=" + orqty.ToString();
                        // Only the first order line with a remaining quantity is named in the
                        // question.
                        break;
                    }


                }
                if (brl)
                {
                    if (!await DisplayAlert(AppLocalization.LBL_WARN, "Sipariş için eksik kalan kalemler var! Devam edecek misiniz?\r\n" + lsloc, AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL))
                    {
                        return;
                    }
                }
            }

            // The overlay covers the page while saving so that it cannot be used meanwhile.
            stackind.IsVisible = true;
            indicator.IsRunning = true;

            // HotSaleLoadingRequest slips are always saved locally, never through the WMS path.
            if (slip.Type == enumSlipType.HotSaleLoadingRequest)
            {
                // do not save via Wh manager
                slip.IsWMS = false;
            }

            try
            {
                // WMS slips are sent by the ppWMSSyncSend popup. The indicator is hidden first
                // because this method does nothing more after pushing the popup.
                if (slip.IsWMS)
                {
                    stackind.IsVisible = false;
                    indicator.IsRunning = false;
                    await Navigation.PushPopupAsync(new ppWMSSyncSend(slip), false);
                }
                else
                {
                    // SetSlipItemsParsing decides whether the items are split. If they are, the
                    // number of saved slips is reported before the general completion message.
                    if (ConditionHelper.SetSlipItemsParsing(slip))
                    {
                        var _ret = SaveSlipWithSlipParsing();
                        OnNotify(new NSNotify { Type = enumNotifyType.Information, Data = string.Format(AppLocalization.MSG_ORDERSPARSED, _ret) });
                    }
                    else
                        AppVALVIVIO.odService.SaveSlip(slip);
                    OnNotify(new NSNotify { Type = enumNotifyType.Information, Data = AppLocalization.MSG_SAVINGCOMPLETE });

                    // Printing is offered only for sales invoices and dispatches, and not when
                    // P0440 is "02". A print failure is shown but does not undo the save.
                    if (
                        slip.Type != enumSlipType.HotSaleLoadingRequest && ParamHelper.GetStringParameterValue("P0440") != "02"
                        )
                        if (
                            slip.Type == enumSlipType.SalesInvoice ||
                            slip.Type == enumSlipType.SalesDispatch
                            )
                            if (await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.ASK_PRINT, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                            {
                                try
                                {
                                    PrintHelper _ph = new PrintHelper();
                                    _ph.PrintSlip(slip, null);
                                }
                                catch (Exception ex)
                                {
                                    OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
                                }
                            }
                    stackind.IsVisible = false;
                    indicator.IsRunning = false;
                    // After saving, HotSaleLoadingRequest slips return to pgMine. For other slips
                    // the OFV property chooses between the documents page and the current-account
                    // page, whose items are refreshed after navigating to it.
                    if (slip.Type == enumSlipType.HotSaleLoadingRequest)
                        (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgMine());
                    else
                    {
                        if (Convert.ToBoolean(Application.Current.Properties["OFV"]))
                            (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgDocuments(false));
                        else
                        {
                            var _cp = new pgCurrAcc();
                            (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(_cp);
                            _cp.RefreshItems();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The indicator is hidden through the main thread before the error is logged and
                // reported.
                Device.BeginInvokeOnMainThread(() =>
                {
                    stackind.IsVisible = false;
                    indicator.IsRunning = false;

                });

                ODataService.enumMNo _lm = ODataService.enumMNo.OrderSlip;
                if (slip.Type == enumSlipType.SalesInvoice)
                    _lm = ODataService.enumMNo.Invoice;
                else if (slip.Type == enumSlipType.SalesDispatch)
                    _lm = ODataService.enumMNo.Waybill;
                else if (
                    slip.Type == enumSlipType.SalesReturnDispatch ||
                    slip.Type == enumSlipType.SalesReturnInvoice)
                    _lm = ODataService.enumMNo.Return;

                if (slip.CurrAcc != null)
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, _lm, (int)slip.CurrAcc.OID, "SLIP.Saving => " + AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message);
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.MSG_ERRWHLSAVE + " - " + ex.Message });
            }
        }

        /// <summary>
        /// Recalculates the slip and writes every figure to the labels. Volume and weight sum each
        /// unit's value times the row quantity and skip units without a value, so a row of 3 with a
        /// gross weight of 2.5 adds 7.5.
        /// </summary>
        void RefreshTotals()
        {
            slip.CalculateSlipTotals(false);
            double _grossvolume = 0, _netvolume = 0, _grossweight = 0, _netweight = 0;
            double _totqty = 0;
            foreach (var trx in slip.Items)
            {
                _totqty = _totqty + trx.Quantity;
                // With VAT-included prices, the net unit price is recovered from VATPrice: a
                // VATPrice of 118 at VAT 18 gives 118 / 1.18 = 100. The totals are calculated
                // again afterwards so they use these prices.
                if (slip.IsVATIncluded)
                {
                    trx.UnitPrice = Convert.ToDouble(trx.VATPrice) / (((double)trx.VAT + 100) / 100);
                }
                if (trx.Unit.GrossVolume.HasValue)
                    _grossvolume=_grossvolume+(double)trx.Unit.GrossVolume.Value*trx.Quantity;
                if (trx.Unit.NetVolume.HasValue)
                    _netvolume =_netvolume+ (double)trx.Unit.NetVolume.Value* trx.Quantity;
                if (trx.Unit.GrossWeight.HasValue)
                    _grossweight= _grossweight+(double)trx.Unit.GrossWeight.Value* trx.Quantity;
                if (trx.Unit.NetWeight.HasValue)
                    _netweight = _netweight + (double)trx.Unit.NetWeight.Value* trx.Quantity;

            }
            if (slip.IsVATIncluded)
                slip.CalculateSlipTotals(false);
            // Label updates are posted to the main thread because RefreshScreen, which calls this
            // method, can run off it.
            Device.BeginInvokeOnMainThread(() =>
            {
                lblgrossvolume.Text = string.Format("{0:#,##0.00#}", _grossvolume);
                lblnetvolume.Text = string.Format("{0:#,##0.00#}", _netvolume);
                lblgrosswight.Text = string.Format("{0:#,##0.00#}", _grossweight);
                lblnetweight.Text = string.Format("{0:#,##0.00#}", _netweight);

                lblGross.Text = slip.FormattedGrossTotal;
                lblSubDis.Text = slip.FormattedSubTotal;
                lblNet.Text = slip.FormattedNetTotal;
                lblVAT.Text = slip.FormattedVATTotal;
                lblDiscounts.Text = slip.FormattedDiscountTotal;
                lblGrand.Text = slip.FormattedGrandTotal;

                lblitemcnt.Text = slip.Items.Count.ToString();
                lbltotqty.Text = string.Format("{0:#,##0.####}", _totqty);

                // The discount rate is the discount total as a share of the gross total: 25 off a
                // gross of 200 shows 12.5%. It shows 0% when there is no discount or the net total
                // is not positive.
                if (slip.DiscountTotal > 0 && slip.NetTotal > 0)
                {
                    var per = (slip.DiscountTotal * 100) / slip.GrossTotal;
                    lbldiscountrate.Text = string.Format("{0:#,##0.##}", per) + "%";

                }
                else
                    lbldiscountrate.Text = "0%";
                // Under P0440 "02" the net and VAT rows show _totalhas and _totalham, each
                // followed by the currency stored under LCRNC.
                if (ParamHelper.GetStringParameterValue("P0440") == "02")
                {
                    lblNet.Text = string.Format("{0:#,##0.00}{1}", slip._totalhas, Application.Current.Properties["LCRNC"]);
                    lblVAT.Text = string.Format("{0:#,##0.00}{1}", slip._totalham, Application.Current.Properties["LCRNC"]);
                }
            });
        }
        /// <summary>
        /// Pulls pending items into the slip and recalculates prices, discounts, maturities and
        /// totals. It then updates the button and overlay and lists free products. Errors are
        /// logged and reported, not thrown, so OnAppearing always carries on after it.
        /// </summary>
        async Task RefreshScreen()
        {
            // ConfigureAwait(false) lets the rest of the method continue off the UI thread, which
            // is why every UI change below is posted with Device.BeginInvokeOnMainThread.
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);

            try
            {

                string msgs = "";
                // Requires the items page to be stored under ITMPG. The result of
                // AddItemsToSlipSilent picks between the two recalculation branches.
                var _spg = Application.Current.Properties["ITMPG"] as pgWMSSlipItems;
                if (_spg.AddItemsToSlipSilent())
                {
                    // Items whose price was edited by hand keep that price; all other items get
                    // price and VAT reapplied before the discounts are recalculated.
                    foreach (var trx in slip.Items)
                    {
                        if (!trx.IsPriceModified)
                            slip.ApplyPriceAndVat(trx);
                    }
                    slip.CalculateDiscounts(false);

                    foreach (var trx in slip.Items)
                    {
                        // Items without a maturity group get the shortest maturity day that is
                        // positive and at least the slip's DueDay, or the longest one when none
                        // qualifies. With days 30, 60 and 90 and a DueDay of 45, the item gets 60;
                        // with a DueDay of 120, it gets 90.
                        if (trx != null && trx.MaturityGroup == null && trx.MaturityList.Count > 0)
                        {
                            trx.MaturityList = trx.MaturityList.OrderBy(o => o.MaturityDay).ToList();
                            int _mynd = 0;
                            int _myl = -1;
                            for (int i = 0; i < trx.MaturityList.Count; i++)
                            {
                                if (
                                    trx.MaturityList[i].MaturityDay > _mynd &&
                                    trx.MaturityList[i].MaturityDay >= slip.DueDay
                                    )
                                {
                                    _myl = i;
                                    _mynd = trx.MaturityList[i].MaturityDay;
                                    break;
                                }
                            }
                            if (_myl != -1)
                            {
                                trx.MaturityGroup = trx.MaturityList[_myl];
                                trx.DueDay = trx.MaturityGroup.MaturityDay;
                            }
                            else
                            {
                                trx.MaturityGroup = trx.MaturityList[trx.MaturityList.Count - 1];
                                trx.DueDay = trx.MaturityGroup.MaturityDay;
                            }
                        }
                    }
                }
                else
                {
                    // Otherwise the discounts are recalculated and only free items without a
                    // maturity group get one, chosen by the same rule.
                    slip.CalculateDiscounts(false);
                    foreach (var trx in slip.Items)
                    {
                        if (trx != null && trx.IsFree && trx.MaturityGroup == null && trx.MaturityList.Count > 0)
                        {
                            trx.MaturityList = trx.MaturityList.OrderBy(o => o.MaturityDay).ToList();
                            int _mynd = 0;
                            int _myl = -1;
                            for (int i = 0; i < trx.MaturityList.Count; i++)
                            {
                                if (
                                    trx.MaturityList[i].MaturityDay > _mynd &&
                                    trx.MaturityList[i].MaturityDay >= slip.DueDay
                                    )
                                {
                                    _myl = i;
                                    _mynd = trx.MaturityList[i].MaturityDay;
                                    break;
                                }
                            }
                            if (_myl != -1)
                            {
                                trx.MaturityGroup = trx.MaturityList[_myl];
                                trx.DueDay = trx.MaturityGroup.MaturityDay;
                            }
                            else
                            {
                                trx.MaturityGroup = trx.MaturityList[trx.MaturityList.Count - 1];
                                trx.DueDay = trx.MaturityGroup.MaturityDay;
                            }
                        }
                    }
                }

                // Totals are refreshed only after prices, discounts and maturities are settled, so
                // the labels reflect the final values.
                RefreshTotals();

                // _iscalculating is cleared here as well as in OnAppearing. The apply-discounts
                // button is shown only if some discount template is not applied.
                Device.BeginInvokeOnMainThread(() =>
                {
                    _iscalculating = false;
                    btnApplyGiven.IsVisible = slip.DiscountTemplates.FindAll(o => o.IsApplied == false).Count > 0;
                    stackind.IsVisible = false;
                    indicator.IsRunning = false;
                });
                // now control for free products

                msgs = "";
                // Free rows produced by a discount (FDiscount set) are listed with code, name,
                // quantity and unit. If any exist, the product filter is marked changed and the
                // list is shown.
                foreach (var trx in slip.Items)
                {
                    if (trx.IsFree)
                    {
                        if (trx.FDiscount != null)
                        {
                            msgs = msgs + "* " + trx.Code + "," + trx.Name + " (" + trx.Quantity.ToString() + trx.Unit.Name + ")" + "\r\n";
                        }
                    }
                }
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (!String.IsNullOrEmpty(msgs))
                    {
                        (Application.Current.Properties["PRFL"] as npProductFilter).IsChanged = true;
                        DisplayAlert(AppLocalization.LBL_FREE, msgs, AppLocalization.LBL_CLOSE);
                    }
                });
            }
            catch (Exception ex)
            {
                // Same module choice as in CheckforSaveSlip, used to log refresh errors.
                ODataService.enumMNo _lm = ODataService.enumMNo.OrderSlip;
                if (slip.Type == enumSlipType.SalesInvoice)
                    _lm = ODataService.enumMNo.Invoice;
                else if (slip.Type == enumSlipType.SalesDispatch)
                    _lm = ODataService.enumMNo.Waybill;
                else if (
                    slip.Type == enumSlipType.SalesReturnDispatch ||
                    slip.Type == enumSlipType.SalesReturnInvoice)
                    _lm = ODataService.enumMNo.Return;

                if (slip.CurrAcc != null)
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, _lm, (int)slip.CurrAcc.OID, "SLIP.OnAppearing => " + AppLocalization.LBL_ERRWHLPOP + "-" + ex.Message);
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
            }
        }

        /// <summary>
        /// Opens discount selection only when no refresh is running and unapplied templates remain.
        /// </summary>
        private void BtnApplyGiven_Clicked(object sender, EventArgs e)
        {
            if (_iscalculating)
                return;

            if (slip.DiscountTemplates.Where(o => o.IsApplied == false).ToList().Count > 0)
            {
                this.Navigation.PushAsync(new pgDiscountSelection());
            }
        }

        /// <summary>
        /// On every appearance, signature results are reloaded if needed and the page is
        /// recalculated behind the busy overlay.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Runs only after the signature page. When SIGNOK is set, both signature values are
            // copied onto the slip, each becoming null when its property is null, and the slip is
            // stored back under SLIP.
            if (_iswaitingforsignature)
            {
                _iswaitingforsignature = false;

                slip = Application.Current.Properties["SLIP"] as NSProductSlip;
                if (Application.Current.Properties["SIGNOK"] != null)
                {
                    if (Application.Current.Properties["SIGN64DATA"] == null)
                        slip.Signature64 = null;
                    else
                        slip.Signature64 = Convert.ToString(Application.Current.Properties["SIGN64DATA"]);

                    if (Application.Current.Properties["SIGNDATA"] == null)
                        slip.SignaturePoints = null;
                    else
                        slip.SignaturePoints = Convert.ToString(Application.Current.Properties["SIGNDATA"]);

                    Application.Current.Properties["SLIP"] = slip;
                }
            }

            _iscalculating = true;

            // The button is hidden and its handler attached on each appearance. OnDisappearing
            // removes the handler, so the page keeps one subscription while it is shown.
            btnApplyGiven.IsVisible = false;
            btnApplyGiven.Clicked += BtnApplyGiven_Clicked;
            
            stackind.IsVisible = true;
            indicator.IsRunning = true;

            // The overlay stays up and the toolbar stays idle until the refresh finishes.
            await RefreshScreen();

            _iscalculating = false;

            stackind.IsVisible = false;
            indicator.IsRunning = false;
        }

        protected override void OnDisappearing()
        {
            // Detaching here matches the attach in OnAppearing, so the next appearance does not
            // add a second handler.
            btnApplyGiven.Clicked -= BtnApplyGiven_Clicked;
            base.OnDisappearing();
        }
    }
}
