/*
 * Builds Xamarin.Forms Style objects and a navigation-bar setup for the app's pages from fixed
 * setters. Every style property constructs a new Style on each read, so two controls never share
 * an instance, and font sizes from FontSizeHelper or Device.GetNamedSize are looked up at that
 * moment. Some setters draw colors from the Colors struct, others use hex literals or Xamarin's
 * own Color members, so editing Colors only affects the former. Most styles target Button; the
 * exceptions target Picker, Entry and ImageButton.
 */
using Xamarin.Forms;
using mobileNSCoreLib.UI;

namespace teltaRia.Core.Helpers
{
	/// <summary>
	/// All members are static; nothing here depends on an instance.
	/// </summary>
	public class Styles
    {
        /// <summary>
        /// Returns false only on iOS and true on every other platform, evaluated on each read from
        /// Device.RuntimePlatform.
        /// </summary>
        public static bool HasCardGroupShadow
        {
            get
            {
                return Device.RuntimePlatform != Device.iOS;
            }
        }

        /// <summary>
        /// Sets the bar background to Colors.MainColor and the bar text to white on the page passed
        /// in, then returns that same instance, so it can wrap a constructor call; a null page
        /// throws NullReferenceException at the first assignment.
        /// </summary>
        public static NavigationPage GenerateNavigationPage(NavigationPage page)
        {
            page.BarBackgroundColor = Colors.MainColor;
            page.BarTextColor = Color.White;
            return page;
        }

        /// <summary>
        /// Uses a hex blue literal with white text rather than any value from Colors, so it does
        /// not follow the app's main color.
        /// </summary>
        public static Style PickerStyle
        {
            get
            {
                
                var style = new Style(typeof(Picker))
                {
                    Setters = {
                    new Setter { Property = Picker.BackgroundColorProperty, Value =  Color.FromHex("#0091EA")},
                    new Setter { Property = Picker.TextColorProperty, Value =  Color.White},
                    }
                };

                return style;
            }
        }

        /// <summary>
        /// Transparent, borderless button that fills and expands in both directions; the white
        /// border color has no visible effect while the border width is 0.
        /// </summary>
        public static Style EntryKeypadButtonStyle
        {
            get
            {
                var style = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value =  Color.Transparent },
                    new Setter { Property = Button.HorizontalOptionsProperty, Value =  LayoutOptions.FillAndExpand },
                    new Setter { Property = Button.VerticalOptionsProperty, Value =  LayoutOptions.FillAndExpand },
                    new Setter { Property = Button.BorderWidthProperty, Value =  0},
                    new Setter { Property = Button.BorderColorProperty, Value =  Color.White},

                    }
                };

                return style;
            }
        }

        /// <summary>
        /// Same setters as EntryKeypadButtonStyle plus an explicit zero margin on all four sides.
        /// </summary>
        public static Style EntryKeypadButtonSmallStyle
        {
            get
            {
                var style = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value =  Color.Transparent },
                    new Setter { Property = Button.HorizontalOptionsProperty, Value =  LayoutOptions.FillAndExpand },
                    new Setter { Property = Button.VerticalOptionsProperty, Value =  LayoutOptions.FillAndExpand },
                    new Setter { Property = Button.BorderWidthProperty, Value =  0},
                    new Setter { Property = Button.BorderColorProperty, Value =  Color.White},
                    new Setter { Property = Button.MarginProperty, Value =  new Thickness(0,0,0,0)},

                    }
                };

                return style;
            }
        }

        /// <summary>
        /// Leaves out the fill-and-expand layout options of the other two keypad styles, so the
        /// button keeps its default options within its container.
        /// </summary>
        public static Style EntryKeypadButtonInGridStyle
        {
            get
            {
                var style = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value =  Color.Transparent },
                    new Setter { Property = Button.BorderWidthProperty, Value =  0},
                    new Setter { Property = Button.BorderColorProperty, Value =  Color.White},

                    }
                };

                return style;
            }
        }

        /// <summary>
        /// Takes background and text color from Colors and a medium size from FontSizeHelper, read
        /// when this property is accessed.
        /// </summary>
        public static Style EntryStyle
        {
            get
            {
                var barStyle = new Style(typeof(Entry))
                {
                    Setters = {
                    new Setter { Property = Entry.BackgroundColorProperty, Value =  Colors.EntryBackColor },
                    new Setter { Property = Entry.TextColorProperty, Value =  Colors.TextColor },
                    new Setter { Property = Entry.FontSizeProperty, Value =  FontSizeHelper.GetFontSize(NSFontSize.Medium)},

                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// The background literal equals the hex of Colors.MainColor but is written separately, so
        /// changing MainColor does not recolor this button.
        /// </summary>
        public static Style ButtonStyleThemeRed
        {
            get
            {
                var barStyle = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value =  Color.FromHex("#F44336")},
                    new Setter { Property = Button.TextColorProperty, Value =  Color.White},
                    new Setter { Property = Button.FontSizeProperty, Value =  FontSizeHelper.GetFontSize(NSFontSize.Medium)},
                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// Green hex background with white medium text; same setter shape as the red and orange
        /// variants.
        /// </summary>
        public static Style ButtonStyleThemeGreen
        {
            get
            {
                var barStyle = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value =  Color.FromHex("#4caf50")},
                    new Setter { Property = Button.TextColorProperty, Value =  Color.White},
                    new Setter { Property = Button.FontSizeProperty, Value =  FontSizeHelper.GetFontSize(NSFontSize.Medium)},

                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// The border uses Xamarin's Color.DarkGray, not the darker #333333 of Colors.DarkGray,
        /// because Color here is the Xamarin.Forms type.
        /// </summary>
        public static Style ButtonEntryStyle
        {
            get
            {
                var barStyle = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value =  Colors.EntryBackColor},
                    new Setter { Property = Button.TextColorProperty, Value =  Color.Black},
                    new Setter { Property = Button.FontSizeProperty, Value =  FontSizeHelper.GetFontSize(NSFontSize.Medium)},
                    new Setter { Property = Button.BorderWidthProperty, Value =  2},
                    new Setter { Property = Button.BorderColorProperty, Value =  Color.DarkGray},
                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// Has exactly the same setters as ButtonEntryStyle, so changing one does not change the
        /// other.
        /// </summary>
        public static Style ButtonEntryStyle2
        {
            get
            {
                var barStyle = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value =  Colors.EntryBackColor},
                    new Setter { Property = Button.TextColorProperty, Value =  Color.Black},
                    new Setter { Property = Button.FontSizeProperty, Value =  FontSizeHelper.GetFontSize(NSFontSize.Medium)},
                    new Setter { Property = Button.BorderWidthProperty, Value =  2},
                    new Setter { Property = Button.BorderColorProperty, Value =  Color.DarkGray},
                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// Targets ImageButton rather than Button, so it applies only to image buttons; a width-1
        /// border is set but drawn in a transparent color.
        /// </summary>
        public static Style ButtonTransparentStyle
        {
            get
            {
                var barStyle = new Style(typeof(ImageButton))
                {
                    Setters = {
                    new Setter { Property = ImageButton.BackgroundColorProperty, Value =  Color.Transparent},

                    new Setter { Property = ImageButton.BorderWidthProperty, Value =  1},
                    new Setter { Property = ImageButton.BorderColorProperty, Value = Color.Transparent},

                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// Also identical in setters to ButtonEntryStyle: black text, entry background color and a
        /// 2-unit Xamarin DarkGray border.
        /// </summary>
        public static Style ButtonEntryStyleBlack
        {
            get
            {
                var barStyle = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value =  Colors.EntryBackColor},
                    new Setter { Property = Button.TextColorProperty, Value =  Color.Black},
                    new Setter { Property = Button.FontSizeProperty, Value =  FontSizeHelper.GetFontSize(NSFontSize.Medium)},
                    new Setter { Property = Button.BorderWidthProperty, Value =  2},
                    new Setter { Property = Button.BorderColorProperty, Value =  Color.DarkGray},
                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// Dark orange hex background with white medium text, otherwise shaped like the red and
        /// green variants.
        /// </summary>
        public static Style ButtonStyleThemeOrange
        {
            get
            {
                var barStyle = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value =  Color.FromHex("#E65100")},
                    new Setter { Property = Button.TextColorProperty, Value =  Color.White},
                    new Setter { Property = Button.FontSizeProperty, Value =  FontSizeHelper.GetFontSize(NSFontSize.Medium)},

                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// Near-white hex background with dim gray text at medium size.
        /// </summary>
        public static Style ButtonStyleThemeWhite
        {
            get
            {
                var barStyle = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value =  Color.FromHex("#EEEEEE")},
                    new Setter { Property = Button.TextColorProperty, Value =  Color.DimGray},
                    new Setter { Property = Button.FontSizeProperty, Value =  FontSizeHelper.GetFontSize(NSFontSize.Medium)},

                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// The only style here sized with NSFontSize.Micro; background is Xamarin's Color.DarkGray
        /// with black text.
        /// </summary>
        public static Style ButtonStyleThemeGray
        {
            get
            {
                var barStyle = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value = Color.DarkGray},
                    new Setter { Property = Button.TextColorProperty, Value =  Color.Black},
                    new Setter { Property = Button.FontSizeProperty, Value =  FontSizeHelper.GetFontSize(NSFontSize.Micro)},

                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// Light gray background with a black 2-unit border; the checked counterpart below sets no
        /// border at all.
        /// </summary>
        public static Style ButtonStyleUnCheck
        {
            get
            {
                var barStyle = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromHex("#BDBDBD")},
                    new Setter { Property = Button.TextColorProperty, Value =  Color.Black},
                    new Setter { Property = Button.BorderColorProperty, Value =  Color.Black},
                    new Setter { Property = Button.BorderWidthProperty, Value =  2},
                    new Setter { Property = Button.FontSizeProperty, Value =  FontSizeHelper.GetFontSize(NSFontSize.Medium)},

                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// Both colors are hex literals and there are no border setters, so when a button switches
        /// to this style from ButtonStyleUnCheck, border width and color fall back to what other
        /// sources set.
        /// </summary>
        public static Style ButtonStyleCheck
        {
            get
            {
                var barStyle = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromHex("#4DB6AC")},
                    new Setter { Property = Button.TextColorProperty, Value =  Color.FromHex("#1DE9B6")},
                    new Setter { Property = Button.FontSizeProperty, Value =  FontSizeHelper.GetFontSize(NSFontSize.Medium)},

                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// Font size is the named Small size measured for Label, while the selected variant
        /// measures for Button, so the two can differ; text uses Colors.TabButtonTextColor.
        /// </summary>
        public static Style ButtonTabStyle
        {
            get
            {
                var barStyle = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.FontSizeProperty, Value =  Device.GetNamedSize(NamedSize.Small, typeof(Label))},
                    new Setter { Property = Button.FontAttributesProperty, Value =  FontAttributes.Bold},
                    new Setter { Property = Button.BackgroundColorProperty, Value =  Color.White},
                    new Setter { Property = Button.TextColorProperty, Value =  Colors.TabButtonTextColor},
                    new Setter { Property = Button.BorderWidthProperty, Value =  0},

                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// Matches ButtonTabStyle apart from the named-size target type and the text color, which
        /// follows Colors.MainColor through TabButtonSelectedTextColor.
        /// </summary>
        public static Style ButtonTabSelectedStyle
        {
            get
            {
                var barStyle = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.FontSizeProperty, Value =  Device.GetNamedSize(NamedSize.Small, typeof(Button))},
                    new Setter { Property = Button.FontAttributesProperty, Value =  FontAttributes.Bold},
                    new Setter { Property = Button.BackgroundColorProperty, Value =  Color.White},
                    new Setter { Property = Button.TextColorProperty, Value =  Colors.TabButtonSelectedTextColor},
                    new Setter { Property = Button.BorderWidthProperty, Value =  0},

                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// Sets only a transparent background; all other button properties stay at their defaults
        /// or come from elsewhere.
        /// </summary>
        public static Style ButtonTreeViewExpand
        {
            get
            {
                var barStyle = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value =  Color.Transparent},
                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// White background with Colors.DarkGray text, the custom #333333 gray, at the small font
        /// size from FontSizeHelper.
        /// </summary>
        public static Style ButtonStyleGroupSelected
        {
            get
            {
                var barStyle = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value =  Color.White},
                    new Setter { Property = Button.TextColorProperty, Value =  Colors.DarkGray},
                    new Setter { Property = Button.FontSizeProperty, Value =  FontSizeHelper.GetFontSize(NSFontSize.Small)},
                    
                    }
                };

                return barStyle;
            }
        }

        /// <summary>
        /// Inverse of the selected group style: transparent background and white text at the same
        /// small size.
        /// </summary>
        public static Style ButtonStyleGroupUnSelected
        {
            get
            {
                var barStyle = new Style(typeof(Button))
                {
                    Setters = {
                    new Setter { Property = Button.BackgroundColorProperty, Value =  Color.Transparent},
                    new Setter { Property = Button.TextColorProperty, Value =  Color.White},
                     new Setter { Property = Button.FontSizeProperty, Value =  FontSizeHelper.GetFontSize(NSFontSize.Small)},
                    
                    }
                };

                return barStyle;
            }
        }
    }
}
