/*
 * Shows a numeric keypad popup that builds a number from button presses and reports it to
 * subscribers when OK is pressed. The constructor lays out a five-row, four-column grid with a
 * display label on top, and every button sends its key string to ButtonClicked. ButtonClicked
 * appends to the text buffer valueStr, parses that buffer into value and refreshes the label. The
 * keypad type decides whether the decimal separator key is usable and how the result is rounded on
 * OK. ChangeType and Reset let a caller reuse one instance for another entry.
 */
using System;
using System.Globalization;
using mobileNSCoreLib.Utils.Helpers;
using teltaRia.Core.Helpers;
using teltaRia.Core.UI;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace teltaRia.Pages.Popups {
  public class ppKeypad : PopupPage {

    Label lbl;
    /// <summary>
    /// Raw typed characters, including the culture's decimal separator; value is always re-derived
    /// from this buffer.
    /// </summary>
    string valueStr = "";
    Button commabtn;
    public double value = 0;
    /// <summary>
    /// Set by OK and never cleared in this class; while true, ButtonClicked ignores every press.
    /// </summary>
    public bool isClosing = false;
    public object selectedObject;

    enumKeypadType type;
    /// <summary>
    /// Captured once at construction, so the separator that gets appended and the parse in
    /// ButtonClicked both follow the culture that was current then.
    /// </summary>
    CultureInfo ci;

    /// <summary>
    /// Raised on OK with the rounded or truncated number, before the popup is popped.
    /// </summary>
    public event EventHandler<KeypadDismissEvent> OnDismiss;

    public ppKeypad(enumKeypadType keypadType) {

      type = keypadType;
      ci = CultureInfo.CurrentCulture;

      Grid grid = new Grid() {
        VerticalOptions = LayoutOptions.FillAndExpand,
        HorizontalOptions = LayoutOptions.FillAndExpand,
        WidthRequest = 320,
        HeightRequest = 360,
        ColumnSpacing = 2,
        RowSpacing = 2,
      };
      // Row 0 holds the display, rows 1–3 the digits 1–9, and row 4 holds 0, the separator and C.
      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); //0
      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); //1
      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); //2
      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); //3
      grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); //4

      // Four equal star columns: digits fill columns 0–2, and column 3 holds OK and C.
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

      Style StyleNumber = new Style(typeof(Button)) {
        Setters =
        {
          new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromHex("#eee") },
          new Setter { Property = Button.TextColorProperty, Value = Color.Black },
          new Setter { Property = Button.BorderRadiusProperty, Value = 0 },
          new Setter { Property = Button.FontSizeProperty , Value = 30 }
        }
      };

      Style StyleOk = new Style(typeof(Button)) {
        Setters =
        {
          new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromHex("#4CAF50")},
          new Setter { Property = Button.TextColorProperty, Value = Color.White },
          new Setter { Property = Button.BorderRadiusProperty, Value = 0 },
          new Setter { Property = Button.FontSizeProperty , Value = 30 }
        }
      };

      Style StyleSpecial = new Style(typeof(Button)) {
        Setters =
        {
          new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromHex("#E8AD00")},
          new Setter { Property = Button.TextColorProperty, Value = Color.White },
          new Setter { Property = Button.BorderRadiusProperty, Value = 0 },
          new Setter { Property = Button.FontSizeProperty , Value = 30 }
        }
      };

      Style StyleDegrade = new Style(typeof(Button));
      StyleDegrade.Setters.Add(new Setter { Property = Button.BackgroundColorProperty, Value = Colors.MainColor});
      StyleDegrade.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.White});
      StyleDegrade.Setters.Add(new Setter { Property = Button.BorderRadiusProperty, Value = 0});
      StyleDegrade.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 30});

      VALVIVIOButton Button0 = new VALVIVIOButton() {
        Style = StyleNumber,
        Text = "0",
        Command = new Command(() => { ButtonClicked("0"); }),
      };

      VALVIVIOButton ButtonOk = new VALVIVIOButton() {
        Style = StyleOk,
        Text = "OK",
        Command = new Command(() => { ButtonClicked("OK"); }),
      };

      commabtn = new VALVIVIOButton() {
        Style = StyleSpecial,
        Text = ".",
        Command = new Command(() => { ButtonClicked("."); }),
      };

      // Integer keypads get a blank, disabled separator key so no fractional part can be typed.
      if( type == enumKeypadType.Int) {
        commabtn.Text = "";
        commabtn.IsEnabled = false;
      }

      lbl = new Label() { 
        Text = "0",
        BackgroundColor = Colors.DarkGray,
        HorizontalTextAlignment = TextAlignment.Center,
        VerticalTextAlignment = TextAlignment.Center,
        TextColor = Color.White,
        FontSize = 50,
      };

      grid.Children.Add(lbl, 0, 0);
      grid.Children.Add(new VALVIVIOButton() { 
        Style = StyleNumber,
        Text = "1",
        Command = new Command(() => { ButtonClicked("1"); }),
      }, 0, 1);

      grid.Children.Add(new VALVIVIOButton() {
        Style = StyleNumber,
        Text = "2",
        Command = new Command(() => { ButtonClicked("2"); }),
      }, 1, 1);

      grid.Children.Add(new VALVIVIOButton() {
        Style = StyleNumber,
        Text = "3",
        Command = new Command(() => { ButtonClicked("3"); }),
      }, 2, 1);

      grid.Children.Add(new VALVIVIOButton() {
        Style = StyleNumber,
        Text = "4",
        Command = new Command(() => { ButtonClicked("4"); }),
      }, 0, 2);

      grid.Children.Add(new VALVIVIOButton() {
        Style = StyleNumber,
        Text = "5",
        Command = new Command(() => { ButtonClicked("5"); }),
      }, 1, 2);

      grid.Children.Add(new VALVIVIOButton() {
        Style = StyleNumber,
        Text = "6",
        Command = new Command(() => { ButtonClicked("6"); }),
      }, 2, 2);

      grid.Children.Add(new VALVIVIOButton() {
        Style = StyleNumber,
        Text = "7",
        Command = new Command(() => { ButtonClicked("7"); }),
      }, 0, 3);

      grid.Children.Add(new VALVIVIOButton() {
        Style = StyleNumber,
        Text = "8",
        Command = new Command(() => { ButtonClicked("8"); }),
      }, 1, 3);

      grid.Children.Add(new VALVIVIOButton() {
        Style = StyleNumber,
        Text = "9",
        Command = new Command(() => { ButtonClicked("9"); }),
      }, 2, 3);

      grid.Children.Add(Button0, 0, 4);
      grid.Children.Add(commabtn, 2, 4);

      grid.Children.Add(new VALVIVIOButton() {
        Style = StyleSpecial,
        Text = "C",
        Command = new Command(() => { ButtonClicked("C"); }),
      }, 3, 4);


      grid.Children.Add(ButtonOk, 3, 1);
      // OK sits in column 3 and spans rows 1–3, beside the digits 1–9.
      Grid.SetRowSpan(ButtonOk, 3);

      Grid.SetColumnSpan(lbl, 4);
      // Zero fills columns 0–1 of the bottom row, leaving column 2 for the separator.
      Grid.SetColumnSpan(Button0, 2);

      StackLayout back = new StackLayout {
        Padding = new Thickness(5, 5, 5, 5),
        BackgroundColor = Color.White,
        HorizontalOptions = LayoutOptions.Center,
        VerticalOptions = LayoutOptions.Center,
        WidthRequest = 320,
        HeightRequest = 360,
      };
      back.Children.Add(grid);
      Content = back;

      this.WidthRequest = 320;
      this.HeightRequest = 360;
    }

    /// <summary>
    /// Clears the buffer and the display and re-enables the separator for non-Int types; the
    /// separator's text is left as it is.
    /// </summary>
    public void Reset() {
      if(type != enumKeypadType.Int) {
        commabtn.IsEnabled = true;
      }
      valueStr = "";
      value = 0;
      lbl.Text = string.Format("{0:0.####}", value);
    }

    /// <summary>
    /// Switches the rounding mode, clears any typed value, and shows or hides the separator key to
    /// match the new type.
    /// </summary>
    public void ChangeType(enumKeypadType keypadType) {
      type = keypadType;
      valueStr = "";
      value = 0;
      lbl.Text = string.Format("{0:0.####}", value);

      if (type == enumKeypadType.Int) {
        commabtn.Text = "";
        commabtn.IsEnabled = false;
      } else {
        commabtn.Text = ".";
        commabtn.IsEnabled = true;
      }
    }
    /// <summary>
    /// Pressing 1, the separator and 5 under a culture that uses "." gives valueStr "1.5", value
    /// 1.5 and the label "1.5".
    /// </summary>
    public void ButtonClicked(string sval) {

      if (isClosing) return;
      if (sval == ".") {
        // Disabling the key after one use keeps the buffer to a single separator, so it stays
        // parseable.
        valueStr += ci.NumberFormat.NumberDecimalSeparator;
        commabtn.IsEnabled = false;
      } else if (sval == "C") {
        // Value is zeroed here because parsing the empty buffer below fails and would leave the
        // old number.
        valueStr = "";
        value = 0;
        if(type != enumKeypadType.Int) {
          commabtn.IsEnabled = true;
        }
      } else if (sval == "OK") {
        isClosing = true;

        // Reads the app-wide DecimalParameters stored under "DPRM". For Amount, Price, Rate and
        // Quantity this entry must exist and be of that type, or the next lines fail.
        DecimalParameters dpr = Application.Current.Properties["DPRM"] as DecimalParameters;
        if (type == enumKeypadType.Amount) {
          value = FunctionHelper.Round(value, dpr.AmountDecimals);
        } else if (type == enumKeypadType.Price) {
          value = FunctionHelper.Round(value, dpr.PriceDecimals);
        } else if (type == enumKeypadType.Rate) {
          value = FunctionHelper.Round(value, dpr.RateDecimals);
        } else if (type == enumKeypadType.Quantity) {
          value = FunctionHelper.Round(value, dpr.QuantityDecimals);
        } else if (type == enumKeypadType.Int) {
          // The cast truncates toward zero, so 3.7 becomes 3 and -2.9 becomes -2.
          value = (int)value;
        }

        OnDismiss?.Invoke(this, new KeypadDismissEvent(value));
        // Closes without animation and is not awaited, so the code below still runs after the
        // popup has been dismissed.
        PopupNavigation.Instance.PopAsync(false);
      } else {
        valueStr += sval;
      }
      try {
        // Parses with the current culture, which matches the separator appended earlier. On a
        // parse failure, such as an empty buffer, value keeps its previous number.
        value = Convert.ToDouble(valueStr);
      } catch {
        //ignore
      }
      // Shows at most four decimals with no trailing zeros, for example 1.23456 as "1.2346" and
      // 2.50 as "2.5".
      lbl.Text = string.Format("{0:0.####}", value);
    }

    /// <summary>
    /// Only defers to the base popup behaviour; no keypad state is touched when the page disappears
    /// or appears.
    /// </summary>
    protected override void OnDisappearing() {

      base.OnDisappearing();
    }

    protected override void OnAppearing() {

      base.OnAppearing();
    }
  }
}
