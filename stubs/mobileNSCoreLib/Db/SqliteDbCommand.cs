// Stand-in for mobileNSCoreLib (the maker's core library, not served): IDbCommand on SQLite; each "?" takes the next added parameter (names are not used).
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Data.Sqlite;

namespace mobileNSCoreLib.Db
{
    public class SqliteDbCommand : IDbCommand
    {
        private readonly SqliteDatabase database;
        private readonly string sql;
        private readonly int placeholderCount;
        private readonly List<object> values = new List<object>();

        internal SqliteDbCommand(SqliteDatabase database, string sql)
        {
            this.database = database;
            this.sql = NumberPlaceholders(sql, out placeholderCount);
        }

        public void AddParameter(string name, DbType type, object value)
        {
            values.Add(SqliteValues.ToDbValue(type, value));
        }

        public void AddParameter(string name, DbType type, object value, int size)
        {
            values.Add(SqliteValues.ToDbValue(type, value));
        }

        public void Execute()
        {
            lock (database.SyncRoot)
            {
                using (SqliteCommand command = database.NewCommand(sql))
                {
                    for (int i = 0; i < placeholderCount; i++)
                    {
                        command.Parameters.AddWithValue("@p" + i, i < values.Count ? values[i] : DBNull.Value);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }

        public void ClearParamaters()
        {
            values.Clear();
        }

        public void Dispose()
        {
            values.Clear();
        }

        /// <summary>Turns each "?" outside quotes and comments into @p0, @p1, ...</summary>
        private static string NumberPlaceholders(string sql, out int count)
        {
            count = 0;
            if (sql == null)
            {
                return null;
            }
            StringBuilder result = new StringBuilder(sql.Length + 16);
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (c == '\'' || c == '"' || c == '`' || c == '[')
                {
                    char close = c == '[' ? ']' : c;
                    int end = sql.IndexOf(close, i + 1);
                    while (end >= 0 && close != ']' && end + 1 < sql.Length && sql[end + 1] == close)
                    {
                        end = sql.IndexOf(close, end + 2);
                    }
                    end = end < 0 ? sql.Length : end + 1;
                    result.Append(sql, i, end - i);
                    i = end;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    int end = sql.IndexOf('\n', i);
                    end = end < 0 ? sql.Length : end;
                    result.Append(sql, i, end - i);
                    i = end;
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? sql.Length : end + 2;
                    result.Append(sql, i, end - i);
                    i = end;
                }
                else if (c == '?')
                {
                    result.Append("@p").Append(count++);
                    i++;
                }
                else
                {
                    result.Append(c);
                    i++;
                }
            }
            return result.ToString();
        }
    }
}
