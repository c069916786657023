// Stand-in for mobileNSCoreLib (the maker's core library, not served): IDbQuery on SQLite; the query runs at the first Read().
using System;
using Microsoft.Data.Sqlite;

namespace mobileNSCoreLib.Db
{
    public class SqliteDbQuery : IDbQuery
    {
        private readonly SqliteDatabase database;
        private readonly string sql;
        private SqliteCommand command;
        private SqliteDataReader reader;

        internal SqliteDbQuery(SqliteDatabase database, string sql)
        {
            this.database = database;
            this.sql = sql;
        }

        public bool Read()
        {
            lock (database.SyncRoot)
            {
                if (reader == null)
                {
                    if (string.IsNullOrEmpty(sql))
                    {
                        throw new InvalidOperationException("The query has no SQL to read.");
                    }
                    command = database.NewCommand(sql);
                    reader = command.ExecuteReader();
                }
                return reader.Read();
            }
        }

        public string GetValueString(int index)
        {
            return SqliteValues.ToStringValue(GetValue(index));
        }

        public string GetValueString(string column)
        {
            return GetValueString(GetIndex(column));
        }

        public int? GetValueInt32(int index)
        {
            return SqliteValues.ToInt32(GetValue(index));
        }

        public int? GetValueInt32(string column)
        {
            return GetValueInt32(GetIndex(column));
        }

        public double? GetValueDouble(int index)
        {
            return SqliteValues.ToDouble(GetValue(index));
        }

        public bool? GetValueBool(int index)
        {
            return SqliteValues.ToBool(GetValue(index));
        }

        public DateTime? GetValueDateTime(int index)
        {
            return SqliteValues.ToDateTime(GetValue(index));
        }

        public void Execute(string sql)
        {
            database.ExecuteNonQuery(sql);
        }

        public void ExecuteTemp(string sql)
        {
            database.ExecuteNonQuery(sql);
        }

        public void Dispose()
        {
            lock (database.SyncRoot)
            {
                if (reader != null)
                {
                    reader.Dispose();
                    reader = null;
                }
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
            }
        }

        private object GetValue(int index)
        {
            lock (database.SyncRoot)
            {
                if (reader == null)
                {
                    throw new InvalidOperationException("Read() must be called before reading values.");
                }
                return reader.GetValue(index);
            }
        }

        private int GetIndex(string column)
        {
            lock (database.SyncRoot)
            {
                if (reader == null)
                {
                    throw new InvalidOperationException("Read() must be called before reading values.");
                }
                return reader.GetOrdinal(column);
            }
        }
    }
}
