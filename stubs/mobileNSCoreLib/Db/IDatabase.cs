// Stand-in for mobileNSCoreLib (the maker's core library, not served): the local database the app reaches through DbService.database.
using System;

namespace mobileNSCoreLib.Db
{
    public interface IDatabase
    {
        string databasePath { get; }

        event EventHandler<NotifyDbEventArgs> OnNotifyDb;

        void SetDbName(string fileName);

        bool IsDatabaseExists();

        void Connect();

        int GetDbVersion();

        void CreateDatabase(string[] statements);

        IDbQuery CreateQuery();

        IDbQuery CreateQuery(string sql);

        IDbCommand CreateCommand(string sql);

        IDbTransaction CreateTransaction();
    }
}
