/*
 * Product list filters, where AllProducts and All are distinct values, zero and four.
 */
namespace teltaRia.Core.Objects
{
    public enum enumProductFilterType
    {
        AllProducts = 0,
        Items = 1,
        Problematic = 2,
        Favorites = 3,
        All = 4,
        PriceList = 5,
    }
}
