// Stand-in for mobileNSCoreLib (the maker's core library, not served): the font size (in points) for a named size, on a phone's scale.
namespace mobileNSCoreLib.UI
{
    public static class FontSizeHelper
    {
        public static double GetFontSize(NSFontSize size = NSFontSize.Default)
        {
            switch (size)
            {
                case NSFontSize.Size7:
                    return 7;
                case NSFontSize.UltraSmall:
                case NSFontSize.Tiny:
                    return 8;
                case NSFontSize.Mini:
                case NSFontSize.Size9:
                case NSFontSize.XS:
                case NSFontSize.ExtraSmall:
                case NSFontSize.VerySmall:
                    return 9;
                case NSFontSize.Micro:
                case NSFontSize.XSmall:
                    return 10;
                case NSFontSize.Little:
                    return 11;
                case NSFontSize.S:
                case NSFontSize.Small:
                case NSFontSize.SMALL:
                case NSFontSize.Info:
                    return 12;
                case NSFontSize.Middle:
                    return 15;
                case NSFontSize.Medium:
                case NSFontSize.Subtitle:
                    return 16;
                case NSFontSize.Main:
                    return 18;
                case NSFontSize.Large:
                    return 20;
                case NSFontSize.LargePlus:
                    return 22;
                case NSFontSize.XL:
                    return 24;
                case NSFontSize.ExtraLarge:
                    return 26;
                case NSFontSize.FourthLarge:
                    return 28;
                default:
                    return 14;
            }
        }
    }
}
