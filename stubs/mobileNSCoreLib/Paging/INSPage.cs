// Stand-in for mobileNSCoreLib (the maker's core library, not served): what every page of the app offers to the others.
using mobileNSCoreLib.Objects;

namespace mobileNSCoreLib.Paging
{
    public interface INSPage
    {
        void OnNotify(NSNotify data);

        void RefreshPage();
    }
}
