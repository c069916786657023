// Stand-in for mobileNSCoreLib (the maker's core library, not served): master-detail page that opens menu choices as its detail.
using Xamarin.Forms;

namespace mobileNSCoreLib.Paging
{
    public class NSMasterPage : MasterDetailPage
    {
        // The page becomes the root of a new navigation stack in Detail and the menu closes.
        public void NavigatePage(Page page)
        {
            Detail = new NavigationPage(page);
            IsPresented = false;
        }
    }
}
