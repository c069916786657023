// Server stand-in for mobileVALVIVIOServiceApi (the back office): the SQLite store (the app's master tables + the server's own).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Data.Sqlite;

namespace ServiceApi
{
    public class UserInfo
    {
        public string UserName { get; set; }
        public Guid OId { get; set; }
        public string FullName { get; set; }
        public string EMail { get; set; }
        public string Phone { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class Store
    {
        // The server's own tables, next to the app's (from dbStructures.txt).
        private static readonly string[] ServerTables =
        {
            "create table SrvUser (OId TEXT, UserName TEXT, Password TEXT, FirstName TEXT, LastName TEXT, Phone TEXT, EMail TEXT, MobilePhone TEXT, DeviceID TEXT, Avatar TEXT)",
            // the chat's (Chat.cs): online marks and push tokens of the users, groups, messages (a file as base64), read marks
            "create table SrvChatUser (UserOId TEXT, LastSeen TEXT, Token TEXT)",
            "create table SrvChatGroup (Id INTEGER PRIMARY KEY, Name TEXT, Description TEXT, Photo TEXT, Owner TEXT)",
            "create table SrvChatGroupMember (GroupId INTEGER, UserOId TEXT)",
            "create table SrvChatMessage (Id INTEGER PRIMARY KEY, Sender TEXT, Receiver TEXT, GroupId INTEGER, Type TEXT, Text TEXT, FileName TEXT, FileData TEXT, SentOn TEXT)",
            "create table SrvChatRead (Message INTEGER, UserOId TEXT, ReadOn TEXT)",
            "create table SrvCompanyAvatar (Company INTEGER, Avatar TEXT)",
            "create table SrvSetting (Name TEXT, Value TEXT)",
            "create table SrvRouteRequest (OID INTEGER PRIMARY KEY, UserOId TEXT, CurrAcc INTEGER, RouteDef INTEGER, RequestType INTEGER, Priority INTEGER, RequestTime TEXT, Status INTEGER)",
            "create table SrvWorkOrderComment (OID TEXT, Comment TEXT, ActualDate TEXT, UserName TEXT)",
            "create table SrvSerial (SerialNo TEXT, Product INTEGER, CurrAcc INTEGER, IDNo TEXT, ManDate TEXT, Manufacturer INTEGER, SerialState INTEGER, TestDate TEXT)",
            "create table SrvToGoDuty (OID INTEGER PRIMARY KEY, StaffOid TEXT, CreatedOn TEXT, Json TEXT)",
            "create table SrvLookup (Kind TEXT, OID TEXT, Code TEXT, Name TEXT, Type INTEGER)",
            "create table SrvShippingLoad (SalesOrder TEXT, Product INTEGER, Quantity REAL, SerialNo TEXT, UserName TEXT, RDate TEXT)",
            "create table SrvECOrder (Oid TEXT, SlipNo TEXT, Name TEXT, Address TEXT, Neighbourhood TEXT, Region TEXT, TelNo TEXT, GrandTotal REAL, Note TEXT, Company INTEGER, AssignedTo TEXT, Status INTEGER)",
            "create table SrvECOrderItem (ECOrder TEXT, Product INTEGER, Quantity REAL, ReadQuantity REAL, SerialNo TEXT)"
        };

        public readonly object Gate = new object();
        private readonly string connectionString;

        public string Folder { get; }

        public Store(string folder)
        {
            Folder = folder;
            connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, "server.db3"), Pooling = false }.ToString();
        }

        // A new store gets the app's schema, the server's tables and the seed (embedded seed.sql, or the --seed file).
        public void Init(string seedFile)
        {
            Directory.CreateDirectory(Folder);
            if (File.Exists(Path.Combine(Folder, "server.db3")))
            {
                return;
            }
            string seed = seedFile != null ? File.ReadAllText(seedFile) : Resource("seed.sql");
            using (var conn = Open())
            {
                Execute(conn, "PRAGMA journal_mode = WAL");
            }
            using (var conn = Open())
            using (var tr = conn.BeginTransaction())
            {
                foreach (string line in Resource("dbStructures.txt").Split('\n'))
                {
                    string sql = line.Trim();
                    if (sql.Length == 0 || !char.IsLetter(sql[0]))
                    {
                        continue;
                    }
                    Execute(conn, sql);
                }
                foreach (string sql in ServerTables)
                {
                    Execute(conn, sql);
                }
                Execute(conn, seed);
                tr.Commit();
            }
        }

        public SqliteConnection Open()
        {
            var conn = new SqliteConnection(connectionString);
            conn.Open();
            return conn;
        }

        public static int Execute(SqliteConnection conn, string sql, params object[] args)
        {
            using (var cmd = Command(conn, sql, args))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public static object Scalar(SqliteConnection conn, string sql, params object[] args)
        {
            using (var cmd = Command(conn, sql, args))
            {
                object value = cmd.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        // Rows as column -> value dictionaries (DBNull as null).
        public static List<Dictionary<string, object>> Rows(SqliteConnection conn, string sql, params object[] args)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var cmd = Command(conn, sql, args))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        // Parameters are $1, $2... in the order given.
        private static SqliteCommand Command(SqliteConnection conn, string sql, object[] args)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("$" + (i + 1), args[i] ?? DBNull.Value);
            }
            return cmd;
        }

        public static List<string> Columns(SqliteConnection conn, string table)
        {
            return Rows(conn, "select name from pragma_table_info($1)", table).Select(r => (string)r["name"]).ToList();
        }

        public static bool HasTable(SqliteConnection conn, string table)
        {
            return Convert.ToInt64(Scalar(conn, "select count(*) from sqlite_master where type = 'table' and name = $1", table)) > 0;
        }

        // Inserts the values whose column the table has (the app's schema decides which ones).
        public static void Insert(SqliteConnection conn, string table, IDictionary<string, object> values)
        {
            if (!HasTable(conn, table))
            {
                return;
            }
            var columns = new HashSet<string>(Columns(conn, table), StringComparer.OrdinalIgnoreCase);
            var used = values.Where(v => columns.Contains(v.Key)).ToList();
            if (used.Count == 0)
            {
                return;
            }
            string sql = string.Format("insert into {0} ({1}) values ({2})", table,
                string.Join(", ", used.Select(v => v.Key)), string.Join(", ", used.Select((v, i) => "$" + (i + 1))));
            Execute(conn, sql, used.Select(v => v.Value).ToArray());
        }

        public static void Update(SqliteConnection conn, string table, IDictionary<string, object> values, string where, params object[] whereArgs)
        {
            var columns = new HashSet<string>(Columns(conn, table), StringComparer.OrdinalIgnoreCase);
            var used = values.Where(v => columns.Contains(v.Key)).ToList();
            if (used.Count == 0)
            {
                return;
            }
            string sql = string.Format("update {0} set {1} where {2}", table,
                string.Join(", ", used.Select((v, i) => v.Key + " = $" + (i + 1))), where.Replace("$w", "$" + (used.Count + 1)));
            Execute(conn, sql, used.Select(v => v.Value).Concat(whereArgs).ToArray());
        }

        // A SQL literal for the app's "insert into" fragments.
        public static string Literal(object value)
        {
            switch (value)
            {
                case null:
                    return "NULL";
                case long l:
                    return l.ToString(CultureInfo.InvariantCulture);
                case int n:
                    return n.ToString(CultureInfo.InvariantCulture);
                case double d:
                    return d.ToString("R", CultureInfo.InvariantCulture);
                case bool b:
                    return b ? "1" : "0";
                case byte[] bytes:
                    return "X'" + Convert.ToHexString(bytes) + "'";
                default:
                    return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
            }
        }

        // Dates as the app's SQL compares them: ISO text, day-only values as yyyy-MM-dd.
        public static string Date(DateTime value)
        {
            return value.TimeOfDay == TimeSpan.Zero ? value.ToString("yyyy-MM-dd") : value.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public UserInfo FindUser(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
            {
                return null;
            }
            using (var conn = Open())
            {
                var row = Rows(conn, "select * from SrvUser where lower(UserName) = lower($1) and Password = $2", userName, password ?? "").FirstOrDefault();
                if (row == null)
                {
                    return null;
                }
                return new UserInfo
                {
                    OId = Guid.Parse((string)row["OId"]),
                    UserName = (string)row["UserName"],
                    FirstName = (string)row["FirstName"],
                    LastName = (string)row["LastName"],
                    FullName = ((string)row["FirstName"] + " " + (string)row["LastName"]).Trim(),
                    Phone = (string)row["Phone"],
                    EMail = (string)row["EMail"]
                };
            }
        }

        public string GetUserField(string userOid, string field)
        {
            using (var conn = Open())
            {
                return Scalar(conn, "select " + field + " from SrvUser where lower(OId) = lower($1)", userOid) as string;
            }
        }

        public void SetUserField(string userOid, string field, string value)
        {
            lock (Gate)
            {
                using (var conn = Open())
                {
                    Execute(conn, "update SrvUser set " + field + " = $1 where lower(OId) = lower($2)", value, userOid);
                }
            }
        }

        public string GetCompanyAvatar(int company)
        {
            using (var conn = Open())
            {
                return Scalar(conn, "select Avatar from SrvCompanyAvatar where Company = $1 or $1 = 0 order by Company", company) as string;
            }
        }

        public string GetSetting(string name)
        {
            using (var conn = Open())
            {
                return Scalar(conn, "select Value from SrvSetting where Name = $1", name) as string;
            }
        }

        public void SetSetting(string name, string value)
        {
            lock (Gate)
            {
                using (var conn = Open())
                {
                    Execute(conn, "delete from SrvSetting where Name = $1", name);
                    Execute(conn, "insert into SrvSetting (Name, Value) values ($1, $2)", name, value);
                }
            }
        }

        private static string Resource(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
