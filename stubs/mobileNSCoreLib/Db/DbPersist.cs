// Stand-in for mobileNSCoreLib (the maker's core library, not served): imported with "using static" by one file, which uses none of its members.
namespace mobileNSCoreLib.Db
{
    public static class DbPersist
    {
    }
}
