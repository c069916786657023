/*
 * Builds a popup card holding a text entry that opens the URL keyboard, above a row with a Cancel
 * and a Save button, each of which closes the popup when tapped.
 */
using System;

using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

using teltaRia.Core.Helpers;
using Rg.Plugins.Popup.Pages;
using teltaRia.Resx;

namespace teltaRia.Pages.Popups
{
    public class ppIpConfig : PopupPage
    {
        /// <summary>
        /// Kept as a field rather than a local so the entered text stays reachable from other
        /// members of the page.
        /// </summary>
        Entry edtIP;

        public ppIpConfig()
        {
            edtIP = new Entry()
            {
                Keyboard = Keyboard.Url,
            };

            // The 30-unit margin insets the white card from the popup overlay, and the 60-unit
            // vertical padding leaves space above and below the entry and the button row.
            StackLayout backgroundStack = new StackLayout
            {
                Margin = new Thickness(30, 30, 30, 30),
                Padding = new Thickness(20, 60, 20, 60),
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Vertical,
                Children =
                {
                  edtIP,
                  new StackLayout
                  {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                      new Button {
                        // Both buttons take their look from the shared Styles helper: red for
                        // cancel, green for save.
                        Style = Styles.ButtonStyleThemeRed,
                        Text = AppLocalization.BTN_CANCEL,
                        Command = new Command(async () => {
                          // Pops the topmost popup, which is this page, from the Rg.Plugins popup
                          // stack.
                          await PopupNavigation.Instance.PopAsync();
                        })
                      },
                      new Button {
                        Style = Styles.ButtonStyleThemeGreen,
                        Text = AppLocalization.BTN_SAVE,
                        Command = new Command(async () => {
                          await PopupNavigation.Instance.PopAsync();
                        })
                      }

                    }
                  },
                }
            };

            // The whole card becomes the page content, so the popup shows nothing else.
            this.Content = backgroundStack; 

        }
    }
}
