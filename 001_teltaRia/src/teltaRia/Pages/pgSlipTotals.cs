/*
 * Shows the totals of the product slip stored under the SLIP application property, checks the slip
 * against many parameter-driven rules, and saves it, either whole or split into several slips,
 * with optional printing. OnAppearing resets the keypad, reads back any signature and runs
 * RefreshScreen. RefreshScreen reprices lines, recalculates discounts and due groups, then calls
 * RefreshTotals to fill the labels. The Save toolbar item runs CheckforSaveSlip, then SaveSlip,
 * which applies awaited checks before saving. The _iscalculating flag blocks saving and signing
 * during a recalculation, and RefreshTotals stores the volume and weight sums that SaveSlip later
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using mobileNSCoreLib.Core.Extentions;
using teltaRia.Resx;
using mobileNSCoreLib.Objects;
using Xamarin.Forms;
using teltaRia.Pages.Popups;
using mobileNSCoreLib.UI;
using mobileNSCoreLib.Db;
using System.Threading.Tasks;
using mobileNSCoreLib.Paging;
using Rg.Plugins.Popup.Extensions;

namespace teltaRia.Pages
{
    /// <summary>
    /// Page built entirely in code in ConstructUI. Every other member reads or writes the slip
    /// field, so the page works on one slip object at a time.
    /// </summary>
    public class pgSlipTotals : NSPage
    {
        /// <summary>
        /// Keypad created anew in every OnAppearing and also stored under ITKeypad, where
        /// BtUsedPoint_Clicked picks it up again. OnDisappearing clears both the field and that
        /// entry.
        /// </summary>
        ppKeypad keypad;
        /// <summary>
        /// Slip being edited, read from the SLIP property in ConstructUI and again in OnAppearing
        /// after a signature. It is also set as BindingContext in ConstructUI, which is what the
        /// used-point entry binds to.
        /// </summary>
        NSProductSlip slip;
        Label lblGross;
        Label lblNet;
        Label lblVAT;
        Label lblGrand;
        Label lblDiscounts;
        Label lblgrossvolume;
        Label lblgrosswight;
        Label lblnetvolume;
        Label lblnetweight;
        Label lblitemcnt;
        Label lbltotqty;
        Label lbldiscountrate;
        Label lblSubDis;
        Label lblstocked;
        Label lblnostock;
        Label lblpoints;
        Entry edtUsedPoint;
        Button btUsedPoint;
        Button btnApplyGiven;
        StackLayout stackind;
        ActivityIndicator indicator;
        StackLayout pnlSubDiscount;
        /// <summary>
        /// True from the start of OnAppearing until recalculation finishes. While it is set, the
        /// Sign and Save toolbar actions and BtnApplyGiven_Clicked do nothing.
        /// </summary>
        bool _iscalculating;
        /// <summary>
        /// Set just before ppSignature is pushed. The next OnAppearing sees it, clears it and
        /// copies the signature data back into the slip.
        /// </summary>
        bool _iswaitingforsignature;

        /// <summary>
        /// Volume and weight sums rebuilt from zero on every RefreshTotals. SaveSlip compares
        /// either the gross or the net pair with limit parameters, so those limits use whatever the
        /// last refresh produced.
        /// </summary>
        double _grossvolume;
        double _grossweight;
        double _netvolume;
        double _netweight;
        /// <summary>
        /// Sum of line grand totals whose TotalBalance is above zero. _nostockamount takes every
        /// other line, including lines with no balance at all.
        /// </summary>
        double _stockedamount;
        double _nostockamount;
        /// <summary>
        /// Point rows, hidden at construction. RefreshTotals shows them only when BTTPOINTURL has a
        /// value and the slip's first spec code has code K or P.
        /// </summary>
        StackLayout pnlPoint;

        /// <summary>
        /// Builds every control once and adds the toolbar items. Value labels stay empty here and
        /// are filled later by RefreshTotals, which OnAppearing triggers.
        /// </summary>
        public override void ConstructUI()
        {
            // A slip must already be stored under SLIP, because the spec-code test further down
            // reads slip directly.
            slip = Application.Current.Properties["SLIP"] as NSProductSlip;
            // Making the slip the binding context lets edtUsedPoint bind its text to the slip's
            // EarnedPoints without holding a separate reference.
            BindingContext = slip;
            Title = AppLocalization.LBL_SLIPTOTAL;
            Icon = null;

            // Style shared by the value labels: right-aligned grey text pushed to the end of its
            // row. The white variant below differs only in text colour and is used on the coloured
            // stock cards.
            var totalLabelStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter { Property = Label.HorizontalOptionsProperty, Value = LayoutOptions.EndAndExpand },
                    new Setter { Property = Label.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Label.TextColorProperty, Value = Colors.DarkGray },
                    new Setter { Property = Label.HorizontalTextAlignmentProperty, Value=TextAlignment.End},
                }
            };

            var totalLabelStyleWhite = new Style(typeof(Label))
            {
                Setters = {
                    new Setter { Property = Label.HorizontalOptionsProperty, Value = LayoutOptions.EndAndExpand },
                    new Setter { Property = Label.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Label.TextColorProperty, Value = Color.White },
                    new Setter { Property = Label.HorizontalTextAlignmentProperty, Value=TextAlignment.End},
                }
            };

            // Captions for the net and VAT rows default to the localized texts and are replaced
            // only in the P0440 mode below.
            string grosstotallocal = AppLocalization.LBL_NETTOTAL;
            string vattotallocal = AppLocalization.LBL_VATTOTAL;

            // When P0440 equals "02", the net and VAT rows get fixed alternate captions.
            // RefreshTotals then fills those two labels with the slip's _totalhas and _totalham
            // values instead of its net and VAT totals.
            if (ParamHelper.GetStringParameterValue("P0440") == "02")
            {
                grosstotallocal = "Has Toplam";
                vattotallocal = "Ham Toplam";
            }

            lblGross = new Label() { Style = totalLabelStyle };

            lblSubDis = new Label() { Style = totalLabelStyle };

            lblNet = new Label() { Style = totalLabelStyle };

            lblVAT = new Label() { Style = totalLabelStyle };

            lblDiscounts = new Label() { Style = totalLabelStyle };

            // Grand total and discount rate use a bold, larger font; all other value labels use
            // the plain style.
            lblGrand = new Label()
            {
                Style = totalLabelStyle,
                FontAttributes = FontAttributes.Bold,
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.FourthLarge)
            };

            lblgrossvolume = new Label() { Style = totalLabelStyle };
            lblgrosswight = new Label() { Style = totalLabelStyle };
            lblnetvolume = new Label() { Style = totalLabelStyle };
            lblnetweight = new Label() { Style = totalLabelStyle };
            // Apply-discounts button starts hidden. RefreshScreen shows it when any discount
            // template is still unapplied, and CheckforSaveSlip refuses to save while it is
            // visible. Its Clicked handler is attached in OnAppearing, not here.
            btnApplyGiven = new Button()
            {
                IsVisible = false,
                Margin = new Thickness(20, 5, 20, 5),
                BackgroundColor = Color.FromRgb(253, 216, 53),
                TextColor = Colors.DarkGray,
                Text = AppLocalization.BTN_APPLYDISCOUNTS.ToUpper()
            };

            lblitemcnt = new Label() { Style = totalLabelStyle };
            lbltotqty = new Label() { Style = totalLabelStyle };

            lbldiscountrate = new Label()
            {
                Style = totalLabelStyle,
                FontAttributes = FontAttributes.Bold,
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.FourthLarge)
            };

            lblstocked = new Label() { Style = totalLabelStyleWhite };
            lblnostock = new Label() { Style = totalLabelStyleWhite };

            // Sub-discount row, created hidden. RefreshTotals keeps lblSubDis filled with the
            // slip's formatted subtotal.
            pnlSubDiscount = new StackLayout
            {
                IsVisible = false,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new Label
                    {
                        Text = AppLocalization.LBL_SUBDISCOUNTS,
                        HorizontalOptions = LayoutOptions.Start,
                        TextColor = Colors.MediumGrey,
                    },
                    lblSubDis,
                }
            };

            lblpoints = new Label()
            {
                Style = totalLabelStyle,
            };

            // The first spec code is looked up only when one is selected, that is, when the index
            // is not -1. The used-point button is enabled only for code K. RefreshTotals repeats
            // this test on every refresh, so this value holds only until the first refresh.
            npIDName filter = null;
            if (slip.SpecCode1SelectedIndex != -1)
                filter = AppVALVIVIO.odService.GetSpecCode(slip.SpecCode1.Value);

            // Entry is disabled and only displays EarnedPoints through the binding. Points are
            // entered through the keypad that the button placed over it opens.
            edtUsedPoint = new Entry()
            {
                TextColor = Colors.DarkGray,
                Keyboard = Keyboard.Numeric,
                WidthRequest = 120,
                IsEnabled = false,
            };

            // Binding path is resolved against the page's BindingContext, which is the slip set
            // above.
            edtUsedPoint.SetBinding(Entry.TextProperty, "EarnedPoints");

            // Command passes the button itself to BtUsedPoint_Clicked. The lambda reads the field
            // when it runs, and by then the field has been assigned.
            btUsedPoint = new Button()
            {
                WidthRequest = 75,
                Style = Styles.EntryKeypadButtonStyle,
                Command = new Command(() => { BtUsedPoint_Clicked(btUsedPoint); }),
            };

            // Initial enabled state follows the spec-code lookup above: disabled when no spec code
            // is selected or its code is anything other than K.
            btUsedPoint.IsEnabled = (filter != null && filter.Code == "K");

            // Both children are added without row or column, so they share the grid's first cell
            // and the button lies over the entry.
            var stacked = new Grid()
            {
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0),
                WidthRequest = 70,
            };

            stacked.Children.Add(edtUsedPoint);
            stacked.Children.Add(btUsedPoint);

            // First row shows lblpoints, which RefreshTotals fills from slip.HasPoints. Second row
            // holds the entry-and-button overlay for EarnedPoints.
            pnlPoint = new StackLayout
            {
                IsVisible = false,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            new Label
                            {
                                Text = "Kalan Puan",
                                HorizontalOptions = LayoutOptions.Start,
                                TextColor = Colors.MediumGrey,
                            },
                            lblpoints,
                        }
                    },
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            new Label
                            {
                                Text = "Kullanılan Puan",
                                HorizontalOptions = LayoutOptions.Start,
                                TextColor = Colors.MediumGrey,
                            },
                            stacked,
                        }
                    },
                }
            };

            // Scrolling body holds, from top to bottom: the apply button, a white card with money
            // totals, a pair of coloured cards with counts, volumes and weights, and a pair with
            // stocked and unstocked amounts.
            var frmGrid = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.HavyLightGrey,
                Content = new StackLayout
                {
                    Margin = new Thickness(10, 10, 10, 10),
                    Children =
                    {
                        btnApplyGiven,
                        //GRID LABELS
                        new Frame
                        {
                            BorderColor = Colors.OutLineColor,
                            HasShadow = Styles.HasCardGroupShadow,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Content = new StackLayout
                            {
                                Padding =new Thickness(8, 8, 15, 8),
                                Orientation = StackOrientation.Vertical,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                BackgroundColor = Color.White,
                                Spacing = 20,
                                Children =
                                {
                                    pnlPoint,
                                    new StackLayout
                                    {
                                        Orientation = StackOrientation.Horizontal,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Children =
                                        {
                                            new Label
                                            {
                                                Text = AppLocalization.LBL_GROSSTOTAL,
                                                HorizontalOptions = LayoutOptions.Start,
                                                TextColor = Colors.MediumGrey,
                                            },
                                            lblGross,
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation = StackOrientation.Horizontal,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Children =
                                        {
                                            new Label
                                            {
                                                Text = AppLocalization.LBL_DISCOUNTTOTAL,
                                                HorizontalOptions = LayoutOptions.Start,
                                                TextColor = Colors.MediumGrey,
                                            },
                                            lblDiscounts,
                                        }
                                    },
                                    pnlSubDiscount,
                                    new StackLayout
                                    {
                                        Orientation = StackOrientation.Horizontal,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Children =
                                        {
                                            new Label
                                            {
                                                Text = grosstotallocal,
                                                HorizontalOptions = LayoutOptions.Start,
                                                TextColor = Colors.MediumGrey,
                                            },
                                            lblNet,
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation = StackOrientation.Horizontal,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Children =
                                        {
                                            new Label
                                            {
                                                Text = vattotallocal,
                                                HorizontalOptions = LayoutOptions.Start,
                                                TextColor = Colors.MediumGrey,
                                            },
                                            lblVAT,
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation = StackOrientation.Horizontal,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Children =
                                        {
                                            new Label
                                            {
                                                Text = AppLocalization.LBL_GRANDTOTAL,
                                                FontAttributes = FontAttributes.Bold,
                                                HorizontalOptions = LayoutOptions.Start,
                                                TextColor = Colors.MediumGrey,
                                            },
                                            lblGrand,
                                        }
                                    },
                                    new StackLayout
                                    {
                                        IsVisible = ParamHelper.GetBoolParameterValue("P0906"),
                                        Orientation = StackOrientation.Horizontal,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Children =
                                        {
                                            new Label
                                            {
                                                // The discount-rate row's visibility is read from
                                                // P0906 once, at construction. lbldiscountrate is
                                                // still filled on every refresh.
                                                Text = AppLocalization.LBL_DISRATE,
                                                FontAttributes = FontAttributes.Bold,
                                                HorizontalOptions = LayoutOptions.Start,
                                                TextColor = Colors.MediumGrey,
                                            },
                                            lbldiscountrate,
                                        }
                                    },
                                },
                            },
                        },
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Children =
                            {
                                new Frame
                                {
                                    // Left card holds item count and gross and net volume. The
                                    // card beside it holds total quantity and gross and net
                                    // weight.
                                    BorderColor = Colors.OutLineColor,
                                    HasShadow = Styles.HasCardGroupShadow,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    BackgroundColor = Color.FromHex("#81C784"),
                                    Content = new StackLayout
                                    {
                                        Padding =new Thickness(8, 8, 8, 8),
                                        Orientation = StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        BackgroundColor =  Color.FromHex("#81C784"),
                                        Spacing = 20,
                                        Children =
                                        {
                                            new StackLayout
                                            {
                                                Orientation = StackOrientation.Horizontal,
                                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                                Children =
                                                {
                                                    new Label
                                                    {
                                                        Text = AppLocalization.LBL_ITEMCNT,
                                                        HorizontalOptions = LayoutOptions.Start,
                                                        TextColor = Color.Black,
                                                    },
                                                    lblitemcnt,
                                                }
                                            },
                                            new StackLayout
                                            {
                                                Orientation = StackOrientation.Horizontal,
                                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                                Children =
                                                {
                                                    new Label
                                                    {
                                                        Text = AppLocalization.LBL_GROSSVOLUME,
                                                        HorizontalOptions = LayoutOptions.Start,
                                                        TextColor =Color.Black,
                                                    },
                                                    lblgrossvolume,
                                                }
                                            },
                                            new StackLayout
                                            {
                                                Orientation = StackOrientation.Horizontal,
                                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                                Children =
                                                {
                                                    new Label
                                                    {
                                                        Text = AppLocalization.LBL_NETVOLUME,
                                                        HorizontalOptions = LayoutOptions.Start,
                                                        TextColor = Color.Black,
                                                    },
                                                    lblnetvolume,
                                                }
                                            },
                                        },
                                    },
                                },
                                new Frame
                                {
                                    BorderColor = Colors.OutLineColor,
                                    HasShadow = Styles.HasCardGroupShadow,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    BackgroundColor = Color.FromHex("#81D4FA"),
                                    Content = new StackLayout
                                    {
                                        Padding =new Thickness(8, 8, 8, 8),
                                        Orientation = StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        BackgroundColor =  Color.FromHex("#81D4FA"),
                                        Spacing = 20,
                                        Children =
                                        {
                                            new StackLayout
                                            {
                                                Orientation = StackOrientation.Horizontal,
                                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                                Children =
                                                {
                                                    new Label
                                                    {
                                                        Text = AppLocalization.LBL_TOTALQTY,
                                                        HorizontalOptions = LayoutOptions.Start,
                                                        TextColor = Color.Black,
                                                    },
                                                    lbltotqty,
                                                }
                                            },
                                            new StackLayout
                                            {
                                                Orientation = StackOrientation.Horizontal,
                                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                                Children =
                                                {
                                                    new Label
                                                    {
                                                        Text = AppLocalization.LBL_GROSSWIGHT,
                                                        HorizontalOptions = LayoutOptions.Start,
                                                        TextColor = Color.Black,
                                                    },
                                                    lblgrosswight,
                                                }
                                            },
                                            new StackLayout
                                            {
                                                Orientation = StackOrientation.Horizontal,
                                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                                Children =
                                                {
                                                    new Label
                                                    {
                                                        Text = AppLocalization.LBL_NETWEIGHT,
                                                        HorizontalOptions = LayoutOptions.Start,
                                                        TextColor = Color.Black,
                                                    },
                                                    lblnetweight,
                                                }
                                            },
                                        }
                                    }
                                }
                            }
                        },
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Children =
                            {
                                new Frame
                                {
                                    // Stocked and unstocked amounts from RefreshTotals, shown in
                                    // white text on two coloured cards side by side.
                                    BorderColor = Colors.OutLineColor,
                                    BackgroundColor = Color.FromHex("#43A047"),
                                    HasShadow = Styles.HasCardGroupShadow,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    Content = new StackLayout
                                    {
                                        Padding =new Thickness(8, 8, 8, 8),
                                        Orientation = StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Spacing = 20,
                                        BackgroundColor = Color.FromHex("#43A047"),
                                        Children =
                                        {
                                            new StackLayout
                                            {
                                                Orientation = StackOrientation.Horizontal,
                                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                                Children =
                                                {
                                                    new Label
                                                    {
                                                        Text = AppLocalization.LBL_STOCKEDCOST,
                                                        HorizontalOptions = LayoutOptions.Start,
                                                        TextColor = Color.White,
                                                    },
                                                    lblstocked,
                                                }
                                            },
                                        },
                                    },
                                },
                                new Frame
                                {
                                    BorderColor = Colors.OutLineColor,
                                    BackgroundColor = Color.FromHex("#EC407A"),
                                    HasShadow = Styles.HasCardGroupShadow,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    Content = new StackLayout
                                    {
                                        Padding =new Thickness(8, 8, 8, 8),
                                        Orientation = StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Spacing = 20,
                                        BackgroundColor = Color.FromHex("#EC407A"),
                                        Children =
                                        {
                                            new StackLayout
                                            {
                                                Orientation = StackOrientation.Horizontal,
                                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                                Children =
                                                {
                                                    new Label
                                                    {
                                                        Text = AppLocalization.LBL_NOSTOCKCOST,
                                                        HorizontalOptions = LayoutOptions.Start,
                                                        TextColor = Color.White,
                                                    },
                                                    lblnostock,
                                                }
                                            },
                                        },
                                    },
                                },
                            },
                        },
                    },
                },
            };

            // Spinner for the busy overlay. It runs only while stackind is visible, and the two
            // are switched together.
            indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Transparent
            };

            // Overlay with a faint dark tint, hidden by default. It is shown while OnAppearing
            // recalculates and while SaveSlip saves.
            stackind = new StackLayout
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 30),
                Children =
                {
                   indicator,
                }
            };

            // Proportional bounds of (1,1,1,1) with all flags make each child fill the whole
            // AbsoluteLayout. stackind is added after frmGrid, so it is drawn on top and covers
            // the content while visible.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(frmGrid, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(frmGrid, AbsoluteLayoutFlags.All);

            Content = new AbsoluteLayout
            {
                Children = {
                    frmGrid,
                    stackind,
                },
            };

            // Sign item exists only when PRM_SALESORDERSIGN is on. The same parameter makes
            // CheckforSaveSlip refuse a slip without SignaturePoints.
            if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SALESORDERSIGN))
            {
                ToolbarItems.Add(new ToolbarItem("", null, new Action(async () =>
                {
                    if (!_iscalculating)
                    {
                        // Flag is set before navigating so that the OnAppearing running on return
                        // copies SIGN64DATA and SIGNDATA back into the slip. ppSignature receives
                        // the current points to start from.
                        _iswaitingforsignature = true;
                        await Navigation.PushAsync(new ppSignature(slip.SignaturePoints));
                    }
                }))
                { Text = AppLocalization.BTN_SIGN, Priority = 1, Order = ToolbarItemOrder.Primary });
            }

            // Save runs only when no recalculation is in progress and every rule in
            // CheckforSaveSlip passes. SaveSlip then adds its own awaited checks.
            ToolbarItems.Add(new ToolbarItem("", null, new Action(() =>
            {
                if (!_iscalculating && CheckforSaveSlip())
                {
                    SaveSlip();
                }
            }))
            { Text = AppLocalization.BTN_SAVE, Priority = 1, Order = ToolbarItemOrder.Primary });

            base.ConstructUI();
        }

        /// <summary>
        /// Opens the shared keypad in amount mode for entering used points. The keypad stored under
        /// ITKeypad is reused, or created and stored when absent, so the dismiss handler finds the
        /// same instance. Open popups are closed first. Failures of either popup call are
        /// swallowed, leaving the page as it was.
        /// </summary>
        async void BtUsedPoint_Clicked(Button sender)
        {
            // Slip is taken from BindingContext, which ConstructUI set to the slip.
            NSProductSlip _slip = BindingContext as NSProductSlip;

            ppKeypad keypad = Application.Current.Properties["ITKeypad"] as ppKeypad;
            if (keypad == null)
            {
                keypad = new ppKeypad(enumKeypadType.Amount);
                Application.Current.Properties["ITKeypad"] = keypad;
            }
            keypad.selectedObject = _slip;
            keypad.isClosing = false;
            keypad.ChangeType(enumKeypadType.Amount);
            // A handler is added on every tap. Keypad_EarnedPointsOnDismiss removes itself when it
            // runs.
            keypad.OnDismiss += Keypad_EarnedPointsOnDismiss;
            try { await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync(true); } catch { }
            try { await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(keypad, true); } catch { }
        }

        /// <summary>
        /// Reads the keypad back from ITKeypad, detaches itself, then writes the keypad's value
        /// into EarnedPoints of the slip the keypad was opened for.
        /// </summary>
        void Keypad_EarnedPointsOnDismiss(object sender, KeypadDismissEvent e)
        {
            ppKeypad keypad = Application.Current.Properties["ITKeypad"] as ppKeypad;
            // Unsubscribing first keeps this handler from running again on a later dismiss of the
            // same shared keypad.
            keypad.OnDismiss -= Keypad_EarnedPointsOnDismiss;

            (keypad.selectedObject as NSProductSlip).EarnedPoints = keypad.value;
        }

        /// <summary>
        /// Splits the slip by each item's SlipParsing id and saves the parts in one database
        /// transaction, returning the parts. Items sharing an optional campaign and set with a
        /// non-free item first take that item's id. Each distinct id then becomes one slip whose
        /// header comes from its SlipParsing row, and items without an id form one more slip. When
        /// no item has an id, the original slip is saved as it is and the returned list is empty.
        /// </summary>
        List<NSProductSlip> SaveSlipWithSlipParsing()
        {
            List<int> slip_parsing_id_list = new List<int>();
            List<NSProductSlip> slip_parse_list = new List<NSProductSlip>();

            // For each non-free campaign item, its SlipParsing id is copied to every other item
            // with the same OptionalCampaign and SetGuid, so the whole set, free lines included,
            // lands in the same part. When a set has several non-free items, the one latest in the
            // list sets the final id.
            foreach (NSProductTransaction _ni in slip.Items)
            {
                if ((_ni.OptionalCampaign != null) && !_ni.IsFree)
                {
                    foreach (NSProductTransaction _nn in slip.Items)
                    {
                        if (_ni != _nn)
                        {
                            if ((_nn.OptionalCampaign != null) && (_nn.OptionalCampaign == _ni.OptionalCampaign))
                                if (_nn.SetGuid == _ni.SetGuid)
                                {
                                    _nn.SlipParsing = _ni.SlipParsing;
                                }
                        }
                    }
                }
            }

            // Distinct ids are collected in order of first appearance. Ids 5, 3, 5 on three items
            // give [5, 3], and parts are built in that order.
            foreach (NSProductTransaction _ni in slip.Items)
                if (_ni.SlipParsing != null)
                {
                    if (slip_parsing_id_list.IndexOf(_ni.SlipParsing.Value) == -1)
                        slip_parsing_id_list.Add(_ni.SlipParsing.Value);
                }

            if (slip_parsing_id_list.Count > 0)
            {
                for (int _i = 0; _i < slip_parsing_id_list.Count; _i++)
                {
                    // Each row returned for the id yields one new slip, with description, project
                    // code and optional account columns taken from that row.
                    string _query = string.Format("select SlipDescription, SlipProjectCode, SlipCurrAcc, SlipCurrAccAddGrp1 from SlipParsing where OID = {0}", slip_parsing_id_list[_i]);
                    using (IDbQuery _mq = AppVALVIVIO.dbService.database.CreateQuery(_query))
                    {
                        while (_mq.Read())
                        {
                            // Each new part gets a fresh GUID and IsNew true. Risk and maturity
                            // flags and messages are copied, so a risk warning accepted in
                            // SaveSlip stays on every part.
                            NSProductSlip _m = new NSProductSlip(slip.Type);
                            _m.HasMaturityIssue = slip.HasMaturityIssue;
                            _m.HasRiskIssue = slip.HasRiskIssue;
                            _m.IssueMaturityMessage = slip.IssueMaturityMessage;
                            _m.IssueRiskMessage = slip.IssueRiskMessage;
                            _m.OID = Guid.NewGuid().ToString();
                            _m.Desc2 = _mq.GetValueString(0);
                            _m.ProjectCode = _mq.GetValueInt32(1);
                            _m.Type = slip.Type;

                            // Column 2, when present, is the part's own current account; otherwise
                            // the original account is kept. Column 3, when present, is resolved
                            // together with the original account to a ship-to; otherwise the
                            // original dispatch account is kept.
                            if (_mq.GetValueInt32(2) != null)
                                _m.CurrAcc = AppVALVIVIO.odService.GetCurrAcc(_mq.GetValueInt32(2).Value);
                            else
                                _m.CurrAcc = slip.CurrAcc;

                            if (_mq.GetValueInt32(3) != null)
                                _m.DispatchCurrAcc = AppVALVIVIO.odService.GetMainCustomerShipToFromAddGrp1(_mq.GetValueInt32(3).Value, slip.CurrAcc);
                            else
                                _m.DispatchCurrAcc = slip.DispatchCurrAcc;

                            _m.Desc1 = slip.Desc1;
                            _m.DueDate = slip.DueDate;
                            _m.DueDay = slip.DueDay;
                            _m.IsVATIncluded = slip.IsVATIncluded;
                            _m.SpecCode1 = slip.SpecCode1;
                            _m.SpecCode2 = slip.SpecCode2;
                            _m.SignaturePoints = slip.SignaturePoints;
                            _m.Signature64 = slip.Signature64;
                            _m.RDate = slip.RDate;
                            _m.IsNew = true;

                            // Items are picked by their SlipParsing id equal to the current one.
                            // Totals are then recomputed over those items only.
                            _m.Items = new List<NSProductTransaction>();
                            foreach (NSProductTransaction _ni in slip.Items)
                                if (_ni.SlipParsing == slip_parsing_id_list[_i])
                                {
                                    _m.Items.Add(_ni);
                                }

                            _m.CalculateSlipTotals(false);
                            slip_parse_list.Add(_m);
                        }
                    }
                }

                //Slip parsing haricindeki kalemler.
                {
                    // Items with no SlipParsing id go into one remainder slip. It reuses the
                    // original OID and IsNew when the slip already exists, and gets a fresh GUID
                    // when it is new.
                    bool _hasnullslipparsingid = false;
                    foreach (NSProductTransaction _ni in slip.Items)
                        if (_ni.SlipParsing == null)
                        {
                            _hasnullslipparsingid = true;
                            break;
                        }

                    if (_hasnullslipparsingid)
                    {
                        NSProductSlip _m = new NSProductSlip(slip.Type);
                        _m.OID = slip.IsNew ? Guid.NewGuid().ToString() : slip.OID;
                        _m.HasMaturityIssue = slip.HasMaturityIssue;
                        _m.HasRiskIssue = slip.HasRiskIssue;
                        _m.IssueMaturityMessage = slip.IssueMaturityMessage;
                        _m.IssueRiskMessage = slip.IssueRiskMessage;
                        _m.Desc2 = slip.Desc2;
                        _m.ProjectCode = slip.ProjectCode;
                        _m.Type = slip.Type;
                        _m.CurrAcc = slip.CurrAcc;
                        _m.Desc1 = slip.Desc1;
                        _m.DispatchCurrAcc = slip.DispatchCurrAcc;
                        _m.DueDate = slip.DueDate;
                        _m.DueDay = slip.DueDay;
                        _m.IsVATIncluded = slip.IsVATIncluded;
                        _m.SpecCode1 = slip.SpecCode1;
                        _m.SpecCode2 = slip.SpecCode2;
                        _m.SignaturePoints = slip.SignaturePoints;
                        _m.Signature64 = slip.Signature64;
                        _m.IsNew = slip.IsNew;
                        _m.RDate = slip.RDate;

                        _m.Items = new List<NSProductTransaction>();
                        foreach (NSProductTransaction _ni in slip.Items)
                            if (_ni.SlipParsing == null)
                            {
                                _m.Items.Add(_ni);
                            }

                        _m.CalculateSlipTotals(false);
                        slip_parse_list.Add(_m);
                    }
                    else
                    {
                        // With no remainder and an existing slip, the first part takes over the
                        // original OID and is marked not new, so the existing slip's id stays on
                        // one of the parts.
                        if (!slip.IsNew)
                        {
                            slip_parse_list[0].OID = slip.OID;
                            slip_parse_list[0].IsNew = false;
                        }
                    }

                    if (slip_parse_list.Count > 0)
                    {
                        // With P0930 on and more than one part, each part gets as SpecCode2 the
                        // product-slip-2 spec code whose Name is the letter at its position in the
                        // fixed letter string: the first part looks for A, the third for C. A part
                        // whose letter has no matching spec code keeps the SpecCode2 copied from
                        // the original.
                        if (slip_parse_list.Count > 1 && ParamHelper.GetBoolParameterValue("P0930"))
                        {
                            string _specodedesc = "ABCDEFGHIJKLMNOPRSUZ";
                            List<npIDName> _specodes = AppVALVIVIO.odService.GetSpecCodes(enumSpecCodeType.tyProductSlip2);

                            for (int _i = 0; _i < slip_parse_list.Count; _i++)
                            {
                                npIDName _v = _specodes.Find(x => x.Name == _specodedesc[_i].ToString());
                                if (_v != null)
                                {
                                    slip_parse_list[_i].SpecCode2 = _v.OID;
                                }
                            }
                        }

                        // All parts are saved inside one transaction and committed together. Parts
                        // with no items are skipped but stay in the returned list, so SaveSlip's
                        // count includes them. An exception is rethrown as a new Exception with
                        // the same message, which SaveSlip's catch logs and shows.
                        using (IDbTransaction _t = AppVALVIVIO.dbService.database.CreateTransaction())
                        {
                            _t.Begin();
                            try
                            {
                                foreach (NSProductSlip _m in slip_parse_list)
                                {
                                    if (_m.Items.Count > 0)
                                    {
                                        AppVALVIVIO.odService.SaveSlipWithTransaction(_m);
                                    }
                                }
                                _t.Commit();
                            }
                            catch (Exception ex)
                            {
                                throw new Exception(ex.Message);
                            }
                        }
                    }
                }
            }
            else
            {
                // No item has a parsing id, so the original slip is saved directly and the empty
                // list is returned.
                AppVALVIVIO.odService.SaveSlip(slip);
            }

            return slip_parse_list;
        }

        /// <summary>
        /// Returns a warning text when the default warehouse balance cannot cover a sales dispatch
        /// or invoice, and null otherwise. Other slip types are not checked. Neither is a default
        /// warehouse whose flag parameter, formed from "WH_" and the warehouse OID, is on.
        /// </summary>
        string CheckfroSlipWHAmounts()
        {
            string _warning = null;

            if ((slip.Type == enumSlipType.SalesDispatch) || (slip.Type == enumSlipType.SalesInvoice))
            {
                if (ParamHelper.GetBoolParameterValue("WH_" + AppVALVIVIO.odService.GetWarehouse(Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH))).OID.ToString()))
                    return _warning;

                // Balances are fetched once and reduced line by line, so several lines of one
                // product draw on the same balance. With a balance of 10 and two lines of 6, the
                // first line leaves 4 and the second gives -2, which returns the warning quoting
                // -2. Products without a balance entry pass.
                var _productbalances = AppVALVIVIO.odService.GetWarehouseTotalBalance(slip.OID);
                foreach (var _i in slip.Items)
                {
                    var _product = _productbalances.Find(x => x.Product == _i.Product);
                    if (_product != null)
                    {
                        // Balance and BaseQuantity are compared as decimals. An exact match sets
                        // the balance to 0, the same result the subtraction would give.
                        if ((decimal)_product.Balance != (decimal)_i.BaseQuantity)
                        {
                            _product.Balance = _product.Balance - Convert.ToDouble((decimal)_i.BaseQuantity);
                            if (_product.Balance < 0)
                            {
                                return string.Format(AppLocalization.WARN_INSUFICENTBALANCE, _i.Code + "," + _i.Name, _product.Balance);
                            }
                        }
                        else
                            _product.Balance = 0;
                    }

                }
            }

            return _warning;
        }

        /// <summary>
        /// Runs the save rules in a fixed order and stops at the first failure, showing a notice
        /// and, from the signature rule on, writing a warning system log tagged SLIP.Saving with a
        /// number. It also writes results onto the slip: EarnedPoints in the point rules, and
        /// HasProblem on lines in the per-line rules. Each per-line loop rewrites HasProblem on
        /// every line, so the flags reflect the rule that failed or, after a full pass, the last
        /// loop that ran.
        /// </summary>
        bool CheckforSaveSlip()
        {
            bool _result = true;

            // Point rules apply only with a first spec code and a BTTPOINTURL value. Code P pays
            // the whole grand total in points: it is allowed only when HasPoints covers the total,
            // and EarnedPoints becomes the grand total. Code K takes the entered points, which may
            // exceed neither HasPoints nor the grand total. Any other code sets EarnedPoints to 0.
            if (slip.SpecCode1 != null && !string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("BTTPOINTURL")))
            {
                var _v = AppVALVIVIO.odService.GetSpecCode(slip.SpecCode1.Value);
                if (_v.Code == "K" || _v.Code == "P")
                {
                    if(_v.Code == "P")
                    {
                        if(slip.GrandTotal > slip.HasPoints)
                        {
                            // The alert is not awaited, so the method returns false at once while
                            // the alert is still open.
                            DisplayAlert(AppLocalization.LBL_WARN, "Puan genel toplamdan küçüktür lütfen ödeme tipini kredi kartı seçiniz!", AppLocalization.LBL_CLOSE);
                            return false;
                        }
                        else
                            slip.EarnedPoints = slip.GrandTotal;
                    }
                    else if (_v.Code == "K")
                    {
                        if(slip.EarnedPoints>slip.HasPoints)
                        {
                            DisplayAlert(AppLocalization.LBL_WARN, "Lütfen kullanılabilir puan kadar puan girişi yapın!", AppLocalization.LBL_CLOSE);
                            return false;
                        }

                        if(slip.GrandTotal< slip.EarnedPoints)
                        {
                            DisplayAlert(AppLocalization.LBL_WARN, "Puan genel toplamdan büyüktür lütfen puan girin!", AppLocalization.LBL_CLOSE);
                            return false;
                        }
                    }
          
                }
                else
                    slip.EarnedPoints = 0;
            }


            // Warehouse balance check comes after the point rules, and its text, when present, is
            // shown as a warning notice.
            string _warning = CheckfroSlipWHAmounts();
            if (_warning != null)
            {
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = _warning });
                return false;
            }

            // For a sales order whose first spec code matches BTTNAKITCODE, the grand total may
            // not exceed BTTNAKITKONT. A limit of 0 or less turns the check off.
            if ((slip.Type == enumSlipType.SalesOrder) && slip.SpecCode1SelectedIndex != -1)
            {
                npIDName _s = AppVALVIVIO.odService.GetSpecCode(slip.SpecCode1.Value);
                if (ParamHelper.GetStringParameterValue("BTTNAKITCODE") == _s.Code)
                {
                    double _d = ParamHelper.GetDblParameterValue("BTTNAKITKONT");
                    if (_d > 0)
                    {
                        if (slip.GrandTotal > _d)
                        {
                            OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = "Günlük girilebilecek nakit tutar aşıldı!" });
                            return false;
                        }
                    }
                }
            }

            // Grand-total range: P0984 is the minimum and P0982 the maximum for sales orders, and
            // P0985 and P0983 play the same roles for sales invoices. A value of 0 or less
            // disables that bound. With a minimum of 100, an order totalling 80 is refused.
            if (slip.Type == enumSlipType.SalesOrder)
            {
                double _gltl = ParamHelper.GetDblParameterValue("P0984");
                if (_gltl > 0)
                {
                    if (slip.GrandTotal < _gltl)
                    {
                        OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_GRANDTOTALLIMIT });
                        return false;
                    }
                }

                _gltl = ParamHelper.GetDblParameterValue("P0982");
                if (_gltl > 0)
                {
                    if (slip.GrandTotal > _gltl)
                    {
                        OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_GRANDTOTALLIMIT });
                        return false;
                    }
                }
            }
            else if (slip.Type == enumSlipType.SalesInvoice)
            {
                double _gltl = ParamHelper.GetDblParameterValue("P0985");
                if (_gltl > 0)
                {
                    if (slip.GrandTotal < _gltl)
                    {
                        OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_GRANDTOTALLIMIT });
                        return false;
                    }
                }

                _gltl = ParamHelper.GetDblParameterValue("P0983");
                if (_gltl > 0)
                {
                    if (slip.GrandTotal > _gltl)
                    {
                        OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_GRANDTOTALLIMIT });
                        return false;
                    }
                }
            }

            // With BTTVDCMT+2 on, DueDay must be at least 1, or at least 2 on Saturdays and from
            // the BTTVDCMT+2HH hour and BTTVDCMT+2MM minute onward. With 15 and 30, a save at
            // 15:10 needs 1 day, while saves at 15:45 or 16:05 need 2.
            if (ParamHelper.GetBoolParameterValue("BTTVDCMT+2"))
            {
                int _dd = 1;
                if (DateTime.Today.DayOfWeek == DayOfWeek.Saturday)
                    _dd = 2;
                else
                if ((DateTime.Now.Hour >= ParamHelper.GetIntParameterValue("BTTVDCMT+2HH")) && (DateTime.Now.Hour == ParamHelper.GetIntParameterValue("BTTVDCMT+2HH")) && (DateTime.Now.Minute >= ParamHelper.GetIntParameterValue("BTTVDCMT+2MM")))
                    _dd = 2;
                else
                if ((DateTime.Now.Hour >= ParamHelper.GetIntParameterValue("BTTVDCMT+2HH")) && (DateTime.Now.Hour != ParamHelper.GetIntParameterValue("BTTVDCMT+2HH")))
                    _dd = 2;

                if (slip.DueDay < _dd)
                {
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_DUEDATEMUSTBIGGER });
                    return false;
                }
            }

            // Due date must be today or later, whatever the DueDay rule above allowed.
            if (slip.DueDate < DateTime.Today)
            {
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_DUEDATEMUSTBIGGER });
                return false;
            }

            // Both descriptions are limited to 100 characters. A null description passes.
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

            // P0157 forbids saving a slip whose grand total is below zero.
            if (ParamHelper.GetBoolParameterValue("P0157") && slip.GrandTotal < 0)
            {
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_SLIPTOTALMINUS });
                return false;
            }

            // Maps the slip type to the document kind used in the system logs below. Sales
            // invoices, sales dispatches and the three listed return types get their own kind, and
            // every other type logs as an order slip.
            ODataService.enumMNo _type = ODataService.enumMNo.OrderSlip;
            //Fatura
            if (slip.Type == enumSlipType.SalesInvoice)
            {
                _type = ODataService.enumMNo.Invoice;
            }//irsaliye
            else if (slip.Type == enumSlipType.SalesDispatch)
            {
                _type = ODataService.enumMNo.Waybill;
            }//iade
            else if (slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice || slip.Type == enumSlipType.PurchaseReturnWaybill)
            {
                _type = ODataService.enumMNo.Return;
            }

            // A signature is required whenever the sign parameter is on. An empty or null
            // SignaturePoints blocks the save.
            if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SALESORDERSIGN) && string.IsNullOrEmpty(slip.SignaturePoints))
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _type, slip.CurrAcc.OID, "SLIP.Saving(1) => " + AppLocalization.WARN_SIGNATURE);
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_SIGNATURE });
                return false;
            }

            // A slip with no lines is refused before any per-line rule runs.
            if (slip.Items.Count == 0)
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _type, slip.CurrAcc.OID, "SLIP.Saving(2) => " + AppLocalization.MSG_ATLEASTONEROW);
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_ATLEASTONEROW });
                return false;
            }

            // RefreshScreen makes the apply-discounts button visible when discount templates
            // remain unapplied, so saving waits until they are handled on pgDiscountSelection.
            if (btnApplyGiven.IsVisible)
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _type, slip.CurrAcc.OID, "SLIP.Saving(3) => " + AppLocalization.MSG_THEREARECOMPAIGNS);
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_THEREARECOMPAIGNS });
                return false;
            }

            // On a limit problem, the product filter stored under PRFL, if any, is marked changed
            // before the warning. The per-line rules below do the same.
            if (slip.HasLimitProblem())
            {
                npProductFilter rp = (Application.Current.Properties["PRFL"] as npProductFilter);
                if (rp != null)
                    rp.IsChanged = true;
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _type, slip.CurrAcc.OID, "SLIP.Saving(4) => " + AppLocalization.WARN_LIMITPROBLEM);
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_LIMITPROBLEM });
                return false;
            }

            // Line-count limit: PRM_SALESORDERITEMCOUNT for orders, and PRM_INVOICEITEMCOUNT for
            // sales invoices, sales return invoices and sales dispatches. Other types, and a limit
            // of 0, skip it. With a limit of 50, a 51-line slip is refused and the message shows
            // both numbers.
            int _l = 0;
            if (slip.Type == enumSlipType.SalesOrder)
            {
                _l = ParamHelper.GetIntParameterValue(ParamHelper.PRM_SALESORDERITEMCOUNT);
            }
            else if (slip.Type == enumSlipType.SalesInvoice || slip.Type == enumSlipType.SalesReturnInvoice || slip.Type == enumSlipType.SalesDispatch)
            {
                _l = ParamHelper.GetIntParameterValue(ParamHelper.PRM_INVOICEITEMCOUNT);
            }

            if (_l > 0)
                if (slip.Items.Count > _l)
                {
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _type, slip.CurrAcc.OID, "SLIP.Saving(5) => " + AppLocalization.WARN_ITEMCOUNT);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = string.Format(AppLocalization.WARN_ITEMCOUNT, _l, slip.Items.Count) });
                    return false;
                }

            // Project code counts as missing when null or -1. It is required only when
            // PRM_PRJCODEMATURITY is on.
            if (slip.ProjectCode == null || slip.ProjectCode == -1)
                if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_PRJCODEMATURITY))
                {
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _type, slip.CurrAcc.OID, "SLIP.Saving(6) => " + AppLocalization.MSG_PROJECTCODEEMPTY);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_PROJECTCODEEMPTY });
                    return false;
                }

            // SpecCode1 null or -1 is refused when the parameter for the slip's type requires it.
            // Orders, sales returns, and sales invoices and dispatches each read their own
            // parameter.
            if (slip.SpecCode1 == null || slip.SpecCode1 == -1)
            {
                bool _o = false;

                if (slip.Type == enumSlipType.SalesOrder)
                    if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE1MATURITYFORORDER))
                        _o = true;

                if ((slip.Type == enumSlipType.SalesReturnDispatch) || (slip.Type == enumSlipType.SalesReturnInvoice))
                    if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE1MATURITYFORRETURN))
                        _o = true;

                if ((slip.Type == enumSlipType.SalesInvoice) || (slip.Type == enumSlipType.SalesDispatch))
                    if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE1MATURITYFORSALES))
                        _o = true;

                if (_o)
                {
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _type, slip.CurrAcc.OID, "SLIP.Saving(7) => " + AppLocalization.MSG_SPECCODE1EMPTY);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_SPECCODE1EMPTY });
                    return false;
                }
            }

            // SpecCode2 is refused only when null, and only under PRM_SPECODE2MATURITY.
            if (slip.SpecCode2 == null && ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE2MATURITY))
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _type, slip.CurrAcc.OID, "SLIP.Saving(8) => " + AppLocalization.MSG_SPECCODE2EMPTY);
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_SPECCODE2EMPTY });
                return false;
            }

            // For IsGALDAVIKTalep slips, a line fails when Quantity exceeds Quantity2, or when
            // Quantity is 0 while Quantity2 is positive. A line of 5 against 3 fails, and 0
            // against 0 passes. All lines are flagged before the single notice.
            if (slip.IsGALDAVIKTalep)
            {
                bool _has = false;
                foreach (var _k in slip.Items)
                {
                    _k.HasProblem = false;
                    if (_k.Quantity > _k.Quantity2)
                    {
                        _k.HasProblem = true;
                        _has = true;
                    }
                    else if (_k.Quantity == 0 && _k.Quantity2 > 0)
                    {
                        _k.HasProblem = true;
                        _has = true;
                    }
                }

                if(_has)
                {
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = "Talep miktarı sorunlu olan satırlar var!Filtreleyerek düzeltiniz." });
                    return false;
                }
            }

            // With PRM_MATURITYZERO, lines with DueDay of 0 or below are flagged.
            if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_MATURITYZERO))
            {
                bool _has = false;
                foreach (var _k in slip.Items)
                {
                    _k.HasProblem = _k.DueDay <= 0;
                    if (_k.HasProblem)
                        _has = true;
                }

                if (_has)
                {
                    npProductFilter rp = (Application.Current.Properties["PRFL"] as npProductFilter);
                    if (rp != null)
                        rp.IsChanged = true;
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _type, slip.CurrAcc.OID, "SLIP.Saving(9) => " + AppLocalization.WARN_MATURITYZERO);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_MATURITYZERO });
                    return false;
                }
            }

            // With PRM_PRICEZERO, lines whose UnitPrice is exactly 0 are flagged.
            if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_PRICEZERO))
            {
                bool _has = false;
                foreach (var _k in slip.Items)
                {
                    _k.HasProblem = _k.UnitPrice == 0;
                    if (_k.HasProblem)
                        _has = true;
                }

                if (_has)
                {
                    npProductFilter rp = (Application.Current.Properties["PRFL"] as npProductFilter);
                    if (rp != null)
                        rp.IsChanged = true;
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _type, slip.CurrAcc.OID, "SLIP.Saving(10) => " + AppLocalization.WARN_PRICEZERO);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_PRICEZERO });
                    return false;
                }
            }

            // Sales returns need a Reason on every line. With P0644 on, each line that has a
            // serial number must also pass CheckProductForReturn for the current account. That
            // test returns at the first failing line, before the missing-reason notice, and does
            // not set HasProblem.
            if (slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice)
            {
                bool _has = false;
                foreach (var _k in slip.Items)
                {
                    _k.HasProblem = _k.Reason == null;
                    if (_k.HasProblem)
                        _has = true;
                }

                if (ParamHelper.GetBoolParameterValue("P0644"))
                {
                    foreach (var _k in slip.Items)
                    {
                        if (!string.IsNullOrEmpty(_k.SerialNo))
                            if (!AppVALVIVIO.odService.CheckProductForReturn(_k.Product, slip.CurrAcc.OID, _k.SerialNo))
                            {
                                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = string.Format("{0} \r\n {1}", _k.Name + (!string.IsNullOrEmpty(_k.SerialNo) ? "/" + _k.SerialNo : ""), AppLocalization.WARN_RETURNPRODUCTSALES) });
                                return false;
                            }
                    }
                }

                if (_has)
                {
                    npProductFilter rp = (Application.Current.Properties["PRFL"] as npProductFilter);
                    if (rp != null)
                        rp.IsChanged = true;
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, _type, slip.CurrAcc.OID, "SLIP.Saving(11) => " + AppLocalization.MSG_REASONNEEDED);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_REASONNEEDED });
                    return false;
                }
            }

            return _result;
        }

        /// <summary>
        /// Final checks that need awaited dialogs, then the save itself. Sales orders get the
        /// due-date window and weight and volume limits, and sales dispatches, invoices and orders
        /// get a risk check. The slip is then saved through the split path or directly, printing is
        /// offered, and the page navigates away. Exceptions inside the try are logged and shown by
        /// its own catch.
        /// </summary>
        async void SaveSlip()
        {
            if (slip.Type == enumSlipType.SalesOrder)
            {
                // P1130 caps how many days ahead the due date may be, and a value below 0 disables
                // it. With 30, a due date 45 days ahead is refused. With 0, any future date is
                // refused.
                int _wd = ParamHelper.GetIntParameterValue("P1130");
                if (_wd > -1)
                {
                    if ((slip.DueDate - DateTime.Today).TotalDays > _wd)
                    {
                        await DisplayAlert(AppLocalization.LBL_WARN, string.Format("Vade tarihini {0} günden fazla giremezsiniz!", _wd), AppLocalization.LBL_CLOSE);
                        return;
                    }
                }

                // P0841 selects the figures: "01" skips the check, "02" uses net volume and
                // weight, and anything else uses gross. P0843 caps weight and P0842 caps volume,
                // each ignored at 0 or below. Both show the same max-weight message. The figures
                // are those stored by the last RefreshTotals.
                string _param = ParamHelper.GetStringParameterValue("P0841");
                if (ParamHelper.GetStringParameterValue("P0841") != "01")
                {
                    double _m = 0, _actual = 0;

                    if (_param == "02")
                    {
                        _m = _netvolume;
                        _actual = _netweight;
                    }
                    else
                    {
                        _m = _grossvolume;
                        _actual = _grossweight;
                    }

                    double _ww = ParamHelper.GetDblParameterValue("P0843");
                    double _ww1 = ParamHelper.GetDblParameterValue("P0842");

                    if (_ww > 0 && _actual > _ww)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.OrderSlip, slip.CurrAcc.OID, AppLocalization.WARN_MAXWEIGHT);
                        OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_MAXWEIGHT });
                        return;
                    }

                    if (_ww1 > 0 && _m > _ww1)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.OrderSlip, slip.CurrAcc.OID, AppLocalization.WARN_MAXWEIGHT);
                        OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_MAXWEIGHT });
                        return;
                    }
                }
            }

            bool _asdocnoonprinting = false;

            if (slip.Type == enumSlipType.SalesDispatch || slip.Type == enumSlipType.SalesInvoice || slip.Type == enumSlipType.SalesOrder)
            {
                // Risk flags are cleared first so a result from an earlier attempt does not stay
                // on the slip.
                slip.HasRiskIssue = false;
                slip.IssueRiskMessage = null;
                var _risk = slip.IsRisk();
                // Only an action other than None together with a positive RiskAmount counts.
                // WarnUser asks whether to continue: cancelling logs and aborts, and continuing
                // records the message on the slip. Block logs, shows the message and aborts
                // without saving.
                if (_risk.RiskAction != enumRiskAction.None && _risk.RiskAmount > 0)
                {
                    if (_risk.RiskAction == enumRiskAction.WarnUser)
                    {
                        if (!await DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.ASK_RISKEXCEEDED, string.Format("{0:#,##0.00#}", _risk.RiskTotal), string.Format("{0:#,##0.00#}", _risk.RiskAmount)), AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL))
                        {
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.OrderSlip, slip.CurrAcc.OID, string.Format(AppLocalization.ASK_RISKEXCEEDED, string.Format("{0:#,##0.00#}", _risk.RiskTotal), string.Format("{0:#,##0.00#}", _risk.RiskAmount)));
                            OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_SLIPCANCELED });
                            return;
                        }
                        else
                        {
                            slip.HasRiskIssue = true;
                            slip.IssueRiskMessage = string.Format(AppLocalization.ASK_RISKEXCEEDED, string.Format("{0:#,##0.00#}", _risk.RiskTotal), string.Format("{0:#,##0.00#}", _risk.RiskAmount));
                        }
                    }
                    else if (_risk.RiskAction == enumRiskAction.Block)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.OrderSlip, slip.CurrAcc.OID, string.Format(AppLocalization.WARN_RISKEXCEEDED, string.Format("{0:#,##0.00#}", _risk.RiskTotal), string.Format("{0:#,##0.00#}", _risk.RiskAmount)));
                        await DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.WARN_RISKEXCEEDED, string.Format("{0:#,##0.00#}", _risk.RiskTotal), string.Format("{0:#,##0.00#}", _risk.RiskAmount)), AppLocalization.LBL_CLOSE);
                        return;
                    }
                }
            }

            // Overlay shown for the save. After a successful save it is hidden before navigation,
            // and after an exception the catch hides it on the main thread.
            stackind.IsVisible = true;
            indicator.IsRunning = true;
            try
            {
                // ConditionHelper.SetSlipItemsParsing decides whether the split path is taken.
                // When it returns false, the slip is saved as one document.
                if (ConditionHelper.SetSlipItemsParsing(slip))
                {
                    List<NSProductSlip> _slips = SaveSlipWithSlipParsing();
                    // First notice reports how many parts were produced, empty parts included. The
                    // second confirms the save.
                    OnNotify(new NSNotify { Type = enumNotifyType.Success, Data = string.Format(AppLocalization.MSG_ORDERSPARSED, _slips.Count) });
                    OnNotify(new NSNotify { Type = enumNotifyType.Success, Data = AppLocalization.MSG_SAVINGCOMPLETE });

                    // Printing is offered only when P0440 is not "02" and the slip is a sales
                    // invoice, dispatch or sales return. Purchase returns get the offer only on
                    // the unsplit path below.
                    if (ParamHelper.GetStringParameterValue("P0440") != "02")
                        if ((slip.Type == enumSlipType.SalesInvoice) || (slip.Type == enumSlipType.SalesDispatch) || (slip.Type == enumSlipType.SalesReturnDispatch) || (slip.Type == enumSlipType.SalesReturnInvoice))
                        {
                            if (await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.ASK_PRINT, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                            {
                                try
                                {
                                    // With P0987 equal to "02", one ppDocNo popup opens per part,
                                    // the first with its second argument true. Otherwise every
                                    // part is printed and the page navigates right there. Both
                                    // branches set _asdocnoonprinting, which skips the collection
                                    // and navigation after the branches.
                                    if (ParamHelper.GetStringParameterValue("P0987") == "02")
                                    {
                                        _asdocnoonprinting = true;

                                        // Popups are pushed on the main thread, and each push is
                                        // awaited before the next.
                                        Device.BeginInvokeOnMainThread(async () =>
                                        {
                                            for (int i = 0; i < _slips.Count; i++)
                                            {
                                                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new ppDocNo(_slips[i], i==0, true), true);
                                            }
                                        });
                                    }
                                    else
                                    {
                                        _asdocnoonprinting = true;

                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            foreach (var _x in _slips)
                                            {
                                                PrintHelper _p = new PrintHelper();
                                                _p.PrintSlip(_x, null);
                                            }
                                        });

                                        // Forced full collection runs after printing each part,
                                        // before navigating.
                                        GC.Collect(GC.MaxGeneration);

                                        // OFV chooses the destination: true opens the documents
                                        // page, false a current-account page whose items are
                                        // refreshed. Both go through the master page stored under
                                        // AMP.
                                        if (Convert.ToBoolean(Application.Current.Properties["OFV"]))
                                        {
                                            (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgDocuments(false));
                                        }
                                        else
                                        {
                                            pgCurrAcc _nav = new pgCurrAcc();
                                            (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(_nav);
                                            _nav.RefreshItems();
                                        }
                                    }
                                }
                                catch (Exception _ex)
                                {
                                    OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + _ex.Message });
                                }
                            }
                        }
                }
                else
                {
                    AppVALVIVIO.odService.SaveSlip(slip);
                    OnNotify(new NSNotify { Type = enumNotifyType.Success, Data = AppLocalization.MSG_SAVINGCOMPLETE });

                    if (ParamHelper.GetStringParameterValue("P0440") != "02")
                        if ((slip.Type == enumSlipType.SalesInvoice) || (slip.Type == enumSlipType.SalesDispatch) || (slip.Type == enumSlipType.SalesReturnDispatch) || (slip.Type == enumSlipType.SalesReturnInvoice) || (slip.Type == enumSlipType.PurchaseReturnInvoice) || (slip.Type == enumSlipType.PurchaseReturnWaybill))
                        {
                            if (await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.ASK_PRINT, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                            {
                                try
                                {
                                    // Unsplit printing: with P0987 equal to "02", a
                                    // document-number popup opens. Otherwise, when P0678 has a
                                    // value, an action sheet offers the P0501 and P0678 values,
                                    // each passed to PrintSlip. Failing both, the slip prints with
                                    // null. Only the popup branch sets _asdocnoonprinting, so the
                                    // other two still navigate away below.
                                    if (ParamHelper.GetStringParameterValue("P0987") == "02")
                                    {
                                        _asdocnoonprinting = true;

                                        Device.BeginInvokeOnMainThread(async () =>
                                        {
                                            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new ppDocNo(slip, true, true), true);
                                        });
                                    }
                                    else if (!string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("P0678")))
                                    {
                                        var config = new Acr.UserDialogs.ActionSheetConfig()
                                           .SetTitle(null)
                                           .SetCancel();

                                        config.Add(ParamHelper.GetStringParameterValue("P0501"), () =>
                                        {
                                            PrintHelper _p = new PrintHelper();
                                            _p.PrintSlip(slip, ParamHelper.GetStringParameterValue("P0501"));
                                        });
                                        config.Add(ParamHelper.GetStringParameterValue("P0678"), () =>
                                        {

                                            PrintHelper _p = new PrintHelper();
                                            _p.PrintSlip(slip, ParamHelper.GetStringParameterValue("P0678"));
                                        });
                                        Acr.UserDialogs.UserDialogs.Instance.ActionSheet(config);
                                    }
                                    else
                                    {
                                        PrintHelper _printHelper = new PrintHelper();
                                        _printHelper.PrintSlip(slip, null);
                                    }
                                }
                                catch (Exception _ex)
                                {
                                    OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + _ex.Message });
                                }
                            }
                        }
                }

                // Collection and navigation are skipped when a document-number popup or the split
                // print branch already took over.
                if (!_asdocnoonprinting)
                {
                   GC.Collect(GC.MaxGeneration);
                }

                stackind.IsVisible = false;
                indicator.IsRunning = false;

                if (!_asdocnoonprinting)
                {
                    if (Convert.ToBoolean(Application.Current.Properties["OFV"]))
                        (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgDocuments(false));
                    else
                    {
                        // When the slip ships to an account other than its current account and no
                        // ACT_CURRACCSLIP entry exists, CST is set to the dispatch account before
                        // the current-account page opens.
                        if ((slip.DispatchCurrAcc != null) && (slip.DispatchCurrAcc.OID != slip.CurrAcc.OID))
                            if (Application.Current.Properties["ACT_CURRACCSLIP"] == null)
                                Application.Current.Properties["CST"] = slip.DispatchCurrAcc;
                        
                        pgCurrAcc _nav = new pgCurrAcc();
                        (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(_nav);
                        _nav.RefreshItems();
                    }
                }

                // A slip created from a proposal opens a full sync popup on the main thread, but
                // only when the REST service reports itself available.
                if (!string.IsNullOrEmpty(slip.ProposalID))
                {
                    Device.BeginInvokeOnMainThread(() => {
                        if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                        {
                            Navigation.PushPopupAsync(new teltaRia.Pages.Popups.ppSyncAll(false), false);
                        }
                    });
                }
            }
            catch (Exception _ex)
            {
                // Hiding the overlay is posted to the main thread because the exception may arrive
                // after awaited dialogs.
                Device.BeginInvokeOnMainThread(() =>
                {
                   stackind.IsVisible = false;
                   indicator.IsRunning = false;
                });

                ODataService.enumMNo _type = ODataService.enumMNo.OrderSlip;
                //Fatura
                if (slip.Type == enumSlipType.SalesInvoice)
                {
                    _type = ODataService.enumMNo.Invoice;
                }//irsaliye
                else if (slip.Type == enumSlipType.SalesDispatch)
                {
                    _type = ODataService.enumMNo.Waybill;
                }//iade
                else if (slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice || slip.Type == enumSlipType.PurchaseReturnWaybill)
                {
                    _type = ODataService.enumMNo.Return;
                }
                // Failures in saving or in setting up printing are logged as errors under the
                // slip's document kind and shown together with the exception message.
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, _type, slip.CurrAcc.OID, "SLIP.Saving() => " + _ex.Message);
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.MSG_ERRWHLSAVE + " - " + _ex.Message });
            }
        }

        /// <summary>
        /// Recomputes the slip totals and this page's own sums, then writes every label on the main
        /// thread. Point controls are reset and re-enabled first, then CalculateSlipTotals runs and
        /// the per-line sums are built. VAT-inclusive slips are recalculated a second time after
        /// unit prices are derived.
        /// </summary>
        void RefreshTotals()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Point panel and button start hidden and disabled on each refresh. They are
                // turned on only for spec code K or P when BTTPOINTURL has a value, and the button
                // only for K.
                pnlPoint.IsVisible = false;
                btUsedPoint.IsEnabled = false;

                if (!string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("BTTPOINTURL")))
                {
                    lblpoints.Text = string.Format("{0:#,##0.00#}", slip.HasPoints);
           

                    if (slip.SpecCode1SelectedIndex != -1)
                    {
                        var _v = AppVALVIVIO.odService.GetSpecCode(slip.SpecCode1.Value);
                        if (_v.Code == "K" || _v.Code == "P")
                        {
                            pnlPoint.IsVisible = true;
                            if (_v.Code == "K")
                                btUsedPoint.IsEnabled = true;
                        }
                    }
                }
            });

            // Totals are calculated before the loop so line GrandTotal values are current when
            // they are split into stocked and unstocked amounts.
            slip.CalculateSlipTotals(false);
            _grossvolume = 0;
            _netvolume = 0;
            _grossweight = 0;
            _netweight = 0;
            double _totqty = 0;
            _nostockamount = 0;
            _stockedamount = 0;
            // For each line, the quantity is added to the total, the amount is split by balance
            // (above 0 counts as stocked; 0, negative or null does not), and unit volumes and
            // weights are multiplied by quantity. A line with a unit gross volume of 0.5 and
            // quantity 4 adds 2.
            foreach (NSProductTransaction _c in slip.Items)
            {
                _totqty += _c.Quantity;
                if (_c.TotalBalance != null)
                {
                    if (_c.TotalBalance > 0)
                        _stockedamount += _c.GrandTotal;
                    else
                        _nostockamount += _c.GrandTotal;
                }
                else
                    _nostockamount += _c.GrandTotal;                   

                // On VAT-inclusive slips the unit price is recalculated from VATPrice by dividing
                // by (VAT + 100) / 100. The slip totals are recalculated after the loop so they
                // use these prices.
                if (slip.IsVATIncluded)
                {
                    _c.UnitPrice = Convert.ToDouble(_c.VATPrice) / ((_c.VAT + 100) / 100);
                }

                if (_c.Unit.GrossVolume != null)
                {
                    _grossvolume += (Double)_c.Unit.GrossVolume.Value * _c.Quantity;
                }

                if (_c.Unit.NetVolume != null)
                {
                    _netvolume += (Double)_c.Unit.NetVolume.Value * _c.Quantity;
                }

                if (_c.Unit.GrossWeight != null)
                {
                    _grossweight += (Double)_c.Unit.GrossWeight.Value * _c.Quantity;
                }

                if (_c.Unit.NetWeight != null)
                {
                    _netweight += (Double)_c.Unit.NetWeight.Value * _c.Quantity;
                }
            }

            if (slip.IsVATIncluded)
                slip.CalculateSlipTotals(false);

            // Labels are written on the main thread because RefreshScreen calls this method after
            // leaving the UI context.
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

                // Discount rate is DiscountTotal as a percentage of GrossTotal, shown only when
                // both the discount and net totals are positive. A discount of 25 on a gross total
                // of 200 shows 12.5%.
                if (slip.DiscountTotal > 0 && slip.NetTotal > 0)
                {
                    lbldiscountrate.Text = string.Format("{0:#,##0.##}", ((slip.DiscountTotal * 100) / slip.GrossTotal)) + "%";
                }
                else
                    lbldiscountrate.Text = "0%";

                // In P0440 mode "02", the net and VAT labels show _totalhas and _totalham with two
                // decimals, followed by the currency stored under LCRNC.
                if (ParamHelper.GetStringParameterValue("P0440") == "02")
                {
                    lblNet.Text = string.Format("{0:#,##0.00}{1}", slip._totalhas, Application.Current.Properties["LCRNC"]);
                    lblVAT.Text = string.Format("{0:#,##0.00}{1}", slip._totalham, Application.Current.Properties["LCRNC"]);
                }

                lblstocked.Text = string.Format("{0:#,##0.00#}", _stockedamount);
                lblnostock.Text = string.Format("{0:#,##0.00#}", _nostockamount);
            });
        }

        /// <summary>
        /// Reapplies prices, recalculates discounts and chooses due groups, then refreshes totals
        /// and lists the free lines. All exceptions are caught, logged and shown, so OnAppearing
        /// always continues after the await.
        /// </summary>
        async Task RefreshScreen()
        {
            // The one-millisecond delay with ConfigureAwait(false) lets the rest continue without
            // returning to the captured UI context. That is why every UI change below goes through
            // Device.BeginInvokeOnMainThread.
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);

            try
            {
                String msgs = "";

                // The items page under ITMPG adds pending items silently. When it reports true,
                // every line whose price was not edited by hand gets price and VAT reapplied
                // before discounts, and due groups are chosen for every line lacking one. When it
                // reports false, only discounts are recalculated and only free lines get a due
                // group.
                if ((Application.Current.Properties["ITMPG"] as pgSlipItems).AddItemsToSlipSilent())
                {
                    foreach (NSProductTransaction _nt in slip.Items)
                        if (!_nt.IsPriceModified)
                            slip.ApplyPriceAndVat(_nt);


                    slip.CalculateDiscounts(false);

                    foreach (NSProductTransaction _it in slip.Items)
                    {
                        // Sorts the line's options by MaturityDay, then takes the first day above
                        // 0 that is at least the slip's DueDay, or the longest when none
                        // qualifies. With 30, 60 and 90 and a DueDay of 45, it picks 60. With a
                        // DueDay of 120, it picks 90. The chosen day becomes the line's DueDay.
                        if (_it != null && _it.MaturityGroup == null && _it.MaturityList.Count > 0)
                        {
                            _it.MaturityList = _it.MaturityList.OrderBy(o => o.MaturityDay).ToList();
                            int _k = 0;
                            int _selectedIndex = -1;
                            for (int _i = 0; _i < _it.MaturityList.Count; _i++)
                            {
                                if (_it.MaturityList[_i].MaturityDay > _k && _it.MaturityList[_i].MaturityDay >= slip.DueDay)
                                {
                                    _selectedIndex = _i;
                                    _k = _it.MaturityList[_i].MaturityDay;
                                    break;
                                }
                            }

                            if (_selectedIndex != -1)
                            {
                                _it.MaturityGroup = _it.MaturityList[_selectedIndex];
                                _it.DueDay = _it.MaturityGroup.MaturityDay;
                            }
                            else
                            {
                                _it.MaturityGroup = _it.MaturityList[_it.MaturityList.Count - 1];
                                _it.DueDay = _it.MaturityGroup.MaturityDay;
                            }
                        }
                    }
                }
                else
                {
                    slip.CalculateDiscounts(false);

                    foreach (NSProductTransaction _it in slip.Items)
                    {
                        // Same due-group selection, limited to free lines that have no group yet.
                        if (_it != null && _it.IsFree && _it.MaturityGroup == null && _it.MaturityList.Count > 0)
                        {
                            _it.MaturityList = _it.MaturityList.OrderBy(o => o.MaturityDay).ToList();
                            int _k = 0;
                            int _selectedIndex = -1;
                            for (int _i = 0; _i < _it.MaturityList.Count; _i++)
                            {
                                if (_it.MaturityList[_i].MaturityDay > _k && _it.MaturityList[_i].MaturityDay >= slip.DueDay)
                                {
                                    _selectedIndex = _i;
                                    _k = _it.MaturityList[_i].MaturityDay;
                                    break;
                                }
                            }

                            if (_selectedIndex != -1)
                            {
                                _it.MaturityGroup = _it.MaturityList[_selectedIndex];
                                _it.DueDay = _it.MaturityGroup.MaturityDay;
                            }
                            else
                            {
                                _it.MaturityGroup = _it.MaturityList[_it.MaturityList.Count - 1];
                                _it.DueDay = _it.MaturityGroup.MaturityDay;
                            }
                        }
                    }
                }

                RefreshTotals();

                // Clears the busy flag and hides the overlay. The apply-discounts button is shown
                // when any discount template has IsApplied false.
                Device.BeginInvokeOnMainThread(() =>
                {
                    _iscalculating = false;
                    btnApplyGiven.IsVisible = slip.DiscountTemplates.FindAll(o => o.IsApplied == false).Count > 0;
                    stackind.IsVisible = false;
                    indicator.IsRunning = false;
                });

                // Free lines created by a discount (FDiscount set) are listed as "* code,name
                // (quantity unit)". When any exist, the product filter under PRFL is marked
                // changed and the list is shown in an alert, so this step needs PRFL to be
                // present.
                msgs = "";
                foreach (NSProductTransaction _ci in slip.Items)
                {
                    if (_ci.IsFree)
                    {
                        if (_ci.FDiscount != null)
                        {
                            msgs += "* " + _ci.Code + "," + _ci.Name + " (" + _ci.Quantity.ToString() + _ci.Unit.Name + ")" + "\r\n";
                        }
                    }
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    if (!string.IsNullOrEmpty(msgs))
                    {
                        (Application.Current.Properties["PRFL"] as npProductFilter).IsChanged = true;
                        DisplayAlert(AppLocalization.LBL_FREE, msgs, AppLocalization.LBL_CLOSE);
                    }
                });
            }
            catch (Exception _ex)
            {
                // Errors from the recalculation are logged under the slip's document kind with an
                // OnAppearing tag and shown. OnAppearing then clears the busy flag and overlay
                // itself.
                ODataService.enumMNo _type = ODataService.enumMNo.OrderSlip;
                //Fatura
                if (slip.Type == enumSlipType.SalesInvoice)
                {
                    _type = ODataService.enumMNo.Invoice;
                }//irsaliye
                else if (slip.Type == enumSlipType.SalesDispatch)
                {
                    _type = ODataService.enumMNo.Waybill;
                }//iade
                else if (slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice || slip.Type == enumSlipType.PurchaseReturnWaybill)
                {
                    _type = ODataService.enumMNo.Return;
                }

                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, _type, slip.CurrAcc.OID, "SLIP.OnAppearing() => " + _ex.Message);
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + _ex.Message });
            }
        }

        /// <summary>
        /// Opens pgDiscountSelection only when no recalculation is running and at least one
        /// discount template is unapplied.
        /// </summary>
        void BtnApplyGiven_Clicked(object sender, EventArgs e)
        {
            if (_iscalculating)
                return;

            if (slip.DiscountTemplates.Where(o => o.IsApplied == false).ToList().Count > 0)
            {
                Navigation.PushAsync(new teltaRia.Pages.pgDiscountSelection());
            }
        }

        /// <summary>
        /// Runs on every appearance, including the return from the signature page and from
        /// pgDiscountSelection, so totals are recalculated each time the page shows.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // A fresh quantity keypad replaces the shared ITKeypad on each appearance.
            // BtUsedPoint_Clicked later switches it to amount mode.
            keypad = new ppKeypad(enumKeypadType.Quantity);
            Application.Current.Properties["ITKeypad"] = keypad;
            // After the signature page, the slip is reloaded from SLIP. Only when SIGNOK is set
            // are SIGN64DATA and SIGNDATA copied into it, with a null entry leaving the field
            // null, and the slip is stored back.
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
            // Busy flag and overlay are set before the awaited refresh. The button stays hidden
            // until RefreshScreen decides. Its handler is attached here and detached in
            // OnDisappearing, so it is not added twice.
            _iscalculating = true;
            btnApplyGiven.IsVisible = false;
            btnApplyGiven.Clicked += BtnApplyGiven_Clicked;
            stackind.IsVisible = true;
            indicator.IsRunning = true;
            await RefreshScreen();

            // After the refresh, with a first spec code and a BTTPOINTURL value, EarnedPoints
            // defaults to the smaller of GrandTotal and HasPoints. A total of 250 with 200 points
            // gives 200.
            if (slip.SpecCode1 != null && !string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("BTTPOINTURL")))
            {
                var _v = AppVALVIVIO.odService.GetSpecCode(slip.SpecCode1.Value);

                if(slip.GrandTotal> slip.HasPoints)
                {
                    slip.EarnedPoints = slip.HasPoints;
                }
                else
                    slip.EarnedPoints = slip.GrandTotal;
            }

            _iscalculating = false;
            stackind.IsVisible = false;
            indicator.IsRunning = false;

        }

        /// <summary>
        /// Drops the keypad field and clears ITKeypad, then detaches the apply-discounts handler
        /// that OnAppearing attached.
        /// </summary>
        protected override void OnDisappearing()
        {
            if (keypad != null)
            {
                keypad.OnDismiss -= (object s, KeypadDismissEvent e) => { };
                keypad = null;
                Application.Current.Properties["ITKeypad"] = null;
            }
            btnApplyGiven.Clicked -= BtnApplyGiven_Clicked;
            base.OnDisappearing();
        }
    }
}
