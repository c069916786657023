/*
 * Numeric keypad popup that builds a number from button presses, shows it in a display label and
 * passes the final value to subscribers when OK is pressed. The constructor lays the display and
 * keys out in a 5-row, 4-column grid, and each key's command sends its text to ButtonClicked.
 * ButtonClicked keeps the typed text in valueStr and parses it into value after each press. On OK
 * it rounds value by keypad type, raises OnDismiss and pops the popup. Reset and ChangeType clear
 * the entry so one instance can be reused, and ChangeType also turns the separator key on or off
 * for integer entry.
 */
using System;
using System.Globalization;
using mobileNSCoreLib.UI;
using mobileNSCoreLib.Utils.Helpers;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.UI;
using teltaRia.Resx;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace teltaRia.Pages.Popups
{
    public class ppKeypadWithText : PopupPage
    {
        /// <summary>
        /// Raised on OK with the adjusted value, before the popup is popped.
        /// </summary>
        public event EventHandler<KeypadDismissEvent> OnDismiss;
        Label lbl;
        /// <summary>
        /// Raw typed text, including the culture's decimal separator; value is parsed from it, so
        /// it can hold text that does not parse, such as a lone separator.
        /// </summary>
        private string valueStr = "";
        /// <summary>
        /// Last successfully parsed number; a press that leaves valueStr unparseable keeps the
        /// previous value.
        /// </summary>
        public double value;
        /// <summary>
        /// Set by OK; while true, ButtonClicked ignores every press, so a second tap during the pop
        /// cannot raise OnDismiss again.
        /// </summary>
        public bool isClosing;

        public object selectedObject;
        private Label lblmsg;
        private Button commabtn;
        private String _message;
        /// <summary>
        /// Chooses the rounding applied on OK and whether the separator key can be used; Int
        /// disables it.
        /// </summary>
        private enumKeypadType type;
        private CultureInfo ci;
    
        public ppKeypadWithText(enumKeypadType keypadType, String message)
        {
            type = keypadType;
            _message = message;
            ci = CultureInfo.CurrentCulture;
            // Five auto-height rows and four equal-width columns: row 0 holds the display, rows
            // 1-3 hold digits 1-9 in columns 0-2, and row 4 holds the 0, separator and C keys; OK
            // sits in column 3.
            Grid grid2 = new Grid()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                WidthRequest = 100,
                HeightRequest = 100,
                ColumnSpacing = 2,
                RowSpacing = 2,
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                },
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
            // These styles differ only in background and text colour: fstyle is used for digits,
            // styleg for OK, and styleor for the separator and C keys.
            Style fstyle = new Style(typeof(Button))
            {
                Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromHex("#eee") },
                    new Setter { Property = Button.TextColorProperty, Value = Color.Black } ,
                        new Setter { Property = Button.BorderRadiusProperty, Value = 0 } ,
                    new Setter { Property = Button.FontSizeProperty, Value = 30 }
                }
            };

            Style styleg = new Style(typeof(Button))
            {
                Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromHex("#4CAF50") },
                    new Setter { Property = Button.TextColorProperty, Value = Color.White } ,
                        new Setter { Property = Button.BorderRadiusProperty, Value = 0 } ,
                    new Setter { Property = Button.FontSizeProperty, Value = 30 }
                }
            };
            Style styleor = new Style(typeof(Button))
            {
                Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromHex("#E8AD00") },
                    new Setter { Property = Button.TextColorProperty, Value = Color.White } ,
                        new Setter { Property = Button.BorderRadiusProperty, Value = 0 } ,
                    new Setter { Property = Button.FontSizeProperty, Value = 30 }
                }
            };
            Style stylegg = new Style(typeof(Button));
             stylegg.Setters.Add(new Setter { Property = Button.BackgroundColorProperty, Value = Colors.MainColor });
             stylegg.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.White }) ;
            stylegg.Setters.Add(new Setter { Property = Button.BorderRadiusProperty, Value=0 });
            stylegg.Setters.Add(new Setter { Property = Button.FontSizeProperty,Value=30});
            VALVIVIOButton b0 = new VALVIVIOButton
            {
                Style = fstyle,
                Text = "0",
                Command = new Command(() => { ButtonClicked("0"); })
            };
            VALVIVIOButton bok = new VALVIVIOButton
            {
                Style = styleg,
                Text = "OK",
                Command = new Command(() => { ButtonClicked("OK"); })
            };
            // Kept in a field because the '.' and C presses, Reset and ChangeType toggle it.
            commabtn = new VALVIVIOButton
            {
                Style = styleor,
                Text = ".",
                Command = new Command(() => { ButtonClicked("."); })
            };

            // Integer keypads blank and disable the separator so the keys cannot type a fraction.
            if (type == enumKeypadType.Int) {
                commabtn.Text = "";
                commabtn.IsEnabled = false;
            }

            // The display starts at 0, and ButtonClicked rewrites it after each press.
            lbl = new Label { Text = "0", BackgroundColor = Colors.DarkGray, HorizontalTextAlignment = TextAlignment.End, VerticalTextAlignment = TextAlignment.End, TextColor=Color.White, FontSize=50 };
   
            grid2.Children.Add(lbl, 0, 0);
            grid2.Children.Add(new VALVIVIOButton
            {
                Style = fstyle,
                Text = "1",
                Command = new Command(() => { ButtonClicked("1"); })
            }, 0, 1);
            grid2.Children.Add(new VALVIVIOButton
            {
                Style = fstyle,
                Text = "2",
                Command = new Command(() => { ButtonClicked("2"); })
            }, 1, 1);
            grid2.Children.Add(new VALVIVIOButton
            {
                Style = fstyle,
                Text = "3",
                Command = new Command(() => { ButtonClicked("3"); })
            }, 2, 1);
            grid2.Children.Add(new VALVIVIOButton
            {
                Style = fstyle,
                Text = "4",
                Command = new Command(() => { ButtonClicked("4"); })
            }, 0, 2);
            grid2.Children.Add(new VALVIVIOButton
            {
                Style = fstyle,
                Text = "5",
                Command = new Command(() => { ButtonClicked("5"); })
            }, 1, 2);
            grid2.Children.Add(new VALVIVIOButton
            {
                Style = fstyle,
                Text = "6",
                Command = new Command(() => { ButtonClicked("6"); })
            }, 2, 2);
            grid2.Children.Add(new VALVIVIOButton
            {
                Style = fstyle,
                Text = "7",
                Command = new Command(() => { ButtonClicked("7"); })
            }, 0, 3);
            grid2.Children.Add(new VALVIVIOButton
            {
                Style = fstyle,
                Text = "8",
                Command = new Command(() => { ButtonClicked("8"); })
            }, 1, 3);
            grid2.Children.Add(new VALVIVIOButton
            {
                Style = fstyle,
                Text = "9",
                Command = new Command(() => { ButtonClicked("9"); })
            }, 2, 3);

            grid2.Children.Add(b0, 0, 4);
            grid2.Children.Add(commabtn,2,4);
            grid2.Children.Add(new VALVIVIOButton
            {
                Style = styleor,
                Text = "C",
                Command = new Command(() => { ButtonClicked("C"); })
            }, 3, 4);

            // OK goes into row 1, and the row span set below stretches it over rows 1-3; span
            // calls made after Add still apply to children already placed.
            grid2.Children.Add(bok,3,1);
            lblmsg = new Label { Text=message,FontSize=FontSizeHelper.GetFontSize(NSFontSize.Normal),FontAttributes=FontAttributes.Bold };
            Grid.SetRowSpan(bok,3);
            Grid.SetColumnSpan(lbl,4);
            // The 0 key spans columns 0 and 1, which leaves column 2 for the separator.
            Grid.SetColumnSpan(b0, 2);
            StackLayout logoForm = new StackLayout { BackgroundColor = Color.White, Padding = new Thickness(5, 5, 5, 5), Children = { lblmsg,grid2 },
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center ,WidthRequest=320,HeightRequest=360};
            Content = logoForm;
        }

        public void SetLblMsg(String message)
        {
            lblmsg.Text = message;
        }
        /// <summary>
        /// Clears the entry for reuse; unlike ChangeType, it keeps the current type and leaves the
        /// separator key's text unchanged.
        /// </summary>
        public void Reset()
        {
            if (type != enumKeypadType.Int) commabtn.IsEnabled = true;
            valueStr = "";
            value = 0;
            lbl.Text = String.Format("{0:0.####}", value);
        }
        /// <summary>
        /// Switches the keypad type and clears the entry, then sets the separator key's text and
        /// enabled state to match the new type.
        /// </summary>
        public void ChangeType(enumKeypadType keypadType)
        {
            type = keypadType;
            valueStr = "";
            value = 0;
            lbl.Text = String.Format("{0:0.####}", value);
            if (type == enumKeypadType.Int)
            {
                commabtn.Text = "";
                commabtn.IsEnabled = false;
            } else
            {
                commabtn.Text = ".";
                commabtn.IsEnabled = true;
            }
        }
        /// <summary>
        /// Handles one key: '.', C and OK have their own handling, and any other text is appended
        /// as a digit. Example in a culture whose separator is '.': pressing 1, 2, '.', 5 builds
        /// "12.5", and the display shows 12.5.
        /// </summary>
        public void ButtonClicked(string sval)
        {
            if (isClosing)
                return;

            if (sval == ".")
            {
                // The separator key disables itself after one use so it can add only one separator
                // per entry; C, Reset or ChangeType turn it back on.
                valueStr += ci.NumberFormat.NumberDecimalSeparator;
                commabtn.IsEnabled = false;
            } else if (sval == "C")
            {
                // Clearing leaves valueStr empty; the parse below then throws and the error is
                // swallowed, so value stays at the 0 set here.
                valueStr = "";
                value = 0;
                if (type != enumKeypadType.Int)
                    commabtn.IsEnabled = true;
            } else if (sval == "OK")
            {
                isClosing = true;
                // Decimal counts come from a DecimalParameters object stored in the application's
                // Properties under "DPRM"; each keypad type rounds to its own count.
                DecimalParameters prms = AppVALVIVIO.Current.Properties["DPRM"] as DecimalParameters;
                if (type == enumKeypadType.Amount)
                {
                    value = FunctionHelper.Round(value, prms.AmountDecimals);
                } else if (type == enumKeypadType.Price)
                {
                    value = FunctionHelper.Round(value, prms.PriceDecimals);
                } else if (type == enumKeypadType.Rate)
                {
                    value = FunctionHelper.Round(value, prms.RateDecimals);
                } else if (type == enumKeypadType.Quantity)
                {
                    value = FunctionHelper.Round(value, prms.QuantityDecimals);
                } else if (type == enumKeypadType.Int)
                {
                    // The cast truncates toward zero instead of rounding, so 7.9 becomes 7.
                    value = (int)value;
                }
                OnDismiss?.Invoke(this, new KeypadDismissEvent(value));
                // PopAsync is started without being awaited.
                PopupNavigation.Instance.PopAsync(false);
            }
            else
                valueStr += sval;
            try
            {
                value = Convert.ToDouble(valueStr);
            }
            catch { }
            // The format shows at most four decimals and drops trailing zeros: 12.34567 shows as
            // 12.3457 and 12.50 as 12.5.
            lbl.Text=String.Format("{0:0.####}",value);
            
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
