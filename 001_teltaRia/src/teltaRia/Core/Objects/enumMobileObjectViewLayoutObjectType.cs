/*
 * Element kinds in a mobile object view layout, from groups and items to tabs.
 */
namespace teltaRia.Core.Objects
{
    public enum enumMobileObjectViewLayoutObjectType
    {
        LayoutGroup = 0,
        LayoutViewItem = 1,
        Tab = 2,
        LayoutViewGroup = 3,
        VerticalLayoutView = 4,
        Layout = 5,
    }
}
