/*
 * Builds a bottom-sliding SlideOverKit panel offering one button per collection kind that is
 * switched on by a boolean app parameter, plus a cancel button. The constructor resolves which
 * account the collection is booked to, lays the enabled buttons into a grid row by row, and wraps
 * the grid in a frame as the menu content. Each collection button hides the menu on the page
 * passed in and pushes that kind's entry page with a freshly created collection record.
 */
using System;
using Xamarin.Forms;
using teltaRia.Core.UI;
using teltaRia.Resx;
using SlideOverKit;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib;

namespace teltaRia.Pages
{
    public class cwCollectionChoose : SlideOverKit.SlideMenuView
    {
        /// <summary>
        /// Read only while the constructor builds the five collection buttons, so changing it
        /// afterwards does not recolour them; the cancel button uses its own colour.
        /// </summary>
        public Color colorButtonBack = Color.FromHex("#1FA582");

        public cwCollectionChoose(Page page)
        {
            var currAcc = Application.Current.Properties["CST"] as NSCurrAcc;

            // The panel takes 40% of the main page's current height, e.g. 320 for a page 800 high.
            HeightRequest = Application.Current.MainPage.Height * 40 / 100;
            IsFullScreen = true;
            MenuOrientations = MenuOrientation.BottomToTop;
            BackgroundColor = Color.Transparent;
            BackgroundViewColor = Color.FromRgba(0, 0, 0, 90);

            // The booked account: the current account's distributor main customer when one is set
            // and can be loaded, otherwise the current account itself.
            NSCurrAcc _cr = null;

            if (currAcc.DistributorMainCustomer != null)
            {
                _cr = AppVALVIVIO.odService.GetCurrAcc((int)currAcc.DistributorMainCustomer);

                // A distributor main customer id that finds no account does not block collection:
                // it falls back to the current account and raises a warning notification.
                if (_cr == null)
                {
                    _cr = currAcc;
                    (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_DISTMAINCUSTOMER });
                }
            }
            else
                _cr = currAcc;

            // Seven auto-height rows hold at most five optional buttons plus cancel, starting at
            // row 1. The 1:5:1 star columns put the buttons in the middle column at 5/7 of the
            // width.
            var cwOpts = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition {Width = new GridLength(5, GridUnitType.Star)},
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)}
                },
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.Center
            };

            // Row 0 stays empty. Each enabled option takes the next row, so with none enabled
            // cancel lands in row 1, and with all five it lands in row 6.
            int iRow = 1;

            //Nakit Tahsilat
            if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_CASHCOLLECTION))
            {
                cwOpts.Children.Add(new VALVIVIOButton
                {
                    TextColor = Color.White,
                    BackgroundColor = colorButtonBack,
                    Text = AppLocalization.BTN_CASHCOLLECTION.ToUpper(),
                    Command = new Command(async () =>
                    {
                        (page as MenuContainerPage).HideMenu();
                        // The commands need the page to be a MenuContainerPage, to hide the menu,
                        // and a ContentPage, to navigate. The receipt number and Guid are taken at
                        // click time, so every tap starts a new record. CurrAcc is the booked
                        // account and VCurrAcc the current one.
                        await (page as ContentPage).Navigation.PushAsync(new pgCashCollection(new NSCollection { CurrAcc = _cr, VCurrAcc = currAcc, OID = System.Guid.NewGuid(), Type = enumCollectionType.Cash, ReceiptNumber = CollectionUtil.GetNewReceiptNo(), Amount = 0.0 }));
                    })
                }, 1, iRow);
                iRow++;
            }

            //Kredi kartı Tahsilat
            if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_CCCOLLECTION))
            {
                // Stays null when the default plan parameter is empty or no plan has that code, so
                // the card page then gets no preselected plan.
                int? ccid = null;

                // The plan lookup runs once, when the panel is built, not on each tap.
                string defCreditCardPlan = System.Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFCREDITCARDPLAN));
                if (!String.IsNullOrEmpty(defCreditCardPlan))
                {
                    var ccPlan = AppVALVIVIO.odService.GetCreditCardPlanByCode(defCreditCardPlan);
                    if (ccPlan != null)
                    {
                        ccid = ccPlan.OID;
                    }
                }

                cwOpts.Children.Add(new VALVIVIOButton
                {
                    TextColor = Color.White,
                    BackgroundColor = colorButtonBack,
                    Text = AppLocalization.BTN_CCCOLLECTION.ToUpper(),
                    Command = new Command(async () =>
                    {
                        (page as MenuContainerPage).HideMenu();
                        await (page as ContentPage).Navigation.PushAsync(new pgCCCollection(new NSCollection { CurrAcc = _cr, VCurrAcc = currAcc, OID = System.Guid.NewGuid(), Type = enumCollectionType.CreditCard, ReceiptNumber = CollectionUtil.GetNewReceiptNo(), CreditCardPlan = ccid, Amount = 0.0 }));
                    })
                }, 1, iRow);
                iRow++;
            }

            //Banka Havale Tahsilatı
            if (ParamHelper.GetBoolParameterValue("P2410"))
            {
                // This option is gated by a literal parameter code rather than a ParamHelper
                // constant, and its label is a fixed string rather than a localized one.
                cwOpts.Children.Add(new VALVIVIOButton
                {
                    TextColor = Color.White,
                    BackgroundColor = colorButtonBack,
                    Text = "HAVALE/EFT".ToUpper(),
                    Command = new Command(async () =>
                    {
                        (page as MenuContainerPage).HideMenu();
                        await (page as ContentPage).Navigation.PushAsync(new pgBankCCollection(new NSCollection { CurrAcc = _cr, VCurrAcc = currAcc, OID = System.Guid.NewGuid(), Type = enumCollectionType.Bank, ReceiptNumber = CollectionUtil.GetNewReceiptNo(), Amount = 0.0 }));
                    })
                }, 1, iRow);
                iRow++;
            }

            //Çek Tahsilatı
            if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_CHECKCOLLECTION))
            {
                cwOpts.Children.Add(new VALVIVIOButton
                {
                    TextColor = Color.White,
                    BackgroundColor = colorButtonBack,
                    Text = AppLocalization.BTN_CHECKCOLLECTION.ToUpper(),
                    Command = new Command(async () =>
                    {
                        (page as MenuContainerPage).HideMenu();
                        // The debtor name comes from the current account, not the booked one, and
                        // the due date starts at today.
                        await (page as ContentPage).Navigation.PushAsync(new pgCheckCollection(new NSCollection { CurrAcc = _cr, VCurrAcc = currAcc, OID = System.Guid.NewGuid(), Type = enumCollectionType.Check, ReceiptNumber = CollectionUtil.GetNewReceiptNo(), Debtor = currAcc.Name, DueDate = DateTime.Today, Amount = 0.0 }));
                    })
                }, 1, iRow);
                iRow++;
            }

            //Senet Tahsilatı  
            if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_PNOTECOLLECTION))
            {
                cwOpts.Children.Add(new VALVIVIOButton
                {
                    TextColor = Color.White,
                    BackgroundColor = colorButtonBack,
                    Text = AppLocalization.BTN_PNOTECOLLECTION.ToUpper(),
                    Command = new Command(async () =>
                    {
                        (page as MenuContainerPage).HideMenu();
                        // The due date is today plus the current account's default due days, with
                        // null counted as 0, e.g. 30 gives a date 30 days ahead.
                        await (page as ContentPage).Navigation.PushAsync(new pgPNoteCollection(new NSCollection { CurrAcc = _cr, VCurrAcc = currAcc, OID = System.Guid.NewGuid(), Type = enumCollectionType.PNote, ReceiptNumber = CollectionUtil.GetNewReceiptNo(), DueDate = System.DateTime.Today.AddDays(currAcc.DefaultDueDay ?? 0), Debtor = currAcc.Name, Amount = 0.0 }));
                    })
                }, 1, iRow);
                iRow++;
            }

            // Cancel always follows the last enabled option and only hides the menu, creating
            // nothing.
            cwOpts.Children.Add(new VALVIVIOButton
            {
                TextColor = Color.White,
                BackgroundColor = Color.FromHex("#EF5350"),
                Text = AppLocalization.BTN_CANCEL.ToUpper(),
                Command = new Command(() =>
                {
                    (page as MenuContainerPage).HideMenu();
                })
            }, 1, iRow);

            // The frame gives the panel a shadow and border around the stack that holds the grid.
            var wo = new Frame
            {
                BackgroundColor = Color.FromHex("1EB98F"),
                HasShadow = true,
                BorderColor = Colors.LightGray
            };

            var add = new StackLayout
            {
                BackgroundColor = Color.FromHex("#1EB98F"),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = 2,
                Children = { cwOpts }
            };

            wo.Content = add;
            // Assigning Content makes the frame the whole panel that SlideMenuView slides in.
            this.Content = wo;
        }
    }
}
