/*
 * Route sort orders: A to Z, Z to A, by visit, nearby or priority.
 */
namespace teltaRia.Pages
{
    public enum enumRouteSortType
    {
        byAZ = 0,
        byZA = 1,
        byVisit = 2,
        Nearby = 3,
        Priority = 4
    }
}
