// Stand-in for mobileNSCoreLib (the maker's core library, not served): the named font sizes, every name the app uses.
namespace mobileNSCoreLib.UI
{
    public enum NSFontSize
    {
        Size7,
        UltraSmall,
        Tiny,
        Mini,
        Size9,
        XS,
        ExtraSmall,
        VerySmall,
        Micro,
        XSmall,
        Little,
        S,
        Small,
        SMALL,
        Info,
        Default,
        Normal,
        Regular,
        Standart,
        Middle,
        Medium,
        Subtitle,
        Main,
        Large,
        LargePlus,
        XL,
        ExtraLarge,
        FourthLarge
    }
}
