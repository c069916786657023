/*
 * Layout options that pair each alignment with an expanding variant, with the same names as
 * Xamarin.Forms layout options.
 */
namespace teltaRia.Core.Objects
{
    public enum enumMobileObjectViewLayoutOption
    {
        FillAndExpand = 0,
        Fill = 1,
        Center = 2,
        CenterAndExpand = 3,
        Start = 4,
        StartAndExpand = 5,
        End = 6,
        EndAndExpand = 7,
    }
}
