/*
 * Layout direction of a mobile object view: vertical or horizontal.
 */
namespace teltaRia.Core.Objects
{
    public enum enumMobileObjectViewLayoutDirection
    {
        Vertical = 0,
        Horizontal = 1
    }
}
