// Stand-in for mobileNSCoreLib (the maker's core library, not served): named by a using alias in one page, which uses nothing of it.
namespace mobileNSCoreLib.Uix
{
    public enum ValueType
    {
    }
}
