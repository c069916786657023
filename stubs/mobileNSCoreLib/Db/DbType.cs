// Stand-in for mobileNSCoreLib (the maker's core library, not served): the parameter types IDbCommand.AddParameter takes.
namespace mobileNSCoreLib.Db
{
    public enum DbType
    {
        String,
        Int32,
        Double,
        Boolean,
        DateTime,
        TypeInteger32,
        Decimal,
        TypeBoolean,
        Date,
        Number,
        TypeString,
        Bool,
        Real
    }
}
