/*
 * Shows a tabbed documents page whose two tabs, a slip list and a collection list, receive the
 * same in-visit flag. Notifications go to the running application, and refresh requests go to both
 * tabs.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Extentions;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Resx;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace teltaRia.Pages
{
    public class pgDocuments : TabbedPage, mobileNSCoreLib.Paging.INSPage
    {
        public pgDocuments(bool isInVisit)
        {
            Title = AppLocalization.LBL_DOCUMENTS;
            Icon = null;

            // Sets the shared application property "OFV" to false each time this page is built.
            Application.Current.Properties["OFV"] = false;

            Children.Add(new pgSlipList(isInVisit));
            Children.Add(new pgCollectionList(isInVisit));
        }
        public void OnNotify(NSNotify nSNotify)
        {
            (Application.Current as NSApplication).OnNotify(nSNotify);
        }
        public void RefreshPage()
        {
            // Refreshes the tabs in the order they were added: slips first, then collections.
            if (Children.Count > 0)
            {
                (Children[0] as INSPage).RefreshPage();
                (Children[1] as INSPage).RefreshPage();
            }
        }
    }
}
