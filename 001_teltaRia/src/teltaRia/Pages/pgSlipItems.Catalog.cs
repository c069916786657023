/*
 * Adds a catalog cell template and the toolbar handlers to the slip item page. Cells and handlers
 * share the current slip through Application.Current.Properties: the cell reads it under "SLIP",
 * and the report handler writes its parameters under the RP_ keys. When a product is bound to a
 * cell, the cell fills in that product's pending order quantity, barcode and price/VAT, and stores
 * them on the model. The sort sheet changes sortType, marks filterObject as changed and calls
 * RefreshItems. The two menu buttons share one lazily created slide menu and prepare it with a
 * slide type before it is shown.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using ZXing.Mobile;

using teltaRia.Core.Objects;
using teltaRia.Core;
using teltaRia.Core.Helpers;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using Rg.Plugins.Popup.Extensions;
using mobileNSCoreLib.UI;

using Plugin.Media;
using DLToolkit.Forms.Controls;
using Acr.UserDialogs;
using System.Runtime.CompilerServices;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Objects;

namespace teltaRia.Pages
{
    public partial class pgSlipItems : SlideOverKit.MenuContainerPage, INSPage
    {
        /// <summary>
        /// Grid cell for the flow list; from OnBindingContextChanged, each cell's binding context
        /// is expected to be an NSProductTransaction.
        /// </summary>
        public class SlipItemCatalogTemplate : DLToolkit.Forms.Controls.FlowViewCell
        {
            public SlipItemCatalogTemplate()
            {
                // Application.Current.Properties must hold an NSProductSlip under "SLIP" before
                // any cell is built, because HasCustomLineData is read from it below.
                NSProductSlip localSlip = Application.Current.Properties["SLIP"] as NSProductSlip;

                var _img = new Image { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill, Aspect = Aspect.AspectFit};

                var lbl1 = new Label() { Margin = new Thickness(10, 0, 10, 0), TextColor = Color.FromHex("#696969"), FontSize = FontSizeHelper.GetFontSize(NSFontSize.ExtraLarge), VerticalTextAlignment = TextAlignment.Start, HorizontalTextAlignment = TextAlignment.Start };
                var lbl2 = new Label() { TextColor = Color.FromHex("#696969"), FontSize = FontSizeHelper.GetFontSize(NSFontSize.Large), VerticalTextAlignment = TextAlignment.Start, HorizontalTextAlignment = TextAlignment.Start, LineBreakMode = LineBreakMode.TailTruncation };
                var lbl3 = new Label() { Margin = new Thickness(20, 1, 1, 2), TextColor = Color.FromHex("#9797A0"), FontSize = FontSizeHelper.GetFontSize(NSFontSize.Large) };
                var lbl4 = new Label() { Margin = new Thickness(20, 1, 1, 2), TextColor = Color.FromHex("#9797A0"), FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium), FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.CenterAndExpand };
                // Orange badge showing the pending order quantity; its visibility is bound to
                // IsPendingOrderVisible.
                var lblPendingQtyDisplay = new Label() { MinimumWidthRequest = 30, VerticalTextAlignment = TextAlignment.Center, BackgroundColor = Color.FromHex("#EF6C00"), TextColor = Color.White, FontAttributes = FontAttributes.Bold, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Large) };
                var lblFreeDisplay = new Label() { Text = $" {AppLocalization.LBL_FREE} ", VerticalTextAlignment = TextAlignment.Center, BackgroundColor = Color.FromHex("#EF6C00"), TextColor = Color.White, FontAttributes = FontAttributes.Bold, FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)) };

                _img.SetBinding(Image.SourceProperty, "ImageUrl");

                // Text block under the image: the name line, then a row with the free badge,
                // balance and pending badge, then the price or custom line.
                StackLayout _body = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.Transparent,
                    Padding = new Thickness(6, 6, 6, 6),
                    Spacing = 0,
                    Children =
                    {
                        lbl2,

                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding = new Thickness(0, 0, 0, 0),
                            Children =
                            {
                                lblFreeDisplay,
                                lbl3,
                                lblPendingQtyDisplay
                            }
                        },

                        lbl4
                    }
                };

                lbl1.SetBinding(Label.TextProperty, "Label1");
                lbl2.SetBinding(Label.TextProperty, "Label2");
                lbl2.SetBinding(Label.TextColorProperty, "ForeColorFormatted");

                // The binding for the bottom line is chosen once, when the cell is constructed:
                // custom line data when the slip has any, otherwise the single sales price.
                if (localSlip.HasCustomLineData)
                {
                    lbl4.SetBinding(Label.TextProperty, "CustomLineData1");
                }
                else
                {
                    lbl4.SetBinding(Label.TextProperty, "FormattedSalesPriceSingle");
                }
                lbl4.SetBinding(Label.TextColorProperty, "ForeColorFormatted");
                lblPendingQtyDisplay.SetBinding(Label.TextProperty, "PendingOrderQtyFormatted");
                lblPendingQtyDisplay.SetBinding(IsVisibleProperty, "IsPendingOrderVisible");
                lblFreeDisplay.SetBinding(IsVisibleProperty, "IsFree");

                lbl3.SetBinding(Label.TextProperty, "FormattedBalance");
                lbl3.SetBinding(Label.TextColorProperty, "ForeColorFormatted");

                _body.SetBinding(VisualElement.BackgroundColorProperty, "BackColorFormatted");

                // The grid holds only the product image, which the frame stacks above the text
                // block.
                var grid = new Grid { Padding = new Thickness(0, 0, 0, 0), HorizontalOptions = LayoutOptions.FillAndExpand };
                grid.Children.Add(_img);

                var frame = new Frame
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Margin = new Thickness(0, 0, 0, 0),
                    HasShadow = false,
                    BorderColor = Color.Gray,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Content = new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Margin = new Thickness(2, 0, 0, 0),
                        Padding = new Thickness(0, 0, 0, 0),
                        Spacing = 0,
                        Children =
                        {
                            grid,
                            _body
                        }
                    }
                };

                this.Content = frame;
            }

            /// <summary>
            /// Fills in values the cell displays and stores them on the model, so that later
            /// bindings of the same model can skip the service and pricing calls guarded below.
            /// </summary>
            protected override void OnBindingContextChanged()
            {
                NSProductTransaction model = this.BindingContext as NSProductTransaction;
                // A null or non-transaction context, such as when a cell is cleared, skips all
                // lookups.
                if (model == null)
                {
                    base.OnBindingContextChanged();
                    return;
                }
                NSProductSlip slip = Application.Current.Properties["SLIP"] as NSProductSlip;

                // The pending quantity is queried only while it is unset; the dispatch account,
                // when present, replaces the slip's main account in that query.
                if (!model.PendingOrderQty.HasValue)
                {
                    NSCurrAcc currAcc = slip.CurrAcc;
                    if (slip.DispatchCurrAcc != null)
                        currAcc = slip.DispatchCurrAcc;
                    model.PendingOrderQty = AppVALVIVIO.odService.GetProductPendingOrderQty(model.Product, currAcc.OID, model.Unit.OID);
                }

                if (model.Barcode == null)
                {
                    model.Barcode = AppVALVIVIO.odService.GetProductUnitBarcodeAtleasOne(model.Product, model.Unit.OID);
                    // An empty string records that no barcode was found, so the null check above
                    // does not repeat the lookup on later bindings.
                    if (model.Barcode == null)
                        model.Barcode = "";
                }

                // Prices are looked up only for products not yet in the slip, not edited by hand,
                // and still at a zero unit price, so entered or already computed prices are never
                // overwritten here.
                if (!model.IsInSlip && !model.IsPriceModified && model.UnitPrice == 0)
                {
                    ProductPriceAndVAT _result = teltaRia.Core.Helpers.ConditionHelper.GetProductPrice(model, slip);

                    model.VAT = _result.VAT;
                    model.IsVATIncluded = _result.IsVATInc;

                    // The condition result gives one price plus a flag; the other price is derived
                    // with the factor (VAT + 100) / 100, dividing when the given price includes
                    // VAT and multiplying when it does not.
                    if (model.IsVATIncluded)
                    {
                        model.VATPrice = _result.Price;
                        model.UnitPrice = Convert.ToDouble(model.VATPrice) / ((model.VAT + 100) / 100);
                    }
                    else
                    {
                        model.UnitPrice = _result.Price;
                        model.VATPrice = Convert.ToDouble(model.UnitPrice) * ((model.VAT + 100) / 100);
                    }

                    // A discountless price condition clears every discount line of the product and
                    // flags each one as modified.
                    if (_result.Discountless)
                    {

                        foreach (NSProductDiscountLine discountLine in model.DiscountLines)
                        {
                            discountLine.Rate = 0;
                            discountLine.GivenLimit = null;
                            discountLine.Discount = null;
                            discountLine.Given = null;
                            discountLine.IsModified = true;
                        }
                    }
                }

                // Base is called last, after the model has been filled in, so the child views take
                // the context with these values already set.
                base.OnBindingContextChanged();
            }
        }


        /// <summary>
        /// Shows an action sheet of sort orders; every option sets sortType, flags filterObject as
        /// changed and calls RefreshItems.
        /// </summary>
        void BtnSortClicked(object sender, EventArgs e)
        {
            ActionSheetConfig _config = new ActionSheetConfig();
            _config.SetTitle(null);

            _config.SetCancel(AppLocalization.BTN_CANCEL.ToUpper());

            
            _config.Add(AppLocalization.LBL_BYCODE.ToUpper(), () =>
            {
                sortType = enumProductListSort.byCode;
                filterObject.IsChanged = true;
                RefreshItems();
            });

            _config.Add(AppLocalization.LBL_BYNAME, () =>
            {
                sortType = enumProductListSort.byName;
                filterObject.IsChanged = true;
                RefreshItems();
            });

            _config.Add(AppLocalization.LBL_BYCAT, () =>
            {
                sortType = enumProductListSort.byCategory;
                filterObject.IsChanged = true;
                RefreshItems();
            });

            // The plain price label maps to descending price, and only the label marked ascending
            // maps to ascending price.
            _config.Add(AppLocalization.LBL_BYPRICE, () =>
            {
                sortType = enumProductListSort.byPriceDesc;
                filterObject.IsChanged = true;
                RefreshItems();
            });

            _config.Add(AppLocalization.LBL_BYPRICEASC, () =>
            {
                sortType = enumProductListSort.byPrice;
                filterObject.IsChanged = true;
                RefreshItems();
            });

            _config.Add(AppLocalization.LBL_NONE, () =>
            {
                sortType = enumProductListSort.None;
                filterObject.IsChanged = true;
                RefreshItems();
            });

            // The sheet is shown without waiting; the chosen option's action runs later, when the
            // user picks it.
            UserDialogs.Instance.ActionSheet(_config);
        }

        /// <summary>
        /// Toggles the slide menu: closes it if shown, otherwise prepares the conditions view and
        /// opens it.
        /// </summary>
        async void btnPopup_Click(object sender, EventArgs e)
        {
            bool _isOpen = SlideMenu.IsShown;

            if (!_isOpen)
            {
                // One menu view is created on first use and reused, including by the product tree
                // button.
                if (slideMenuView == null)
                    slideMenuView = new pgSlipItemSlideMenu(this);

                slideMenuView.BeforeShow(SlipItemSlideType.Conditions, null);

                ShowMenuAction?.Invoke();
            }
            else
            {
                HideMenuAction?.Invoke();
            }
        }
        
        
        /// <summary>
        /// ProductTree slide MENU
        /// </summary>
		void btnFirst_Clicked(object sender, EventArgs e)
        {
            // Same toggle as the conditions button, but prepares the shared slide menu with the
            // product tree view.
            bool _isOpen = SlideMenu.IsShown;

            if (!_isOpen)
            {
                if (slideMenuView == null)
                    slideMenuView = new pgSlipItemSlideMenu(this);

                slideMenuView.BeforeShow(SlipItemSlideType.ProductTree, null);

                ShowMenuAction?.Invoke();
            }
            else
            {
                HideMenuAction?.Invoke();
            }
        }


        /// <summary>
        /// Forces a full garbage collection before opening the optional campaign page; the
        /// navigation is started without being awaited.
        /// </summary>
        async void btnPopupOptional_Click(object sender, EventArgs e)
        {
            GC.Collect(GC.MaxGeneration);
            Navigation.PushAsync(new pgOptionalCampaign());
        }

        /// <summary>
        /// Opens the slip items report for the slip being edited, passing its parameters through
        /// application properties.
        /// </summary>
        public void btnReport_Clicked(object sender, EventArgs e)
        {
            // The report receives an empty slip id, a description made of the account code and
            // name joined by a comma, and the prefix "X".
            Application.Current.Properties["RP_SLIPID"] = "";
            Application.Current.Properties["RP_SLIP_DESC"] = this.slip.CurrAcc.Code + "," + this.slip.CurrAcc.Name;
            Application.Current.Properties["RP_SLIP_TBPRF"] = "X";

            try
            {
                // Items are added to the slip and totals recalculated before navigating, so the
                // report shows the entries and totals currently on screen.
                this.AddItemsToSlipSilent();

                this.slip.CalculateSlipTotals(false);
                Navigation.PushAsync(new pgReportView(enumReport.SlipItems));
            }
            catch (Exception _ex)
            {
                // HideLoading gets its own try so that a failure there cannot stop the original
                // error from reaching OnNotify.
                try
                {
                    UserDialogs.Instance.HideLoading();
                }
                catch { }
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = _ex.Message });
            }
        }
    }

}
