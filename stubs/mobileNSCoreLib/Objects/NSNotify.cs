// Stand-in for mobileNSCoreLib (the maker's core library, not served): a message for the user (OnNotify of pages and application).
namespace mobileNSCoreLib.Objects
{
    public class NSNotify
    {
        public enumNotifyType Type { get; set; }

        public string Data { get; set; }
    }
}
