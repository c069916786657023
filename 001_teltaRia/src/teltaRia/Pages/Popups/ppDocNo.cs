/*
 * Shows a popup that asks for a document number, stores it on a product slip and marks the slip as
 * printed through the app's service. The OK command checks the text, optionally prints the slip
 * and closes the popup. When asked, it then sends the master page held in the application
 * properties to either a document list or an account page. The two flags from the constructor
 * decide whether the printing and that navigation happen.
 */
using System;
namespace teltaRia.Pages.Popups
{
    public class ppDocNo:Rg.Plugins.Popup.Pages.PopupPage
    {
        Xamarin.Forms.Entry txtDoc;

        /// <summary>
        /// Set once by the constructor and read only by the OK command: _closePOP selects the
        /// navigation after closing, and _isprint selects printing.
        /// </summary>
        bool _closePOP = false;
        bool _isprint = false;

        public ppDocNo(Core.Objects.NSProductSlip slip, bool closePop,bool isPrint)
        {
            _isprint = isPrint;
            _closePOP = closePop;
           
            // Tapping outside the popup closes it without running the OK command, so the slip is
            // left unchanged.
            this.CloseWhenBackgroundIsClicked = true;

            // The four button styles share square corners and a font size of 30, and differ only
            // in background and text color.
            Xamarin.Forms.Style btnCancel = new Xamarin.Forms.Style(typeof(Xamarin.Forms.Button))
            {
                Setters = {
                    new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.BackgroundColorProperty, Value = Xamarin.Forms.Color.FromHex("#eee") }
                   ,new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.TextColorProperty, Value = Xamarin.Forms.Color.Black }
                    ,new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.BorderRadiusProperty, Value = 0 }
                    ,new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.FontSizeProperty, Value = 30 }
              }
            };
            Xamarin.Forms.Style btnOK = new Xamarin.Forms.Style(typeof(Xamarin.Forms.Button))
            {
                Setters = {
                   new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.BackgroundColorProperty, Value = Xamarin.Forms.Color.FromHex("#4CAF50")},
                   new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.TextColorProperty, Value = Xamarin.Forms.Color.White},
                    new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.BorderRadiusProperty, Value = 0 }
                    ,new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.FontSizeProperty, Value = 30 }
              }
            };
            Xamarin.Forms.Style btnOpen = new Xamarin.Forms.Style(typeof(Xamarin.Forms.Button))
            {
                Setters = {
                   new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.BackgroundColorProperty, Value = Xamarin.Forms.Color.FromHex("#E8AD00") }
                   ,new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.TextColorProperty, Value = Xamarin.Forms.Color.White},
                    new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.BorderRadiusProperty, Value = 0 }
                    ,new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.FontSizeProperty, Value = 30 }
              }
            };

            Xamarin.Forms.Style btnRetry = new Xamarin.Forms.Style(typeof(Xamarin.Forms.Button))
            {
                Setters = {
                   new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.BackgroundColorProperty, Value = Core.Helpers.Colors.MainColor }
                   ,new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.TextColorProperty, Value = Xamarin.Forms.Color.White }
                    ,new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.BorderRadiusProperty, Value = 0}
                    ,new Xamarin.Forms.Setter { Property = Xamarin.Forms.Button.FontSizeProperty, Value = 30 }
              }
            };

            txtDoc = new Xamarin.Forms.Entry();

            Core.UI.VALVIVIOButton btnSure = new Core.UI.VALVIVIOButton
            {
                Style = btnOK,
                Text ="OK",
                Command = new Xamarin.Forms.Command(() => {

                    // Empty text does nothing and leaves the popup open.
                    if (!string.IsNullOrEmpty(txtDoc.Text))
                    {
                        // A number longer than 30 characters is rejected with an info message and
                        // the popup stays open: 31 characters fail, 30 pass.
                        if(txtDoc.Text.Length>30)
                        {
                            (Xamarin.Forms.Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Info, Data = "Belge No 30 karakterden fazla olamaz!"});

                            return;
                        }

                        // The number is set on the slip before SetProductSlipPrinted is called,
                        // and that call receives both the slip and the number.
                        slip.DocumentNo = txtDoc.Text;

                        teltaRia.AppVALVIVIO.odService.SetProductSlipPrinted(slip, slip.DocumentNo);

                        // Printing happens only after the slip has been marked as printed.
                        if (_isprint)
                        {
                            teltaRia.Core.Helpers.PrintHelper helper = new Core.Helpers.PrintHelper();
                            helper.PrintSlip(slip, null);
                        }

                        // The popup is closed without animation, and the pop is not awaited, so
                        // the navigation below starts while the popup closes.
                        Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(false);

                        if (_closePOP)
                        {
                            GC.Collect(GC.MaxGeneration);

                            // OFV and AMP must both be present in the application properties,
                            // because the dictionary indexer throws on a missing key, and AMP must
                            // hold the NSMasterPage used for navigation. A true OFV leads to the
                            // document list; otherwise the account page opens.
                            if (System.Convert.ToBoolean(Xamarin.Forms.Application.Current.Properties["OFV"]))
                            {
                                (Xamarin.Forms.Application.Current.Properties["AMP"] as mobileNSCoreLib.Paging.NSMasterPage)
                                      .NavigatePage(new pgDocuments(false));
                            }
                            else
                            {
                                Pages.pgCurrAcc pgc = new Pages.pgCurrAcc();

                                ( Xamarin.Forms.Application.Current.Properties["AMP"] as mobileNSCoreLib.Paging.NSMasterPage)
                                    .NavigatePage(pgc);
                                // The account page is refreshed after it has been handed to the
                                // master page.
                                pgc.RefreshItems();
                            }
                        }
                    }
                })
            };

            // Fixed header text shown above the entry.
            Xamarin.Forms.Label lblBOX = new Xamarin.Forms.Label
            {
                Text = "Lütfen belge no girişi yapın",

                BackgroundColor = teltaRia.Core.Helpers.Colors.DarkGray,
                TextColor = Xamarin.Forms.Color.White,
                FontSize = 24
            };

            // Column of header, entry and OK button, centered and fixed at 320 by 360; the page
            // itself gets the same size request.
            Xamarin.Forms.StackLayout stackInside = new Xamarin.Forms.StackLayout
            {
                Padding = new Xamarin.Forms.Thickness(5, 5, 5, 5),
                BackgroundColor = Xamarin.Forms.Color.White,
                Orientation = Xamarin.Forms.StackOrientation.Vertical,
                HorizontalOptions = Xamarin.Forms.LayoutOptions.Center,
                VerticalOptions = Xamarin.Forms.LayoutOptions.Center,
                WidthRequest = 320,
                HeightRequest = 360,

                Children = { lblBOX, txtDoc,   btnSure}
            };

            this.Content = stackInside;
            
            this.WidthRequest = 320;
            this.HeightRequest = 360;
           
        }
    }
}
