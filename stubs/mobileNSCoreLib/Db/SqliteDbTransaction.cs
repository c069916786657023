// Stand-in for mobileNSCoreLib (the maker's core library, not served): IDbTransaction on SQLite; one begun inside another is a savepoint.
namespace mobileNSCoreLib.Db
{
    public class SqliteDbTransaction : IDbTransaction
    {
        private readonly SqliteDatabase database;
        private bool active;
        private string savepoint;

        internal SqliteDbTransaction(SqliteDatabase database)
        {
            this.database = database;
        }

        public void Begin()
        {
            if (active)
            {
                return;
            }
            savepoint = database.BeginTransaction();
            active = true;
        }

        public void Commit()
        {
            if (!active)
            {
                return;
            }
            active = false;
            database.CommitTransaction(savepoint);
        }

        public void RollBack()
        {
            if (!active)
            {
                return;
            }
            active = false;
            database.RollbackTransaction(savepoint);
        }

        /// <summary>A transaction left open is rolled back.</summary>
        public void Dispose()
        {
            RollBack();
        }
    }
}
