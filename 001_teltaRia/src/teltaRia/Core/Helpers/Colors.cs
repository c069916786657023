/*
 * Supplies UI colors as static members of a struct: the property getters build a Color on every
 * read, while the four public fields are created once and can be reassigned by any code.
 */
using Xamarin.Forms;

namespace teltaRia.Core.Helpers
{
    public struct Colors
	{
        public static Color OutLineColor
        {
            get
            {
                // Both branches return Color.LightGray, so the result is the same on iOS and on
                // every other platform.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    return Color.LightGray;
                }

                return Color.LightGray;
            }
        }

        public static Color DarkGray
        {
            get
            {
                return Color.FromHex("#333333");
            }
        }

        /// <summary>
        /// This custom hex gray is not the same value as Xamarin's Color.LightGray, which
        /// OutLineColor returns.
        /// </summary>
        public static Color LightGray
        {
            get
            {
                return Color.FromHex("#B4BCBC");
            }
        }

        public static Color MainColor
        {
            get
            {
                return Color.FromHex("#F44336");
            }
        }

        public static Color EntryBackColor
        {
            get
            {
                return Color.FromHex("#FFFFF");
            }
        }

        public static Color MediumGrey = Color.FromHex("#9fa4a8");
        public static Color HavyLightGrey = Color.FromHex("#E0E0E0");
        public static Color Red = Color.FromHex("#FF0000");
        public static Color DarkGreen = Color.FromHex("#006400");

        public static Color TextColor
        {
            get
            {
                return Color.Black;
            }
        }

        public static Color TabButtonTextColor
        {
            get
            {
                return Color.Gray;
            }
        }

        /// <summary>
        /// Reads MainColor, so changing MainColor also changes the selected tab text color and
        /// ButtonTabSelectedStyle.
        /// </summary>
        public static Color TabButtonSelectedTextColor
        {
            get
            {
                return MainColor;
            }
        }
    }
}
