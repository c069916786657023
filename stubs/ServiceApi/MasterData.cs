// Server stand-in for mobileVALVIVIOServiceApi (the back office): master-data download (SQL fragments, BinaryFormatter, gzip, base64).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace ServiceApi
{
    public static class MasterData
    {
        // E* tables that the server fills (in the app's DbService.masterTables); the other E* tables are the phone's own.
        private static readonly HashSet<string> ServerFilledEntryTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "EMDODataMaster", "EMDOData", "EMDODataPhotos", "EMDODataSigns", "EFieldSurveyAnswerTemp", "EFieldSurveyAnswerPhotosTemp"
        };

        // Columns the app reads as base64(gzip(BinaryFormatter(string))) (its IDeCompression.ToObject); stored plain, packed when served.
        private static readonly HashSet<string> PackedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Duty.Description", "FieldSurvey.Description", "FieldSurveyItem.Description", "FieldSurveyItemValue.Description",
            "WorkOrder.Description", "Proposal.Description", "Proposal.LostDescription",
            "MDO.BeforeSaveSQL", "MDO.SubmitSQL", "MDO.ApprovedSQL", "MDOPr.OnChangeSQL", "MDOPrRule.SqlString", "MDOGrdFRule.SqlString",
            "WorkOrderMobileListTemplate.TemplateSQL", "WorkOrderTrRule.BeforeSaveSQL"
        };

        // The tables that the per-customer light sync refills (the app's DbService.masterLiteTables).
        private static readonly string[] LiteTables = { "CurrAccRiskValues", "WHBalance" };

        public static void Map(WebApplication app, Store store)
        {
            app.MapGet(Server.ApiRoot + "NSMasterSync/Get", (HttpContext http) =>
                Server.Authorized(http, store, user => Server.Json(Pack(Full(store, user)))));
            app.MapGet(Server.ApiRoot + "NSMasterLightSync/Get", (HttpContext http, int currAccOID) =>
                Server.Authorized(http, store, user => Server.Json(Pack(Lite(store, currAccOID, false)))));
            app.MapGet(Server.ApiRoot + "WMS/GetWMSSyncData", (HttpContext http, int currAccOID) =>
                Server.Authorized(http, store, user => Server.Json(Pack(Lite(store, currAccOID, true)))));
            // the data-view rows (MDW), each as its column values: gzip(BinaryFormatter(List<string[]>))
            app.MapGet(Server.ApiRoot + "NSMDV/Get", (HttpContext http) =>
                Server.Authorized(http, store, user =>
                {
                    using (var conn = store.Open())
                    {
                        var rows = Store.Rows(conn, "select * from MDW").Select(r => r.Values.Select(v => v == null ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToList();
                        return Server.Json(Pack(rows));
                    }
                }));
            app.MapGet(Server.ApiRoot + "WMS/GetCurrAcc", (HttpContext http, int Oid) =>
                Server.Authorized(http, store, user =>
                {
                    using (var conn = store.Open())
                    {
                        return Server.Json(Fragments(conn, "CurrAcc", "where OID = $1", Oid));
                    }
                }));
        }

        // Every master table of the store (all companies: the app filters by its chosen company itself),
        // only the calling user's SecurityUser row (the app takes the first one as its user), and the time of the sync.
        public static List<string> Full(Store store, string userOid)
        {
            var list = new List<string>();
            using (var conn = store.Open())
            {
                var tables = Store.Rows(conn, "select name from sqlite_master where type = 'table' order by name").Select(r => (string)r["name"]);
                foreach (string table in tables)
                {
                    if (!IsMasterTable(table))
                    {
                        continue;
                    }
                    if (table.Equals("SyncDateLog", StringComparison.OrdinalIgnoreCase))
                    {
                        // when this master data was made
                        list.Add("SyncDateLog (RDate) VALUES (" + Store.Literal(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                    }
                    else if (table.Equals("SecurityUser", StringComparison.OrdinalIgnoreCase))
                    {
                        string key = Store.Columns(conn, table).First();
                        list.AddRange(Fragments(conn, table, "where lower(" + key + ") = lower($1)", userOid));
                    }
                    else
                    {
                        list.AddRange(Fragments(conn, table, ""));
                    }
                }
            }
            return list;
        }

        public static bool IsMasterTable(string table)
        {
            if (table.StartsWith("Srv", StringComparison.Ordinal) || table.StartsWith("Push", StringComparison.Ordinal) || table.StartsWith("sqlite_", StringComparison.Ordinal))
            {
                return false;
            }
            return !Regex.IsMatch(table, "^E[A-Z]") || ServerFilledEntryTables.Contains(table);
        }

        // Risk values and warehouse stock. The light sync empties both tables first, so it gets every row back;
        // the WMS variant is applied without a pre-delete, so it carries its own @delete lines for the customer.
        public static List<string> Lite(Store store, int currAccOID, bool withDeletes)
        {
            var list = new List<string>();
            using (var conn = store.Open())
            {
                foreach (string table in LiteTables)
                {
                    if (!Store.HasTable(conn, table))
                    {
                        continue;
                    }
                    bool perCustomer = withDeletes && currAccOID > 0 && Store.Columns(conn, table).Contains("CurrAcc", StringComparer.OrdinalIgnoreCase);
                    string where = perCustomer ? "where CurrAcc = " + currAccOID : "";
                    if (withDeletes)
                    {
                        list.Add(("@delete from " + table + " " + where).Trim());
                    }
                    list.AddRange(Fragments(conn, table, where));
                }
            }
            return list;
        }

        // "Table (c1, c2) VALUES (v1, v2" - the app adds "insert into " and the closing parenthesis.
        public static List<string> Fragments(SqliteConnection conn, string table, string where, params object[] args)
        {
            var list = new List<string>();
            var columns = Store.Columns(conn, table);
            string head = table + " (" + string.Join(", ", columns) + ") VALUES (";
            foreach (var row in Store.Rows(conn, "select * from " + table + " " + where, args))
            {
                list.Add(head + string.Join(", ", columns.Select(c => Store.Literal(PackedColumns.Contains(table + "." + c) ? PackText(row[c] as string) : row[c]))));
            }
            return list;
        }

        // A packed text column; empty for none (the app's ToObject gives null for no bytes).
        public static string PackText(string text)
        {
            return text == null ? "" : Convert.ToBase64String(Pack(text));
        }

        // gzip(BinaryFormatter(List<string>)), as the app's DeCompression.ToObject reads it; sent as a JSON byte[] (base64 string).
        public static byte[] Pack(object list)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
#pragma warning disable SYSLIB0011
                    new BinaryFormatter().Serialize(gzip, list);
#pragma warning restore SYSLIB0011
                }
                return output.ToArray();
            }
        }
    }
}
