/*
 * A panel that slides in from the right shows one map pin. It shows a circular avatar made from
 * the first two characters of the pin's title, the title itself, and a button that passes the
 * pin's position and title to a navigation app. The constructor builds the layout once, and GetPin
 * then fills it for a given pin. Click_Navigate reads the pin that GetPin stored, so GetPin must
 * run before the button is pressed.
 */
using SlideOverKit;
using ImageCircle.Forms.Plugin.Abstractions;
using Xamarin.Forms;
using mobileNSCoreLib.ApplicationParameter;
using mobileNSCoreLib.UI;
using teltaRia.Core.Helpers;
using teltaRia.Core.Utils;
using teltaRia.Resx;

namespace teltaRia.Pages
{
   public class pgPinInfo : SlideMenuView
   { 
      private CircleImage imgAvatar;
      private Label lblTitle;
      private Button btNavigation;

      /// <summary>
      /// Set only by GetPin and read by Click_Navigate, so it stays null until a pin has been
      /// shown.
      /// </summary>
      private NSRouteMapPin _pin;
      public pgPinInfo()
      {
         HeightRequest = 160;
         IsFullScreen = true;
         MenuOrientations = MenuOrientation.RightToLeft;
         BackgroundColor = Color.Transparent;
         BackgroundViewColor = Color.Transparent;
         // The file image is only a placeholder until GetPin swaps in the generated avatar.
         imgAvatar = new CircleImage
         {  BorderColor = Color.White,
            FillColor = Color.Transparent,
            BorderThickness = 1,
            HeightRequest = 64,
            WidthRequest = 64,
            Source = ImageSource.FromFile("uperson.png")
         };
         btNavigation = new Button
         {
            Style = Styles.ButtonStyleThemeGreen,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Text = "  " + AppLocalization.BTN_NAVIGATION + "  ",
            Command = new Command(() => Click_Navigate())
         };

         lblTitle = new Label
         {
            TextColor = Colors.DarkGray,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Center,
            FontSize = FontSizeHelper.GetFontSize(NSFontSize.LargePlus)
         };

         Frame contentframe = new Frame
         {
            Margin = new Thickness(10, 0, 10, 10),
            BorderColor = Colors.OutLineColor,
            HasShadow = Styles.HasCardGroupShadow,
            Content = new StackLayout
            {
               BackgroundColor = Color.White,
               VerticalOptions = LayoutOptions.FillAndExpand,
               HorizontalOptions = LayoutOptions.FillAndExpand,
               Orientation = StackOrientation.Vertical,
               Spacing = 2,
               Children=
               {
                  new StackLayout
                  {
                     HorizontalOptions = LayoutOptions.FillAndExpand,
                     Orientation = StackOrientation.Horizontal,
                     Children =
                     {
                        imgAvatar,
                        lblTitle
                     }
                  },
                  new StackLayout
                  {
                     HorizontalOptions = LayoutOptions.Center,
                     Orientation = StackOrientation.Horizontal,
                     Children =
                     {
                        btNavigation
                     }
                  }
               }
            }
         };
         Content = contentframe; 
      }

      public void Click_Navigate() {
         // The coordinates and label come from the stored pin, and the last argument is the
         // inverse of the boolean app parameter P1160.
         DependencyService.Get<INavigationApp>().Open(
            _pin.Position.Latitude,
            _pin.Position.Longitude, 
            _pin.Title,
            !ParamHelper.GetBoolParameterValue("P1160"));
      }
      public void GetPin(NSRouteMapPin pin) {
         _pin = pin;
         // The avatar text is the first two characters of the title, so "Berlin" gives "Be", while
         // a one-character or empty title is passed unchanged.
         var imgdata = DependencyService.Get<IAvatarCreator>().CreateAvatar(pin.Title.Length>1?pin.Title.Substring(0,2):pin.Title);
         // The factory wraps the same byte array in a new MemoryStream on each call, so the image
         // can be loaded more than once.
         imgAvatar.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(imgdata));

         lblTitle.Text = pin.Title;
      }
   }
}
