/*
 * Shows and edits one product line of the slip stored under
 * Application.Current.Properties["SLIP"]. The constructor builds the whole form in code once and
 * binds each control by property name. SetBindingContext then loads a transaction, recalculates
 * its price, discounts and maturity, and makes it the BindingContext. Taps on the quantity, price
 * and discount fields open ppKeypad popups, and their OnDismiss handlers write the typed value
 * back to the transaction in pd and recalculate it or the whole slip. The remove button deletes
 * the line, or its whole campaign set, and asks the owning pgWMSSlipItems page to refresh. The
 * slip, the discount type list "IDFS" and the "UNTACCS" flag must already be in the application
 * properties when the constructor runs.
 */
using Acr.UserDialogs;
using DLToolkit.Forms.Controls;
using mobileNSCoreLib;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;

namespace teltaRia.Pages
{
    /// <summary>
    /// Form view hosted by a pgWMSSlipItems page; the same instance serves successive lines through
    /// SetBindingContext, while its controls and bindings are created only once, in the
    /// constructor.
    /// </summary>
    public class pgWMSSlipItemDetail : ContentView
    {
        /// <summary>
        /// Re-entrancy flag for SetBindingContext: a call that arrives while an earlier one is
        /// still awaiting returns at once and does not load the new line.
        /// </summary>
        private bool _isbusy = false;

        /// <summary>
        /// Transaction being edited, replaced by SetBindingContext; the keypad handlers and the
        /// remove button read and write this object, so they act on the line loaded last.
        /// </summary>
        private NSProductTransaction pd;

        /// <summary>
        /// Transparent buttons placed over the quantity entries in the same grid cell; because each
        /// is added after its entry it lies on top and takes the tap, so a keypad popup opens
        /// instead of the soft keyboard.
        /// </summary>
        Xamarin.Forms.Button btQuantity, btQuantityfree;

        Entry edtQuantiy;
        Entry edtQuantiyfree;

        /// <summary>
        /// Unit picker bound to Units and Unit; changing the selection reprices the line unless its
        /// price was typed by hand.
        /// </summary>
        Xamarin.Forms.Picker btnUnit;

        /// <summary>
        /// Title above the price field; SetBindingContext resets its text and color, then appends
        /// the min and max of each price-limit discount line.
        /// </summary>
        Xamarin.Forms.Label lblprice;

        Xamarin.Forms.Image imgBarcode;

        /// <summary>
        /// Maturity picker bound to MaturityList and MaturityGroup, and a return reason picker
        /// filled from rlist.
        /// </summary>
        Xamarin.Forms.Picker btnMaturity, btnReason;
        Xamarin.Forms.Switch swFree;

        /// <summary>
        /// Due day entry; SetBindingContext enables it only when the line has no maturity list, so
        /// a day is typed by hand only where there is nothing to pick.
        /// </summary>
        Xamarin.Forms.Entry edtDueDay;

        /// <summary>
        /// Row holding the free quantity entry; whether it shows depends on the slip type,
        /// parameter P0899 and, for lines already in the slip, the IsFree flag.
        /// </summary>
        StackLayout lyFreeRow;

        /// <summary>
        /// One slot per discount type in "IDFS", in the same order, holding null where the type's
        /// state parameter is "03" and no row was built; slot i therefore lines up with
        /// DiscountLines[i] and with Dis(i+1), which SetBindingContext relies on when it styles the
        /// labels.
        /// </summary>
        List<Label> discountLabels = new List<Label>();

        /// <summary>
        /// Owning list page, used to confirm deletion, post warnings and reload the item list.
        /// </summary>
        pgWMSSlipItems pageSlipItems;

        /// <summary>
        /// Cached popups for quantity, free quantity and price, created on first tap and reused
        /// after that; the discount keypad is built anew on each tap in Btnt_Clicked.
        /// </summary>
        teltaRia.Pages.Popups.ppKeypad keypadq, keypadqfree, keypadp;

        /// <summary>
        /// Semi-transparent overlay with a spinner, shown over the form while SetBindingContext
        /// runs.
        /// </summary>
        public StackLayout stackind;
        public ActivityIndicator indicator;

        /// <summary>
        /// Return reasons loaded once in the constructor; they feed the reason picker and the
        /// default reason lookup.
        /// </summary>
        List<NSReturnReason> rlist;

        /// <summary>
        /// Exposes the same flag that SetBindingContext uses as its guard, so setting it to true
        /// from outside makes later SetBindingContext calls return without loading.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return _isbusy;
            }

            set
            {
                _isbusy = value;
            }
        }
        /// <summary>
        /// Prepares a line that is not yet in the slip. Unless the price was typed by hand, it
        /// takes price and VAT from ConditionHelper.GetProductPrice, derives the other price
        /// through (VAT + 100) / 100, and clears every discount line when the price is
        /// discountless. It then recomputes the item's discounts, sorts the maturities by day and
        /// chooses a maturity group.
        /// </summary>
        private async Task CalcItem(NSProductTransaction productTransaction)
        {
            // Short yield before the work so that the busy overlay made visible by the caller can
            // render; ConfigureAwait(true) keeps the rest on the captured UI context, where the
            // bound properties are changed.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(true);

            // Kept so that the same selection can be found again after MaturityList is replaced by
            // a sorted copy.
            MaturityGroupItem _oldMatItem = productTransaction.MaturityGroup;
            NSProductSlip _slip = Application.Current.Properties["SLIP"] as NSProductSlip;
            // A price the user typed (IsPriceModified) is kept; only automatic prices are looked
            // up again.
            if (!productTransaction.IsPriceModified)
            {
                ProductPriceAndVAT _pv = teltaRia.Core.Helpers.ConditionHelper.GetProductPrice(productTransaction, _slip);

                productTransaction.VAT = _pv.VAT;
                productTransaction.IsVATIncluded = _pv.IsVATInc;

                // When the looked-up price includes VAT, VATPrice takes it as given and UnitPrice
                // is divided out of it; otherwise UnitPrice takes it and VATPrice is multiplied
                // up, so both fields are set either way.
                if (productTransaction.IsVATIncluded)
                {
                    productTransaction.VATPrice = _pv.Price;
                    productTransaction.UnitPrice = (Convert.ToDouble(productTransaction.VATPrice) / ((productTransaction.VAT + 100) / 100));
                }
                else
                {
                    productTransaction.UnitPrice = _pv.Price;
                    productTransaction.VATPrice = (Convert.ToDouble(productTransaction.UnitPrice) * ((productTransaction.VAT + 100) / 100));
                }
                // A discountless price wipes every discount line's rate, limit, amount and given
                // value and flags each line modified, so the CalcItemDiscount that follows starts
                // from no discount.
                if (_pv.Discountless)
                {
                    foreach (NSProductDiscountLine _pdis in productTransaction.DiscountLines)
                    {
                        _pdis.Rate = 0;
                        _pdis.GivenLimit = null;
                        _pdis.Discount = null;
                        _pdis.Given = null;

                        _pdis.IsModified = true;
                    }
                }
            }

            // Discounts are computed only after the price above has been settled.
            productTransaction.CalcItemDiscount();
            // OrderBy and ToList build a new list in ascending MaturityDay, and the default choice
            // below depends on that order.
            productTransaction.MaturityList = productTransaction.MaturityList.OrderBy(o => o.MaturityDay).ToList();
            // Reselects by MaturityDay rather than by reference, so the selected group is an
            // element of the new list that the picker is bound to.
            if (_oldMatItem != null)
            {
                for (int i = 0; i < productTransaction.MaturityList.Count; i++)
                {
                    if (productTransaction.MaturityList[i].MaturityDay == _oldMatItem.MaturityDay)
                    {
                        productTransaction.MaturityGroup = productTransaction.MaturityList[i];
                        break;
                    }
                }
            }

            // A line not in the slip with zero quantity has its maturity chosen again even if one
            // is already set; the block below runs in that case or when no group is selected.
            bool _fixmaturyday = false;
            if (!productTransaction.IsInSlip && productTransaction.Quantity == 0)
            {
                _fixmaturyday = true;
            }
            if (productTransaction.MaturityGroup == null || (_fixmaturyday)) // Eğer vade seçilmemişse ya da miktar 0'sa
            {
                // Picks the first maturity whose day is above 0 and at least the slip's DueDay, or
                // else the longest one. With days [0, 30, 60]: slip DueDay 45 gives 60; DueDay 0
                // gives 30, because day 0 fails the above-zero test; DueDay 90 matches nothing and
                // falls back to 60. An empty list leaves MaturityGroup as it was.
                if (productTransaction.MaturityList.Count > 0)
                {
                    int _sday = 0;
                    int _da = -1;
                    for (int i = 0; i < productTransaction.MaturityList.Count; i++)
                    {
                        if (productTransaction.MaturityList[i].MaturityDay > _sday
                            && productTransaction.MaturityList[i].MaturityDay >= _slip.DueDay)
                        {
                            _da = i;
                            _sday = productTransaction.MaturityList[i].MaturityDay;
                            break;
                        }
                    }

                    if (_da != -1)
                    {
                        productTransaction.MaturityGroup = productTransaction.MaturityList[_da];
                        // DueDay follows the chosen group, so the due day entry shows the same
                        // number.
                        productTransaction.DueDay = productTransaction.MaturityGroup.MaturityDay;
                    }
                    else
                    {
                        productTransaction.MaturityGroup = productTransaction.MaturityList[productTransaction.MaturityList.Count - 1];
                        productTransaction.DueDay = productTransaction.MaturityGroup.MaturityDay;
                    }
                }
            }
        }

        /// <summary>
        /// Prepares a line already in the slip. Its price is not looked up again, and discounts are
        /// recalculated through the slip's CalculateDiscounts rather than the line's
        /// CalcItemDiscount used in CalcItem. The maturities are then sorted and the previous
        /// choice is found again by day.
        /// </summary>
        private async Task CalcInSlipItem(NSProductTransaction productTransaction, NSProductSlip slip)
        {
            // ConfigureAwait(false) lets the rest of this method run off the UI context; the
            // caller resumes with ConfigureAwait(true), so SetBindingContext carries on on the UI
            // context.
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);

            MaturityGroupItem _oldMatItem = productTransaction.MaturityGroup;
            slip.CalculateDiscounts(true);
            productTransaction.MaturityList = productTransaction.MaturityList.OrderBy(o => o.MaturityDay).ToList();
            if (_oldMatItem != null)
            {
                for (int i = 0; i < productTransaction.MaturityList.Count; i++)
                {
                    if (productTransaction.MaturityList[i].MaturityDay == _oldMatItem.MaturityDay)
                    {
                        productTransaction.MaturityGroup = productTransaction.MaturityList[i];
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Loads a transaction into the form. It runs the matching calculation, sets control states
        /// from the line and the application properties, labels discount and price limits, zeroes
        /// the discounts of free lines, fills a default return reason and finally assigns
        /// BindingContext. An exception is reported through NSApplication.OnNotify. Because the
        /// method is async void, callers cannot await it, and a call made while one is running is
        /// dropped.
        /// </summary>
        public async void SetBindingContext(NSProductTransaction productTransaction)
        {
            if (_isbusy)
            {
                return;
            }
            // Set before the first await, so a call that arrives during the calculation is turned
            // away by the check above.
            _isbusy = true;

            NSProductSlip _slip = Application.Current.Properties["SLIP"] as NSProductSlip;

            // The overlay is shown before the await so that it is visible while the calculation
            // yields.
            stackind.IsVisible = true;
            indicator.IsRunning = true;

            try
            {
                // pd is replaced first, so the keypad handlers act on the new line from here on.
                pd = productTransaction;
                pd.IsInEditMode = true;

                // Lines not in the slip get a fresh price and a default maturity; lines already in
                // the slip keep their price and only have discounts recalculated across the slip.
                if (!pd.IsInSlip)
                {
                    await CalcItem(pd).ConfigureAwait(true);
                }
                else
                {
                    if (pd.IsInSlip)
                    {
                        await CalcInSlipItem(pd, _slip).ConfigureAwait(true);

                        // With P0899 set, a line already in the slip shows the free quantity row
                        // only while it is not flagged free.
                        if (ParamHelper.GetBoolParameterValue("P0899"))
                        {
                            lyFreeRow.IsVisible = !pd.IsFree;
                        }
                    }
                }

                // The picker is shown only when maturities exist, and the due day entry is enabled
                // only when none exist.
                btnMaturity.IsVisible = pd.MaturityList.Count() > 0;
                edtDueDay.IsEnabled = pd.MaturityList.Count == 0;

                // A line tied to an optional campaign has its quantity button and unit picker
                // disabled; otherwise the picker follows the "UNTACCS" property converted to bool.
                btQuantity.IsEnabled = !pd.OptionalCampaign.HasValue;

                btnUnit.IsEnabled = System.Convert.ToBoolean(Application.Current.Properties["UNTACCS"]);
                if (pd.OptionalCampaign.HasValue)
                {
                    btnUnit.IsEnabled = false;
                }

                // Resets each discount title to its code in normal style before the limit pass
                // below, which appends with +=; without this reset, the suffixes would pile up
                // each time a line is loaded. The reset runs only when there is one slot per
                // discount type, and null slots are skipped.
                List<npDiscountType> _dlist = Application.Current.Properties["IDFS"] as List<npDiscountType>;
                if (_dlist.Count == this.discountLabels.Count)
                {
                    for (int i = 0; i < _dlist.Count; i++)
                    {
                        if (discountLabels[i] != null)
                        {
                            this.discountLabels[i].TextColor = Colors.MediumGrey;
                            this.discountLabels[i].FontAttributes = FontAttributes.None;
                            this.discountLabels[i].Text = _dlist[i].Code;
                        }
                    }
                }

                // Same reset for the price title. Then every discount line with a price limit
                // appends "(Min:x Max:y)" with at most three decimals, so limits 9.5 and 12 give
                // "(Min:9.5 Max:12)" and a null limit prints as empty. The text turns light red
                // when UnitPrice is below Limit1 or above Limit2; a null bound never triggers the
                // color.
                lblprice.TextColor = Colors.MediumGrey;
                lblprice.FontAttributes = FontAttributes.None;
                lblprice.Text = AppLocalization.LBL_PRICE;
                for (int i = 0; i < pd.DiscountLines.Count; i++)
                {
                    if (pd.DiscountLines[i].GivenLimit.HasValue && pd.DiscountLines[i].GivenType == enumGivenType.PriceLimit)
                    {
                        if ((((pd.UnitPrice < pd.DiscountLines[i].Limit1) && (pd.DiscountLines[i].Limit1 != null))
                            || (((pd.UnitPrice > pd.DiscountLines[i].Limit2) && ((pd.DiscountLines[i].Limit2 != null))))))
                        {
                            lblprice.TextColor = Color.FromHex("#EF9A9A");
                        }
                        lblprice.FontAttributes = FontAttributes.Bold;
                        lblprice.Text += "(Min:" + string.Format("{0:0.###}", pd.DiscountLines[i].Limit1) + " Max:" + string.Format("{0:0.###}", pd.DiscountLines[i].Limit2) + ")";
                    }
                }

                // Discount-limit lines mark their own label in the same way, comparing the line's
                // Rate with its limits; this pass runs only when labels and discount lines match
                // in number, so index i names the same discount in both.
                if (this.discountLabels.Count == pd.DiscountLines.Count)
                {
                    for (int i = 0; i < pd.DiscountLines.Count; i++)
                    {
                        if (discountLabels[i] != null)
                        {
                            if (pd.DiscountLines[i].GivenLimit.HasValue && pd.DiscountLines[i].GivenType == enumGivenType.DiscountLimit)
                            {
                                if ((((pd.DiscountLines[i].Rate < pd.DiscountLines[i].Limit1) && (pd.DiscountLines[i].Limit1 != null)) || (((pd.DiscountLines[i].Rate > pd.DiscountLines[i].Limit2) && ((pd.DiscountLines[i].Limit2 != null))))))
                                {
                                    discountLabels[i].TextColor = Color.FromHex("#EF9A9A");
                                }
                                discountLabels[i].FontAttributes = FontAttributes.Bold;
                                discountLabels[i].Text += "(Min:" + string.Format("{0:0.###}", pd.DiscountLines[i].Limit1) + " Max:" + string.Format("{0:0.###}", pd.DiscountLines[i].Limit2) + ")";
                            }
                        }
                    }
                }

                // For a free line, each of Dis1 to Dis9 that is not exactly 100 is zeroed. For
                // example, Dis1 at 15 becomes 0 while Dis2 at 100 stays; Dis10 is not touched.
                if (pd.IsFree)
                {
                    if (pd.Dis1 != 100)
                    {
                        pd.Dis1 = 0;
                    }
                    if (pd.Dis2 != 100)
                    {
                        pd.Dis2 = 0;
                    }
                    if (pd.Dis3 != 100)
                    {
                        pd.Dis3 = 0;
                    }
                    if (pd.Dis4 != 100)
                    {
                        pd.Dis4 = 0;
                    }
                    if (pd.Dis5 != 100)
                    {
                        pd.Dis5 = 0;
                    }
                    if (pd.Dis6 != 100)
                    {
                        pd.Dis6 = 0;
                    }
                    if (pd.Dis7 != 100)
                    {
                        pd.Dis7 = 0;
                    }
                    if (pd.Dis8 != 100)
                    {
                        pd.Dis8 = 0;
                    }
                    if (pd.Dis9 != 100)
                    {
                        pd.Dis9 = 0;
                    }

                }

                pd.Dis1 = pd.Dis1; // Just to Updade Binding
                pd.Dis2 = pd.Dis2; // Just to Updade Binding
                pd.Dis3 = pd.Dis3; // Just to Updade Binding
                pd.Dis4 = pd.Dis4; // Just to Updade Binding
                pd.Dis5 = pd.Dis5; // Just to Updade Binding
                pd.Dis6 = pd.Dis6; // Just to Updade Binding
                pd.Dis7 = pd.Dis7; // Just to Updade Binding
                pd.Dis8 = pd.Dis8; // Just to Updade Binding
                pd.Dis9 = pd.Dis9;
                pd.UnitPrice = pd.UnitPrice;

                // Captured before BindingContext changes and the slip totals are recalculated,
                // then written back afterwards, so UnitPrice ends with the value held here
                // whatever those steps do to it.
                double _oldprice = pd.UnitPrice;

                pd.MaturityGroup = pd.MaturityGroup; // Just to Updade Binding

                // For sales return slips, a line without a reason gets the reason whose Code
                // equals parameter P0340. An empty parameter or no match leaves Reason null, and
                // any exception here is swallowed so that the load goes on.
                try
                {
                    if (_slip.Type == enumSlipType.SalesReturnDispatch
                        || _slip.Type == enumSlipType.SalesReturnInvoice)
                    {
                        if (pd.Reason == null)
                        {
                            string _reasonC = ParamHelper.GetStringParameterValue("P0340");

                            if (!string.IsNullOrEmpty(_reasonC))
                            {
                                pd.Reason = rlist.Find(x => x.Code == _reasonC);
                            }
                        }
                    }
                }
                catch
                {

                }

                // Assigned after all recalculation, so the bound controls read the final values.
                BindingContext = pd;

                // Slip totals are refreshed only for lines already in the slip.
                if (pd.IsInSlip) { _slip.CalculateSlipTotals(false); }

                pd.UnitPrice = _oldprice; // Just to Updade Binding

                // The bindings are set again so that the picker reads the MaturityList instance
                // that CalcItem or CalcInSlipItem put in place of the old one, together with the
                // chosen group.
                btnMaturity.SetBinding(Picker.ItemsSourceProperty, "MaturityList");
                btnMaturity.SetBinding(Picker.SelectedItemProperty, "MaturityGroup");

                // Any value stored under "WMSOITMS" disables the quantity entry and its button for
                // the loaded line.
                if (Application.Current.Properties["WMSOITMS"] != null)
                {
                    btQuantity.IsEnabled = false;
                    edtQuantiy.IsEnabled = false;
                }

                // The barcode image is generated at 360 by 240 through the IGenerateBarcode
                // dependency service; a line without a barcode leaves imgBarcode.Source as it was.
                if (!string.IsNullOrEmpty(pd.Barcode))
                {
                    Stream _s = DependencyService.Get<IGenerateBarcode>().ConvertImageStream(pd.Barcode, 360, 240);
                    imgBarcode.Source = ImageSource.FromStream(() => _s);
                }
            }
            catch (Exception ex)
            {
                (Application.Current as NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                {
                    Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                    Data = ex.Message
                });

            }

            // Reached after success or after a caught exception, so the overlay is hidden and the
            // busy flag cleared in both cases.
            stackind.IsVisible = false;
            indicator.IsRunning = false;

            _isbusy = false;
        }
        /// <summary>
        /// Builds the form once. It reads the slip from the application properties to decide which
        /// sections exist, which fields are editable and whether the price binds to VATPrice or
        /// UnitPrice. Those choices stay fixed for this instance even if a later slip has another
        /// type or VAT setting. Return reasons are fetched from AppVALVIVIO.odService here.
        /// </summary>
        public pgWMSSlipItemDetail(pgWMSSlipItems slipItemsPage)
        {
            pageSlipItems = slipItemsPage;

            rlist = AppVALVIVIO.odService.GetReturnReasons();

            NSProductSlip _slip = Application.Current.Properties["SLIP"] as NSProductSlip;


            // Local styles shared by the rows: vertical stacks with no spacing, grey
            // bottom-aligned titles, entries that fill the row, and borderless transparent buttons
            // used as tap overlays.
            Style _DetailStackStyle = new Style(typeof(StackLayout))
            {
                Setters = {
                    new Setter{Property=StackLayout.OrientationProperty, Value=StackOrientation.Vertical },
                    new Setter{Property=StackLayout.HorizontalOptionsProperty, Value=LayoutOptions.FillAndExpand },
                    new Setter{Property=StackLayout.SpacingProperty, Value=0 }
                }
            };

            Style _DetailEntriesTitleStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter{Property=Label.HorizontalOptionsProperty, Value=LayoutOptions.FillAndExpand },
                    new Setter{Property=Label.VerticalOptionsProperty, Value=LayoutOptions.FillAndExpand },
                    new Setter{Property=Label.TextColorProperty, Value=Colors.MediumGrey },
                    new Setter{Property=Label.VerticalTextAlignmentProperty, Value=TextAlignment.End },
                    new Setter{Property=Label.MarginProperty, Value=new Thickness(0,0,0,0) }
                }
            };

            Style _DetailEntriesStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter{Property=Label.HorizontalOptionsProperty, Value=LayoutOptions.FillAndExpand },
                    new Setter{Property=Label.VerticalOptionsProperty, Value=LayoutOptions.FillAndExpand },
                }
            };

            Style _DetailButtonStyle = new Style(typeof(Xamarin.Forms.Button))
            {
                Setters = {
                    new Setter{Property=Xamarin.Forms.Button.BackgroundColorProperty, Value=Color.Transparent },
                    new Setter{Property=Xamarin.Forms.Button.HorizontalOptionsProperty, Value=LayoutOptions.FillAndExpand },
                    new Setter{Property=Xamarin.Forms.Button.VerticalOptionsProperty, Value=LayoutOptions.FillAndExpand },
                    new Setter{Property=Xamarin.Forms.Button.BorderWidthProperty, Value=0 },
                    new Setter{Property=Xamarin.Forms.Button.BorderColorProperty, Value=Color.White }
                }
            };

            Label lblItemName1 = new Label
            {
                FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Micro),
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromHex("#696969")
            };


            Label lblItemCode = new Label
            {
                FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Large),
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromHex("#696969")
            };

            // The entry and the transparent button share one grid cell; the button, added second,
            // lies on top and opens the keypad, while the entry displays the bound Quantity.
            edtQuantiy = new Entry { WidthRequest = 75, Keyboard = Keyboard.Numeric };
            btQuantity = new Xamarin.Forms.Button { WidthRequest = 75, Style = _DetailButtonStyle };
            btQuantity.Clicked += BtQuantity_Clicked;
            Grid _gridquantity = new Grid() { Padding = new Thickness(0, 0, 0, 0), WidthRequest = 75 };
            _gridquantity.Children.Add(edtQuantiy);
            _gridquantity.Children.Add(btQuantity);

            edtQuantiyfree = new Entry { WidthRequest = 75, Keyboard = Keyboard.Numeric };
            btQuantityfree = new Xamarin.Forms.Button { WidthRequest = 75, Style = _DetailButtonStyle };
            btQuantityfree.Clicked += BtQuantityFree_Clicked;
            Grid _gridquantityfree = new Grid() { Padding = new Thickness(0, 0, 0, 0), WidthRequest = 75 };
            _gridquantityfree.Children.Add(edtQuantiyfree);
            _gridquantityfree.Children.Add(btQuantityfree);

            // The unit picker starts enabled according to "UNTACCS"; when it is disabled here it
            // also gets a light blue background, which SetBindingContext does not change later.
            btnUnit = new Xamarin.Forms.Picker
            {
                Style = Styles.PickerStyle,
                WidthRequest = 70
            };

            btnUnit.IsEnabled = System.Convert.ToBoolean(Application.Current.Properties["UNTACCS"]);

            if (!btnUnit.IsEnabled)
            {
                this.btnUnit.BackgroundColor = Color.FromHex("#BBDEFB");
            }

            // Button shown next to the free quantity; it is created disabled and has no handler.
            Xamarin.Forms.Button _btnXQ = new Xamarin.Forms.Button { Style = Styles.ButtonStyleThemeOrange, Text = "BDL" };
            _btnXQ.IsEnabled = false;

            this.imgBarcode = new Image();

            // The price entry is editable according to the sales order parameter or the
            // invoice/waybill parameter, depending on the slip type. Its overlay button copies
            // that enabled state, so a read-only price opens no keypad.
            Entry _edtPrice = new Entry { Style = _DetailEntriesStyle, Keyboard = Keyboard.Numeric, IsEnabled = ParamHelper.GetBoolParameterValue(_slip.Type == enumSlipType.SalesOrder ? ParamHelper.PRM_ORDERSLIPEDITPRICE : ParamHelper.PRM_INVWYBILLEDITPRICE) };

            Xamarin.Forms.Button _btnPX = new Xamarin.Forms.Button { Style = _DetailButtonStyle, IsEnabled = _edtPrice.IsEnabled };
            _btnPX.Clicked += BtPrice_Clicked;

            Grid _gridPrice = new Grid() { Padding = new Thickness(0, 0, 0, 0), HorizontalOptions = LayoutOptions.FillAndExpand };
            _gridPrice.Children.Add(_edtPrice);
            _gridPrice.Children.Add(_btnPX);

            lblprice = new Label() { Text = AppLocalization.LBL_PRICE, Style = _DetailEntriesTitleStyle };

            // The due day entry follows the same sales order versus invoice/waybill split;
            // SetBindingContext later sets IsEnabled again from the maturity list.
            Entry _edtDueDay = new Entry { Style = _DetailEntriesStyle, Keyboard = Keyboard.Numeric, IsEnabled = ParamHelper.GetBoolParameterValue(_slip.Type == enumSlipType.SalesOrder ? ParamHelper.PRM_ORDERSLIPDUEDAY : ParamHelper.PRM_INVWYBILLDUEDAY) };

            edtDueDay = _edtDueDay;

            Xamarin.Forms.Label _lblSPrice = new Xamarin.Forms.Label { TextColor = Color.White, FontAttributes = FontAttributes.Bold };
            Xamarin.Forms.Label _lblBPrice = new Xamarin.Forms.Label { TextColor = Color.White, FontAttributes = FontAttributes.Bold };

            btnMaturity = new Xamarin.Forms.Picker
            {
                Style = Styles.PickerStyle,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                MinimumWidthRequest = 50
            };

            btnReason = new Xamarin.Forms.Picker
            {
                Style = Styles.PickerStyle,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                MinimumWidthRequest = 50
            };

            Xamarin.Forms.Label lblDcText = new Xamarin.Forms.Label { TextColor = Color.White, FontAttributes = FontAttributes.Bold };
            Xamarin.Forms.Label lblDcText2 = new Xamarin.Forms.Label { TextColor = Color.White, FontAttributes = FontAttributes.Bold };
            Xamarin.Forms.Label lblDcText3 = new Xamarin.Forms.Label { TextColor = Color.White, FontAttributes = FontAttributes.Bold };
            Xamarin.Forms.Label lblDcText4 = new Xamarin.Forms.Label { TextColor = Color.White, FontAttributes = FontAttributes.Bold };

            swFree = new Switch { };

            Xamarin.Forms.Button btRemove = new Xamarin.Forms.Button
            {
                Text = AppLocalization.BTN_REMOVE,
                Style = Styles.ButtonStyleThemeRed
            };
            // Remove is visible only for lines already in the slip, through the IsInSlip binding.
            btRemove.Clicked += BtRemove_Clicked;
            btRemove.SetBinding(Xamarin.Forms.Button.IsVisibleProperty, "IsInSlip");

            lblDcText.SetBinding(Label.TextProperty, "FormattedVATRate");
            lblDcText2.SetBinding(Label.TextProperty, "FormattedUnit1");
            lblDcText3.SetBinding(Label.TextProperty, "FormattedUnit2");
            lblDcText4.SetBinding(Label.TextProperty, "FormattedUnit3");

            lblItemCode.SetBinding(Label.TextProperty, "Label1");
            lblItemName1.SetBinding(Label.TextProperty, "Name");

            // The price entry shows the gross VATPrice when the slip includes VAT and the net
            // UnitPrice otherwise; the choice is made once, here.
            if (_slip.IsVATIncluded)
            {
                _edtPrice.SetBinding(Entry.TextProperty, "VATPrice");
            }
            else
            {
                _edtPrice.SetBinding(Entry.TextProperty, "UnitPrice");
            }

            edtQuantiy.SetBinding(Entry.TextProperty, "Quantity");
            swFree.SetBinding(Switch.IsToggledProperty, "IsFree");
            // Quantity and free quantity controls share the CanEditQuantity binding, so both lock
            // together.
            btQuantity.SetBinding(Xamarin.Forms.Button.IsEnabledProperty, "CanEditQuantity");
            edtQuantiy.SetBinding(Entry.IsEnabledProperty, "CanEditQuantity");

            edtQuantiyfree.SetBinding(Entry.TextProperty, "QuantityFree");
            btQuantityfree.SetBinding(Xamarin.Forms.Button.IsEnabledProperty, "CanEditQuantity");
            edtQuantiyfree.SetBinding(Entry.IsEnabledProperty, "CanEditQuantity");

            edtDueDay.SetBinding(Entry.TextProperty, "DueDay");
            btnUnit.SetBinding(Xamarin.Forms.Picker.ItemsSourceProperty, "Units");
            btnUnit.SetBinding(Xamarin.Forms.Picker.SelectedItemProperty, "Unit");
            btnUnit.ItemDisplayBinding = new Binding("Name");
            btnUnit.SelectedIndexChanged += BtnUnit_SelectedIndexChanged;

            btnMaturity.SetBinding(Picker.ItemsSourceProperty, "MaturityList");
            btnMaturity.SetBinding(Picker.SelectedItemProperty, "MaturityGroup");
            btnMaturity.ItemDisplayBinding = new Binding("Name");

            _lblSPrice.SetBinding(Label.TextProperty, "FormattedSalesPrice");
            _lblBPrice.SetBinding(Label.TextProperty, "FormattedBasePrice");

            // Reasons come from the list loaded above rather than from a binding, so every line
            // offers the same set.
            btnReason.ItemsSource = rlist;
            btnReason.SetBinding(Picker.SelectedItemProperty, "Reason");
            btnReason.ItemDisplayBinding = new Binding("Name");

            // Discount rows are built only for slip types outside the five excluded below. For
            // those excluded types, discountLabels stays empty, so the label passes in
            // SetBindingContext run only if the discount lists are empty too.
            List<npDiscountType> _dlist = Application.Current.Properties["IDFS"] as List<npDiscountType>;

            StackLayout _stackrow = new StackLayout { Spacing = 6, Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            if (_slip.Type != enumSlipType.HotSaleLoadingRequest
                && _slip.Type != enumSlipType.CheckReceiptReturn
                && _slip.Type != enumSlipType.WarehouseReceive
                && _slip.Type != enumSlipType.WarehouseTransfer
                && _slip.Type != enumSlipType.CycleCountSlip)
            {
                // Each discount index reads its own state parameter, PRM_ISK1STATE for index 0 up
                // to PRM_ISK10STATE for index 9. An index of 10 or more keeps the empty string,
                // which builds a row that cannot be edited.
                for (int i = 0; i < _dlist.Count; i++)
                {
                    string _pstate = "";
                    if (i == 0)
                    {
                        _pstate = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK1STATE);
                    }
                    else if (i == 1)
                    {
                        _pstate = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK2STATE);
                    }
                    else if (i == 2)
                    {
                        _pstate = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK3STATE);
                    }
                    else if (i == 3)
                    {
                        _pstate = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK4STATE);
                    }
                    else if (i == 4)
                    {
                        _pstate = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK5STATE);
                    }
                    else if (i == 5)
                    {
                        _pstate = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK6STATE);
                    }
                    else if (i == 6)
                    {
                        _pstate = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK7STATE);
                    }
                    else if (i == 7)
                    {
                        _pstate = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK8STATE);
                    }
                    else if (i == 8)
                    {
                        _pstate = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK9STATE);
                    }
                    else if (i == 9)
                    {
                        _pstate = ParamHelper.GetStringParameterValue(ParamHelper.PRM_ISK10STATE);
                    }

                    // State "03" builds no row but still adds a null slot, keeping discountLabels
                    // aligned with the discount type indexes.
                    if (_pstate != "03")
                    {
                        Label _lblDisc = new Label { Style = _DetailEntriesTitleStyle, Text = _dlist[i].Code };
                        this.discountLabels.Add(_lblDisc);

                        Entry _edt1 = new Entry { Style = _DetailEntriesStyle };
                        // Binds two-way to Dis1 when i is 0, Dis2 when i is 1, and so on.
                        _edt1.SetBinding(Entry.TextProperty, "Dis" + (i + 1).ToString(), BindingMode.TwoWay);

                        // The button is enabled only when the type is editable and its state is
                        // "01", and is forced off for check receipt return, warehouse receive and
                        // warehouse transfer slips. CommandParameter carries i so that
                        // Btnt_Clicked knows which discount to set.
                        Xamarin.Forms.Button _btn1 = new Xamarin.Forms.Button { Style = _DetailButtonStyle, CommandParameter = i, IsEnabled = _dlist[i].IsEditable };
                        if (_btn1.IsEnabled)
                        {
                            _btn1.IsEnabled = _pstate == "01";
                        }

                        if (_slip.Type == enumSlipType.CheckReceiptReturn || _slip.Type == enumSlipType.WarehouseReceive || _slip.Type == enumSlipType.WarehouseTransfer)
                        {
                            _btn1.IsEnabled = false;
                        }

                        if (_btn1.IsEnabled)
                        {
                            // Removing the handler before adding it leaves a single subscription.
                            _btn1.Clicked -= Btnt_Clicked;
                            _btn1.Clicked += Btnt_Clicked;
                        }

                        // The entry mirrors the button, so a locked discount cannot be typed
                        // either.
                        _edt1.IsEnabled = _btn1.IsEnabled;
                        Grid _grid1 = new Grid() { Padding = new Thickness(0, 0, 0, 0), HorizontalOptions = LayoutOptions.FillAndExpand };
                        _grid1.Children.Add(_edt1);
                        _grid1.Children.Add(_btn1);

                        _stackrow.Children.Add(new StackLayout { Style = _DetailStackStyle, Children = { _lblDisc, _grid1 } });
                    }
                    else
                    {
                        discountLabels.Add(null);
                    }
                }
            }
            this.indicator = new ActivityIndicator()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Transparent
            };
            this.stackind = new StackLayout
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 60),
                Children = {
                        indicator
                }
            };

            // Free quantity row: the entry with its overlay button, an x label and the disabled
            // button. It is hidden for check receipt return, warehouse receive, warehouse transfer
            // and cycle count slips, and otherwise shown when P0899 is set.
            lyFreeRow = new StackLayout
            { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center, Spacing = 10, Children = { _gridquantityfree, new Label { Text = "x", VerticalTextAlignment = TextAlignment.Center }, _btnXQ } };
            if (_slip.Type == enumSlipType.CheckReceiptReturn || _slip.Type == enumSlipType.WarehouseReceive || _slip.Type == enumSlipType.WarehouseTransfer || _slip.Type == enumSlipType.CycleCountSlip)
            {
                lyFreeRow.IsVisible = false;
            }
            else
            {
                lyFreeRow.IsVisible = ParamHelper.GetBoolParameterValue("P0899");
            }

            // Header with the item code and name and a divider, followed by a scrolling body. The
            // body holds quantity, free quantity, price, maturity, discounts, reason, free switch,
            // remove button, a card of formatted prices, VAT and units, and the barcode image.
            // Each section's visibility is fixed here from the slip type and parameters.
            StackLayout _stackheader = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {


                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Padding = new Thickness(10,4,2,0),
                        Spacing = 0,
                        Children = {
                            new StackLayout
                            {
                                 Orientation = StackOrientation.Vertical,
                                 HorizontalOptions=LayoutOptions.StartAndExpand,
                                 Spacing = 0,
                                Children = {
                                    lblItemCode,
                                    lblItemName1
                                }
                            }
                        }
                    },
                        new BoxView {  BackgroundColor = Color.FromHex("#EAEAEA"), HeightRequest = 1},
                    new ScrollView
                    {
                        Content = new StackLayout
                        {
                            Padding = new Thickness(10,4,8,10),
                            Orientation = StackOrientation.Vertical,
                            Spacing = 0,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Children =
                            {
                                new StackLayout { Orientation=StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center, Spacing=10, Children= { _gridquantity, new Label { Text = "X", VerticalTextAlignment = TextAlignment.Center }, btnUnit
                                    } },
                                    this.lyFreeRow,
                                new StackLayout {
                                    Style = _DetailStackStyle, IsVisible=_slip.Type != enumSlipType.HotSaleLoadingRequest, Children = { lblprice, _gridPrice } },

                                new StackLayout {
                                    Style = _DetailStackStyle, IsVisible=ParamHelper.GetBoolParameterValue(_slip.Type == enumSlipType.SalesOrder ? ParamHelper.PRM_ORDERSLIPDUEDAY : ParamHelper.PRM_INVWYBILLDUEDAY), Children = { new Label { Text = AppLocalization.LBL_MATURITY, Style = _DetailEntriesTitleStyle },
                                        new StackLayout{ Orientation = StackOrientation.Horizontal,VerticalOptions=LayoutOptions.FillAndExpand,HorizontalOptions=LayoutOptions.FillAndExpand, Children={
                                            btnMaturity,
                                            edtDueDay
                                            } }
                            } },
                                _stackrow,

                                new StackLayout {
                                     Style = _DetailStackStyle, IsVisible=_slip.Type==enumSlipType.SalesReturnDispatch || _slip.Type==enumSlipType.SalesReturnInvoice, Children = { new Label { Text = AppLocalization.LBL_REASON, Style = _DetailEntriesTitleStyle }, btnReason } },

                                new StackLayout {
                                    Style = _DetailStackStyle, IsVisible=(_slip.Type != enumSlipType.SalesReturnDispatch && _slip.Type != enumSlipType.SalesReturnInvoice && ParamHelper.GetBoolParameterValue("P0642")), Children = { new Label { Text =  AppLocalization.LBL_FREE, Style = _DetailEntriesTitleStyle }, swFree } },

                                btRemove,
                                    new Frame {
                                        Margin=new Thickness(4,10,4,10), HasShadow = Styles.HasCardGroupShadow,BackgroundColor = Color.FromHex("#81C784"), BorderColor = Color.Gray, HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Content = new StackLayout { Padding = new Thickness(0, 10, 0, 0),BackgroundColor = Color.FromHex("#81C784"), Style = _DetailStackStyle, Children = {

                                            _lblSPrice,
                                            new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.LightGray },
                                            _lblBPrice,
                                            new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.LightGray },
                                            lblDcText,
                                            new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.LightGray },
                                            lblDcText2,
                                            new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.LightGray},
                                            lblDcText3,
                                            new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.LightGray},
                                            lblDcText4,
                                            new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.LightGray }
                                    } }

                                    },
                                        this.imgBarcode
                                    }}
                        }
                }
            };

            // Form and overlay share an AbsoluteLayout. Both get proportional bounds (1,1,1,1)
            // with all flags, so each fills the view, and the overlay, added last, covers the
            // form.
            this.Content = new AbsoluteLayout
            {

                Children = {
                        _stackheader,
                        this.stackind
                    }
            };

            AbsoluteLayout.SetLayoutBounds(this.stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(this.stackind, Xamarin.Forms.AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(_stackheader, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(_stackheader, Xamarin.Forms.AbsoluteLayoutFlags.All);
        }

        /// <summary>
        /// Asks for confirmation on the list page, then takes the line out of the slip. For a line
        /// in an optional campaign, every other item with the same OptionalCampaign and SetGuid is
        /// removed as well.
        /// </summary>
        private async void BtRemove_Clicked(object sender, EventArgs e)
        {
            if (await pageSlipItems.DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_ASKDELETERECORD, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
            {
                NSProductSlip _slip = Application.Current.Properties["SLIP"] as NSProductSlip;
                if (pd.OptionalCampaign.HasValue)
                {
                    bool _change = true;
                    Guid _setguid = pd.SetGuid.Value;

                    // Each pass removes at most one partner and then breaks out of the foreach, so
                    // enumeration never continues over the changed collection. The loop ends after
                    // a pass that finds no partner, and pd is removed on every pass.
                    while (_change)
                    {
                        _change = false;
                        foreach (NSProductTransaction _pt in _slip.Items)
                        {
                            if (_pt != pd)
                            {
                                if (_pt.OptionalCampaign == pd.OptionalCampaign)
                                {
                                    if ((_pt.SetGuid.HasValue ? _pt.SetGuid.HasValue ? _pt.SetGuid.Value == _setguid : false : false))
                                    {
                                        _change = true;
                                        _slip.Items.Remove(_pt);
                                        break;
                                    }
                                }
                            }
                        }
                        _slip.Items.Remove(pd);
                    }
                }
                else
                {
                    _slip.Items.Remove(pd);
                }

                // Afterwards the list page hides its menu action, marks its filter changed and
                // reloads, so the removed lines leave the list.
                pageSlipItems.HideMenuAction?.Invoke();

                pageSlipItems.filterObject.IsChanged = true;
                pageSlipItems.RefreshItems();
            }
        }

        /// <summary>
        /// Reprices the bound line when the unit changes, using the same lookup and VAT derivation
        /// as CalcItem, unless the price was set by hand or no unit is selected. Discounts are
        /// cleared for a discountless price but not recalculated here.
        /// </summary>
        private void BtnUnit_SelectedIndexChanged(object sender, EventArgs e)
        {
            NSProductTransaction _productTransaction = BindingContext as NSProductTransaction;
            NSProductSlip _slip = Application.Current.Properties["SLIP"] as NSProductSlip;
            if (!_productTransaction.IsPriceModified && _productTransaction.Unit != null)
            {
                ProductPriceAndVAT _pv = teltaRia.Core.Helpers.ConditionHelper.GetProductPrice(_productTransaction, _slip);

                _productTransaction.VAT = _pv.VAT;
                _productTransaction.IsVATIncluded = _pv.IsVATInc;

                if (_productTransaction.IsVATIncluded)
                {
                    _productTransaction.VATPrice = _pv.Price;
                    _productTransaction.UnitPrice = (Convert.ToDouble(_productTransaction.VATPrice) / ((_productTransaction.VAT + 100) / 100));
                }
                else
                {
                    _productTransaction.UnitPrice = _pv.Price;
                    _productTransaction.VATPrice = (Convert.ToDouble(_productTransaction.UnitPrice) * ((_productTransaction.VAT + 100) / 100));
                }
                if (_pv.Discountless)
                {
                    foreach (NSProductDiscountLine _pdis in _productTransaction.DiscountLines)
                    {
                        _pdis.Rate = 0;
                        _pdis.GivenLimit = null;
                        _pdis.Discount = null;
                        _pdis.Given = null;

                        _pdis.IsModified = true;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the quantity keypad. The popup is created and subscribed only on first use, so one
        /// dismissal runs one handler. Open popups are closed first; neither navigation call is
        /// awaited, and failures are ignored.
        /// </summary>
        void BtQuantity_Clicked(object sender, EventArgs e)
        {
            if (keypadq == null)
            {
                keypadq = new Popups.ppKeypad(Popups.enumKeypadType.Quantity);
                keypadq.OnDismiss += Keypadq_OnDismiss;
            }

            // isClosing and the keypad type are reset on every open because the popup object is
            // reused.
            keypadq.isClosing = false;
            keypadq.ChangeType(Popups.enumKeypadType.Quantity);

            try
            {
                Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync(true);
            }
            catch
            { }
            try
            {
                Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(keypadq, true);
            }
            catch
            { };
        }

        /// <summary>
        /// Works like the quantity keypad but has its own cached popup, whose dismissal only writes
        /// QuantityFree.
        /// </summary>
        void BtQuantityFree_Clicked(object sender, EventArgs e)
        {
            if (keypadqfree == null)
            {
                keypadqfree = new Popups.ppKeypad(Popups.enumKeypadType.Quantity);
                keypadqfree.OnDismiss += Keypadqfree_OnDismiss;
            }
            keypadqfree.isClosing = false;
            keypadqfree.ChangeType(Popups.enumKeypadType.Quantity);

            try
            {
                Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync(true);
            }
            catch
            { }
            try
            {
                Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(keypadqfree, true);
            }
            catch
            { };
        }

        /// <summary>
        /// Applies the typed quantity. Lines in the slip get price and VAT reapplied by the slip
        /// and discounts recalculated across the slip, behind a loading dialog. Other lines go
        /// through ApplyPriceAndVat and CalcItem. The maturity picker is disabled during the work
        /// and rebound afterwards; an error closes the loading dialog and is reported.
        /// </summary>
        private async void Keypadq_OnDismiss(object sender, KeypadDismissEvent e)
        {
            try
            {
                NSProductSlip _slip = Application.Current.Properties["SLIP"] as NSProductSlip;

                if (pd.IsInSlip)
                {
                    UserDialogs.Instance.ShowLoading(teltaRia.Resx.AppLocalization.LBL_PROCESSING);

                    pd.Quantity = keypadq.value;

                    _slip.ApplyPriceAndVat(pd);

                    btnMaturity.IsEnabled = false;

                    _slip.CalculateDiscounts(true);

                    pd.Dis1 = pd.Dis1; // Just to Updade Binding
                    pd.Dis2 = pd.Dis2; // Just to Updade Binding
                    pd.Dis3 = pd.Dis3; // Just to Updade Binding
                    pd.Dis4 = pd.Dis4; // Just to Updade Binding
                    pd.Dis5 = pd.Dis5; // Just to Updade Binding
                    pd.Dis6 = pd.Dis6; // Just to Updade Binding

                    pd.MaturityGroup = pd.MaturityGroup; // Just to Updade Binding

                    btnMaturity.SetBinding(Picker.ItemsSourceProperty, "MaturityList");
                    btnMaturity.SetBinding(Picker.SelectedItemProperty, "MaturityGroup");

                    btnMaturity.IsEnabled = true;

                    UserDialogs.Instance.HideLoading();
                }
                else
                {
                    // The quantity is set before CalcItem, so a quantity of 0 makes CalcItem
                    // choose a default maturity.
                    pd.Quantity = keypadq.value;

                    MaturityGroupItem _oldMatItem = pd.MaturityGroup;

                    btnMaturity.IsEnabled = false;

                    _slip.ApplyPriceAndVat(pd);

                    await CalcItem(pd);

                    // The earlier choice is restored by day after CalcItem, so a maturity the user
                    // picked wins over CalcItem's default. For example, a line at 30 days whose
                    // quantity is set to 0 goes back to 30 if the list still holds it.
                    if (_oldMatItem != null)
                    {
                        for (int i = 0; i < pd.MaturityList.Count; i++)
                        {
                            if (pd.MaturityList[i].MaturityDay == _oldMatItem.MaturityDay)
                            {
                                pd.MaturityGroup = pd.MaturityList[i];
                                break;
                            }
                        }
                    }
                    pd.Dis1 = pd.Dis1; // Just to Updade Binding
                    pd.Dis2 = pd.Dis2; // Just to Updade Binding
                    pd.Dis3 = pd.Dis3; // Just to Updade Binding
                    pd.Dis4 = pd.Dis4; // Just to Updade Binding
                    pd.Dis5 = pd.Dis5; // Just to Updade Binding
                    pd.Dis6 = pd.Dis6; // Just to Updade Binding

                    pd.MaturityGroup = pd.MaturityGroup; // Just to Updade Binding

                    btnMaturity.SetBinding(Picker.ItemsSourceProperty, "MaturityList");
                    btnMaturity.SetBinding(Picker.SelectedItemProperty, "MaturityGroup");

                    btnMaturity.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                (Application.Current as NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                {
                    Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                    Data = ex.Message
                });
            }
        }

        /// <summary>
        /// Only stores the free quantity; nothing is recalculated.
        /// </summary>
        private void Keypadqfree_OnDismiss(object sender, KeypadDismissEvent e)
        {
            pd.QuantityFree = keypadqfree.value;
        }

        /// <summary>
        /// Opens the price keypad from one cached popup. The dismiss handler is detached and
        /// reattached so it is attached exactly once per opening, and Keypadp_OnDismiss detaches
        /// itself when it runs.
        /// </summary>
        async void BtPrice_Clicked(object sender, EventArgs e)
        {
            if (keypadp == null)
            {
                keypadp = new Popups.ppKeypad(Popups.enumKeypadType.Price);
            }

            keypadp.isClosing = false;
            keypadp.ChangeType(Popups.enumKeypadType.Price);

            keypadp.OnDismiss -= Keypadp_OnDismiss;

            keypadp.OnDismiss += Keypadp_OnDismiss;

            try
            {
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync(true);
            }
            catch
            { }

            try
            {
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(keypadp, true);
            }
            catch
            { };
        }

        /// <summary>
        /// Applies a typed price. A value outside the Limit1 to Limit2 range of any price-limit
        /// discount line is refused with a warning and changes nothing. Otherwise parameter P0360
        /// decides: empty or "00" writes the price directly, and any other value turns the price
        /// difference into a rate on one discount column.
        /// </summary>
        private void Keypadp_OnDismiss(object sender, KeypadDismissEvent e)
        {
            keypadp.OnDismiss -= Keypadp_OnDismiss;

            NSProductSlip _slip = Application.Current.Properties["SLIP"] as NSProductSlip;

            NSProductTransaction _pd = BindingContext as NSProductTransaction;

            for (int i = 0; i < pd.DiscountLines.Count; i++)
            {
                if (pd.DiscountLines[i].GivenLimit.HasValue && pd.DiscountLines[i].GivenType == enumGivenType.PriceLimit)
                {
                    // For example, with Limit1 10 and Limit2 20, a value of 25 or 8 is refused and
                    // 15 passes; a null limit never refuses.
                    if ((((keypadp.value < pd.DiscountLines[i].Limit1) && (pd.DiscountLines[i].Limit1 != null))
                        || (((keypadp.value > pd.DiscountLines[i].Limit2) && ((pd.DiscountLines[i].Limit2 != null))))))
                    {
                        pageSlipItems.OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                        {
                            Type = mobileNSCoreLib.Objects.enumNotifyType.Warning,
                            Data = AppLocalization.MSG_PRICELIMIT

                        });
                        return;
                    }
                }
            }

            string newpricemethod = ParamHelper.GetStringParameterValue("P0360");
            // Direct mode writes the value to VATPrice or UnitPrice according to the slip's VAT
            // flag. A value of 0 clears IsPriceModified, so the next CalcItem or unit change looks
            // the price up again; any other value marks the price as typed.
            if (newpricemethod == "")
            {
                if (_slip.IsVATIncluded)
                {
                    if (keypadp.value == 0)
                    {
                        _pd.IsPriceModified = false;
                        _pd.VATPrice = keypadp.value;
                    }
                    else
                    {
                        _pd.IsPriceModified = true;
                        _pd.VATPrice = keypadp.value;
                    }
                }
                else
                {
                    if (keypadp.value == 0)
                    {
                        _pd.IsPriceModified = false;
                        _pd.UnitPrice = keypadp.value;
                    }
                    else
                    {
                        _pd.IsPriceModified = true;
                        _pd.UnitPrice = keypadp.value;
                    }
                }
            }
            else if (newpricemethod != "00")
            {
                // Scratch slip that copies the accounts, special and project codes, VAT flag and
                // due day, with a new transaction for the same product and unit at quantity 1. It
                // prices one unit without touching the real slip.
                NSProductSlip _newslip = new NSProductSlip(_slip.Type) { CurrAcc = _slip.CurrAcc, DispatchCurrAcc = _slip.DispatchCurrAcc, SpecCode1 = _slip.SpecCode1, SpecCode2 = _slip.SpecCode2, ProjectCode = _slip.ProjectCode, IsVATIncluded = _slip.IsVATIncluded, DueDay = _slip.DueDay };
                NSProductTransaction _xp = AppVALVIVIO.odService.AddProductTransaction(_pd.Product);
                _xp.Unit = _xp.Units.Find(x => x.OID == _pd.Unit.OID);
                _xp.Quantity = 1;

                _newslip.ApplyPriceAndVat(_xp);
                _newslip.Items.Add(_xp);
                _newslip.CalculateDiscounts(true);

                // The column named by P0360 ("01" for Dis1 through "08" for Dis8) is zeroed, so
                // the base total leaves out the discount that the result will replace.
                if (newpricemethod == "01")
                {
                    _xp.Dis1 = 0;
                }
                else if (newpricemethod == "02")
                {
                    _xp.Dis2 = 0;
                }
                else if (newpricemethod == "03")
                {
                    _xp.Dis3 = 0;
                }
                else if (newpricemethod == "04")
                {
                    _xp.Dis4 = 0;
                }
                else if (newpricemethod == "05")
                {
                    _xp.Dis5 = 0;
                }
                else if (newpricemethod == "06")
                {
                    _xp.Dis6 = 0;
                }
                else if (newpricemethod == "07")
                {
                    _xp.Dis7 = 0;
                }
                else if (newpricemethod == "08")
                {
                    _xp.Dis8 = 0;
                }

                _newslip.CalculateSlipTotals(false);

                // Net total of one unit before the typed price is applied.
                double _initprice = _xp.NetTotal;

                // With P0361 set, the typed value is taken as the gross price and the net price is
                // derived from it; otherwise the reverse.
                if (ParamHelper.GetBoolParameterValue("P0361"))
                {
                    _xp.VATPrice = keypadp.value;
                    _xp.UnitPrice = (_xp.VATPrice / ((_xp.VAT + 100) / 100));
                }
                else
                {
                    _xp.UnitPrice = keypadp.value;
                    _xp.VATPrice = (_xp.UnitPrice * ((_xp.VAT + 100) / 100));
                }
                _xp.IsPriceModified = true;

                _newslip.CalculateSlipTotals(false);

                double _newprice = _xp.NetTotal;

                // Percentage that turns the base net total into the new one; for example, base 200
                // and new 150 give (200 - 150) / 200 * 100 = 25. A negative result, from a price
                // above the base, writes no discount.
                double _disis = ((_initprice - _newprice) / _initprice) * 100;
                if (_disis >= 0)
                {
                    // The rate goes into column DisN and into DiscountLines[N-1], with amount and
                    // given cleared and the line flagged modified, so the line needs at least N
                    // discount lines. Codes outside "01" to "08" set no rate.
                    if (newpricemethod == "01")
                    {
                        _pd.Dis1 = _disis;
                        _pd.DiscountLines[0].Rate = _disis;
                        _pd.DiscountLines[0].Discount = null;
                        _pd.DiscountLines[0].Given = null;
                        _pd.DiscountLines[0].IsModified = true;
                    }
                    else if (newpricemethod == "02")
                    {
                        _pd.Dis2 = _disis;
                        _pd.DiscountLines[1].Rate = _disis;
                        _pd.DiscountLines[1].Discount = null;
                        _pd.DiscountLines[1].Given = null;
                        _pd.DiscountLines[1].IsModified = true;
                    }
                    else if (newpricemethod == "03")
                    {
                        _pd.Dis3 = _disis;
                        _pd.DiscountLines[2].Rate = _disis;
                        _pd.DiscountLines[2].Discount = null;
                        _pd.DiscountLines[2].Given = null;
                        _pd.DiscountLines[2].IsModified = true;
                    }
                    else if (newpricemethod == "04")
                    {
                        _pd.Dis4 = _disis;
                        _pd.DiscountLines[3].Rate = _disis;
                        _pd.DiscountLines[3].Discount = null;
                        _pd.DiscountLines[3].Given = null;
                        _pd.DiscountLines[3].IsModified = true;
                    }
                    else if (newpricemethod == "05")
                    {
                        _pd.Dis5 = _disis;
                        _pd.DiscountLines[4].Rate = _disis;
                        _pd.DiscountLines[4].Discount = null;
                        _pd.DiscountLines[4].Given = null;
                        _pd.DiscountLines[4].IsModified = true;
                    }
                    else if (newpricemethod == "06")
                    {
                        _pd.Dis6 = _disis;
                        _pd.DiscountLines[5].Rate = _disis;
                        _pd.DiscountLines[5].Discount = null;
                        _pd.DiscountLines[5].Given = null;
                        _pd.DiscountLines[5].IsModified = true;
                    }
                    else if (newpricemethod == "07")
                    {
                        _pd.Dis7 = _disis;
                        _pd.DiscountLines[6].Rate = _disis;
                        _pd.DiscountLines[6].Discount = null;
                        _pd.DiscountLines[6].Given = null;
                        _pd.DiscountLines[6].IsModified = true;
                    }
                    else if (newpricemethod == "08")
                    {
                        _pd.Dis8 = _disis;
                        _pd.DiscountLines[7].Rate = _disis;
                        _pd.DiscountLines[7].Discount = null;
                        _pd.DiscountLines[7].Given = null;
                        _pd.DiscountLines[7].IsModified = true;
                    }
                }

                // The scratch prices are copied and the price is marked as typed whether or not a
                // rate was written.
                _pd.VATPrice = _xp.VATPrice;
                _pd.UnitPrice = _xp.UnitPrice;
                _pd.IsPriceModified = true;
            }
            else
            {
                // "00" writes the price directly, just as the empty setting does above.
                if (_slip.IsVATIncluded)
                {
                    if (keypadp.value == 0)
                    {
                        _pd.IsPriceModified = false;
                        _pd.VATPrice = keypadp.value;
                    }
                    else
                    {
                        _pd.IsPriceModified = true;
                        _pd.VATPrice = keypadp.value;
                    }
                }
                else
                {
                    if (keypadp.value == 0)
                    {
                        _pd.IsPriceModified = false;
                        _pd.UnitPrice = keypadp.value;
                    }
                    else
                    {
                        _pd.IsPriceModified = true;
                        _pd.UnitPrice = keypadp.value;
                    }
                }
            }
        }

        /// <summary>
        /// Opens a new rate keypad for the discount whose index is in the tapped button's
        /// CommandParameter. On dismissal, a value outside a discount-limit line's range is refused
        /// with a warning. Otherwise it is stored in Dis1 for index 0 up to Dis10 for index 9, and
        /// the matching discount line is flagged modified; no recalculation runs here.
        /// </summary>
        async private void Btnt_Clicked(object sender, EventArgs e)
        {
            Xamarin.Forms.Button _button = sender as Xamarin.Forms.Button;
            ppKeypad _keypadd = new Popups.ppKeypad(Popups.enumKeypadType.Rate);
            // Index captured by the closure; for example, the third discount row carries 2, so its
            // value lands in Dis3 and DiscountLines[2].
            int _disi = Convert.ToInt32(_button.CommandParameter);

            _keypadd.isClosing = false;
            _keypadd.ChangeType(Popups.enumKeypadType.Rate);
            _keypadd.OnDismiss += (s, ev) =>
            {
                if (pd.DiscountLines[_disi].GivenLimit.HasValue && pd.DiscountLines[_disi].GivenType == enumGivenType.DiscountLimit)
                {
                    if ((((_keypadd.value < pd.DiscountLines[_disi].Limit1) && (pd.DiscountLines[_disi].Limit1 != null))
                        || (((_keypadd.value > pd.DiscountLines[_disi].Limit2) && ((pd.DiscountLines[_disi].Limit2 != null))))))
                    {
                        pageSlipItems.OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                        {
                            Type = mobileNSCoreLib.Objects.enumNotifyType.Warning,
                            Data = AppLocalization.MSG_DISLIMITPROBLEM

                        });
                        return;
                    }
                }

                if (_disi == 0)
                    pd.Dis1 = _keypadd.value;
                else if (_disi == 1)
                    pd.Dis2 = _keypadd.value;
                else if (_disi == 2)
                    pd.Dis3 = _keypadd.value;
                else if (_disi == 3)
                    pd.Dis4 = _keypadd.value;
                else if (_disi == 4)
                    pd.Dis5 = _keypadd.value;
                else if (_disi == 5)
                    pd.Dis6 = _keypadd.value;
                else if (_disi == 6)
                    pd.Dis7 = _keypadd.value;
                else if (_disi == 7)
                    pd.Dis8 = _keypadd.value;
                else if (_disi == 8)
                    pd.Dis9 = _keypadd.value;
                else if (_disi == 9)
                    pd.Dis10 = _keypadd.value;

                // Flags the edited discount line in the same way the price handler flags the
                // column it sets.
                pd.DiscountLines[_disi].IsModified = true;

                _keypadd = null;
            };

            try
            {
                // Existing popups are closed before the new keypad is pushed, and a failure in
                // either step is ignored.
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAllAsync(true);
            }
            catch
            { }

            try
            {
                await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(_keypadd, true);
            }
            catch
            { };
        }
    }
}
