// Stand-in for mobileNSCoreLib (the maker's core library, not served): what a database progress notice carries.
namespace mobileNSCoreLib.Db
{
    public class NotifyDbEventData
    {
        public int Percentage { get; set; }

        public string Label { get; set; }
    }
}
