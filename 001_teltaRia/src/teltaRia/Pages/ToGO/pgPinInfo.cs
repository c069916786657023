/*
 * Shows a slide-in card for a pin picked on an NSMapControl, with an avatar, the pin's title and a
 * line of distance and travel time, and a button that opens pgToGoCardInfo for that pin. A caller
 * hands over the pin through GetPin. GetPin loads a person's avatar off the UI thread, then fills
 * the title and image on the main thread and clears the map's selection. The distance line is set
 * on its own through DistanceTextCalculating, DistanceTextFailed or RefreshDistanceText. _pin
 * keeps the latest pin passed to GetPin, and the card button opens that pin.
 */
using ImageCircle.Forms.Plugin.Abstractions;
using Rg.Plugins.Popup.Extensions;
using SlideOverKit;
using System;
using System.Threading.Tasks;
using TK.CustomMap;
using Xamarin.Forms;
using mobileNSCoreLib;
using mobileNSCoreLib.Controls;
using mobileNSCoreLib.Logic;
using mobileNSCoreLib.UI;
using teltaRia.Core.Helpers;
using teltaRia.Core.Utils;
using teltaRia.Resx;
namespace teltaRia.Pages.ToGO
{
    public class pgPinInfo : SlideMenuView
    {
        CircleImage imgAvatar;
        Label lblTitle;
        Label lblDistance;
        /// <summary>
        /// Stops GetPin runs from overlapping. _pin and _map are assigned before this is checked,
        /// so a call made during a run still changes which pin the card button opens, but that
        /// call's title and avatar are not drawn.
        /// </summary>
        bool _isbusy;
        NSToGoMapPin _pin;
        NSMapControl _map;
        Button btCard;
        public pgPinInfo()
        {
            HeightRequest = 160;
            IsFullScreen = true;
            MenuOrientations = MenuOrientation.LeftToRight;
            BackgroundColor = Color.Transparent;
            BackgroundViewColor = Color.Transparent;

            imgAvatar = new CircleImage
            {
                BorderColor = Color.White,
                FillColor = Color.Transparent,
                BorderThickness = 1,
                HeightRequest = 64,
                WidthRequest = 64
            };
            // Placeholder image shown until GetPin sets a real avatar.
            imgAvatar.Source = ImageSource.FromFile("uperson.png");

            lblTitle = new Label() { TextColor = Colors.DarkGray, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center };
            lblTitle.FontSize = FontSizeHelper.GetFontSize(NSFontSize.Large);
            lblDistance = new Label() { TextColor = Colors.DarkGray, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center };
            lblDistance.FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium);

            btCard = new Button() { Style = Styles.ButtonStyleThemeGreen, HorizontalOptions = HorizontalOptions = LayoutOptions.FillAndExpand, Text = "  "+AppLocalization.BTN_CARDINFO+"  ", Command=new Command(() => { Click_Card(); })};

            // A framed white column. Its top row holds the avatar beside the title and distance
            // labels, and its bottom row holds the centred card button.
            var bt = new Frame() { Margin = new Thickness(10, 0, 10, 10), BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow };
            var ci = new StackLayout() { BackgroundColor = Color.White, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Spacing = 2 };
            ci.Children.Add(new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, Children = { imgAvatar, new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { lblTitle, lblDistance } } } });
            ci.Children.Add(new StackLayout { HorizontalOptions = LayoutOptions.Center, Orientation = StackOrientation.Horizontal, Children = { btCard } });
            bt.Content = ci;
            Content = bt;
        }

        public void DistanceTextCalculating() {
            this.lblDistance.Text = AppLocalization.LBL_DISTANCECALCULATING;
        }
        public void DistanceTextFailed() {
            this.lblDistance.Text = "!!";
        }


        

        /// <summary>
        /// travelTime is read as seconds. For 3900, Hours is 1 and Minutes is 5, giving "1 sa. 5
        /// dk.". For 240 it gives "4 dk.".
        /// </summary>
        public void RefreshDistanceText(double distance, double travelTime) {

            TimeSpan tsFromSeconds = TimeSpan.FromSeconds(travelTime);
            string strTravelTime = "";
            if(tsFromSeconds.Hours> 0) {
                strTravelTime = string.Format("{0} sa. {1} dk.",tsFromSeconds.Hours, tsFromSeconds.Minutes);
            } else {
                strTravelTime = string.Format("{0} dk.", tsFromSeconds.Minutes);
            }
            // This is floating-point division, so the test holds only when distance is exactly 0.
            // In that case the "you are here" text is shown and the travel time goes unused. Other
            // values show distance/1000 with up to two decimals, so 2000 shows as "2".
            if(distance/1000==0) {
                this.lblDistance.Text = AppLocalization.LBL_YOUAREHERE;
                return;
            }
            this.lblDistance.Text = string.Format(AppLocalization.MSG_DISTANCEINFO, string.Format("{0:0.##}", (distance / 1000)), strTravelTime);
        }

        public void Click_Card() {
            // Opens the pin stored by the latest GetPin call. The navigation task is not awaited.
            Navigation.PushAsync(new pgToGoCardInfo(_pin));
        }

        public async Task GetPin(NSToGoMapPin pin,NSMapControl map)  {
            _pin = pin;
            _map = map;
            if (_isbusy)
                return;
            _isbusy = true;

            // ConfigureAwait(false) lets the rest of the method, including the avatar request, run
            // off the UI context. That is why the controls are updated only inside
            // BeginInvokeOnMainThread.
            await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            string _avatarBase64 = null;
            if (pin.Type == 2 ) { // if person
                // The avatar is fetched once and cached on pin.AvatarBase64. If the request
                // throws, _avatarBase64 stays null and the default image is used.
                if (string.IsNullOrEmpty(pin.AvatarBase64))
                    try {
                        _avatarBase64 = AppVALVIVIO.restServiceManager.GetUserAvatar(new Guid(pin.Id));
                        pin.AvatarBase64 = _avatarBase64;

                    } catch {

                    }
                else
                    _avatarBase64 = pin.AvatarBase64;
            }
            // _isbusy is cleared right after this work is posted, not after it has run on the main
            // thread.
            Device.BeginInvokeOnMainThread(() => {
                lblTitle.Text = pin.Title;
                if (pin.Type ==2) {
                    try {
                        if (_avatarBase64 != null) {                            
                            imgAvatar.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(Convert.FromBase64String(_avatarBase64)));
                        } else {
                            imgAvatar.Source = ImageSource.FromFile("uperson.png");
                        }
                    } catch {

                    }
                } else {
                    imgAvatar.Source = null;
                    byte[] imgdata = null;
                    if(pin.AvatarByte == null) {
                        // Pins that are not persons get a generated avatar made from the first two
                        // characters of the title, or the whole title if it is shorter. For
                        // example, "Market" gives "Ma". The result is cached in pin.AvatarByte.
                        imgdata = DependencyService.Get<IAvatarCreator>().CreateAvatar(pin.Title.Length>1?pin.Title.Substring(0,2):pin.Title);
                        pin.AvatarByte = imgdata;
                    }else {
                        imgdata = pin.AvatarByte;
                    }
                    imgAvatar.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(imgdata));
                }
                // Clears the map's selection, so picking the same pin again can be seen as a new
                // selection.
                map.SelectedPin = null;
            });
            _isbusy = false;
        }

        void eto()
        {
            Click_Card();
        }
    }
}
