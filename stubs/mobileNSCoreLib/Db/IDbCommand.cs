// Stand-in for mobileNSCoreLib (the maker's core library, not served): a statement with positional "?" parameters, bound in the order they are added.
using System;

namespace mobileNSCoreLib.Db
{
    public interface IDbCommand : IDisposable
    {
        void AddParameter(string name, DbType type, object value);

        void AddParameter(string name, DbType type, object value, int size);

        void Execute();

        void ClearParamaters();
    }
}
