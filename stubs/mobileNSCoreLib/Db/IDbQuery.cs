// Stand-in for mobileNSCoreLib (the maker's core library, not served): a query read row by row with Read() and GetValue*(column).
using System;

namespace mobileNSCoreLib.Db
{
    public interface IDbQuery : IDisposable
    {
        bool Read();

        string GetValueString(int index);

        string GetValueString(string column);

        int? GetValueInt32(int index);

        int? GetValueInt32(string column);

        double? GetValueDouble(int index);

        bool? GetValueBool(int index);

        DateTime? GetValueDateTime(int index);

        void Execute(string sql);

        void ExecuteTemp(string sql);
    }
}
