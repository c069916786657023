// Stand-in for mobileNSCoreLib (the maker's core library, not served): the IDatabase on a SQLite file (Microsoft.Data.Sqlite), one connection shared by all queries.
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace mobileNSCoreLib.Db
{
    public class SqliteDatabase : IDatabase
    {
        private readonly object syncRoot = new object();
        private readonly string folder;
        private string dbName;
        private SqliteConnection connection;
        private SqliteTransaction transaction;
        private int savepointCount;

        /// <summary>Folder of the database files when the constructor is given none (the device sets it).</summary>
        public static string DataFolder { get; set; }

        public SqliteDatabase()
            : this(null)
        {
        }

        public SqliteDatabase(string dataFolder)
        {
            folder = dataFolder;
        }

        public event EventHandler<NotifyDbEventArgs> OnNotifyDb;

        public string databasePath
        {
            get
            {
                if (string.IsNullOrEmpty(dbName))
                {
                    return null;
                }
                return Path.Combine(GetFolder(), dbName);
            }
        }

        internal object SyncRoot
        {
            get { return syncRoot; }
        }

        public void SetDbName(string fileName)
        {
            lock (syncRoot)
            {
                Close();
                dbName = fileName;
            }
        }

        public bool IsDatabaseExists()
        {
            string path = databasePath;
            return path != null && File.Exists(path);
        }

        public void Connect()
        {
            lock (syncRoot)
            {
                EnsureOpen();
            }
        }

        /// <summary>The version kept in the database file (PRAGMA user_version, set by the structure's statements).</summary>
        public int GetDbVersion()
        {
            lock (syncRoot)
            {
                using (SqliteCommand command = NewCommand("PRAGMA user_version"))
                {
                    return Convert.ToInt32(command.ExecuteScalar());
                }
            }
        }

        /// <summary>Creates the database file anew and runs the statements, one a line; empty lines are skipped.</summary>
        public void CreateDatabase(string[] statements)
        {
            lock (syncRoot)
            {
                string path = databasePath;
                if (path == null)
                {
                    throw new InvalidOperationException("No database name: call SetDbName first.");
                }
                Close();
                foreach (string suffix in new[] { "", "-journal", "-wal", "-shm" })
                {
                    if (File.Exists(path + suffix))
                    {
                        File.Delete(path + suffix);
                    }
                }
                EnsureOpen();

                int count = statements == null ? 0 : statements.Length;
                int percentage = 0;
                using (SqliteTransaction creation = connection.BeginTransaction())
                {
                    for (int i = 0; i < count; i++)
                    {
                        string statement = statements[i];
                        if (!string.IsNullOrWhiteSpace(statement))
                        {
                            using (SqliteCommand command = connection.CreateCommand())
                            {
                                command.Transaction = creation;
                                command.CommandText = statement;
                                try
                                {
                                    command.ExecuteNonQuery();
                                }
                                catch (SqliteException ex)
                                {
                                    throw new InvalidOperationException(string.Format("Line {0} of the database structure failed: {1} ({2})", i + 1, ex.Message, statement), ex);
                                }
                            }
                        }
                        int now = (i + 1) * 100 / count;
                        if (now != percentage)
                        {
                            percentage = now;
                            OnNotifyDb?.Invoke(this, new NotifyDbEventArgs(this, new NotifyDbEventData { Percentage = percentage }));
                        }
                    }
                    creation.Commit();
                }
            }
        }

        public IDbQuery CreateQuery()
        {
            return new SqliteDbQuery(this, null);
        }

        public IDbQuery CreateQuery(string sql)
        {
            return new SqliteDbQuery(this, sql);
        }

        public IDbCommand CreateCommand(string sql)
        {
            return new SqliteDbCommand(this, sql);
        }

        public IDbTransaction CreateTransaction()
        {
            return new SqliteDbTransaction(this);
        }

        /// <summary>A command on the open connection, in the running transaction if there is one. Call under SyncRoot.</summary>
        internal SqliteCommand NewCommand(string sql)
        {
            EnsureOpen();
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            return command;
        }

        internal void ExecuteNonQuery(string sql)
        {
            lock (syncRoot)
            {
                using (SqliteCommand command = NewCommand(sql))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Starts a transaction; inside a running one, a savepoint whose name is returned.</summary>
        internal string BeginTransaction()
        {
            lock (syncRoot)
            {
                EnsureOpen();
                if (transaction == null)
                {
                    transaction = connection.BeginTransaction();
                    return null;
                }
                string savepoint = "sp" + (++savepointCount);
                transaction.Save(savepoint);
                return savepoint;
            }
        }

        internal void CommitTransaction(string savepoint)
        {
            lock (syncRoot)
            {
                if (transaction == null)
                {
                    return;
                }
                if (savepoint == null)
                {
                    transaction.Commit();
                    EndTransaction();
                }
                else
                {
                    transaction.Release(savepoint);
                }
            }
        }

        internal void RollbackTransaction(string savepoint)
        {
            lock (syncRoot)
            {
                if (transaction == null)
                {
                    return;
                }
                if (savepoint == null)
                {
                    transaction.Rollback();
                    EndTransaction();
                }
                else
                {
                    transaction.Rollback(savepoint);
                    transaction.Release(savepoint);
                }
            }
        }

        private void EndTransaction()
        {
            transaction.Dispose();
            transaction = null;
            savepointCount = 0;
        }

        private string GetFolder()
        {
            string path = folder ?? DataFolder;
            if (string.IsNullOrEmpty(path))
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            if (string.IsNullOrEmpty(path))
            {
                path = Directory.GetCurrentDirectory();
            }
            return path;
        }

        private void EnsureOpen()
        {
            if (connection != null)
            {
                return;
            }
            string path = databasePath;
            if (path == null)
            {
                throw new InvalidOperationException("No database name: call SetDbName first.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Pooling = false,
            };
            connection = new SqliteConnection(builder.ToString());
            connection.Open();
        }

        private void Close()
        {
            if (transaction != null)
            {
                EndTransaction();
            }
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }
    }
}
