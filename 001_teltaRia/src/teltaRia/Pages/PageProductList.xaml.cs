/*
 * Product list display modes, catalog or list, and sort orders for the list, with None as the zero
 * default.
 */
using System.Collections.Generic;

namespace teltaRia.Pages
{
    public enum enumProductListType 
    {
        Catalog = 0,
        List = 1
    }
    
    public enum enumProductListSort
    {
        None = 0,
        byCode = 1,
        byName = 2,
        byPrice = 3,
        byPriceDesc = 4,
        byCategory = 5
    }
}
