// Server stand-in for mobileVALVIVIOServiceApi (the back office): NSReport reports built from the store, as HTML and as PDF.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace ServiceApi
{
    public static class Reports
    {
        private class Report
        {
            public string Oid;
            public string Title;
            public string Kind;
            public string[] Columns;
            public string Sql;
        }

        // Visit reports take the customer as objectOid ($1); general ones get "-1". $2 is the company of the headers (0 = all).
        private static readonly Report[] All =
        {
            new Report
            {
                Oid = "CurrAccStatement", Title = "Account statement", Kind = "Visit", Columns = new[] { "Date", "Slip no", "Type", "Debit", "Credit" },
                Sql = "select ActualDate, SlipNo, Type, case when IO = 1 then LocalAmount end, case when IO = -1 then LocalAmount end from CurrAccTr where CurrAcc = $1 order by ActualDate"
            },
            new Report
            {
                Oid = "CurrAccSales", Title = "Products bought", Kind = "Visit", Columns = new[] { "Date", "Type", "Product", "Quantity" },
                Sql = "select i.ActualDate, i.Type, p.Code || ' ' || p.Name, t.Quantity from Invoice i join InvoiceItem t on t.InvoiceID = i.OID left join Product p on p.OID = t.Product where i.CurrAcc = $1 order by i.ActualDate, p.Code"
            },
            new Report
            {
                Oid = "DailySales", Title = "Today's slips", Kind = "General", Columns = new[] { "Customer", "Type", "Lines", "Quantity" },
                // the invoices, waybills and returns, then the sales orders (110, kept as pending dispatches)
                Sql = "select * from (select c.Code || ' ' || c.Name, i.Type, count(t.Product), sum(t.Quantity) from Invoice i left join CurrAcc c on c.OID = i.CurrAcc left join InvoiceItem t on t.InvoiceID = i.OID " +
                      "where substr(i.ActualDate, 1, 10) = date('now', 'localtime') and ($2 = 0 or c.Company = $2) group by i.OID order by i.OID) " +
                      "union all select * from (select c.Code || ' ' || c.Name, 110, count(t.Product), sum(t.Quantity) from PendingDisp d left join CurrAcc c on c.OID = d.CurrAcc left join PendingDispItem t on t.SlipOID = d.OID " +
                      "where substr(d.ActualDate, 1, 10) = date('now', 'localtime') and ($2 = 0 or d.Company = $2) group by d.OID order by d.ActualDate)"
            },
            new Report
            {
                Oid = "Stock", Title = "Warehouse stock", Kind = "General", Columns = new[] { "Warehouse", "Product", "Quantity" },
                Sql = "select w.Name, p.Code || ' ' || p.Name, b.Amount from WHBalance b left join Warehouse w on w.OID = b.Warehouse left join Product p on p.OID = b.Product where $2 = 0 or b.Company = $2 order by w.Name, p.Code"
            }
        };

        // Type 2: an XtraReport (0 would be a list, 1 an HTML script), fetched with GetXtraReport.
        public static object List(string kind)
        {
            return All.Where(r => r.Kind == kind).Select(r => new { Oid = r.Oid, Title = r.Title, Type = 2, Script = (string)null }).ToList();
        }

        public static void Map(WebApplication app, Store store)
        {
            Online.Get(app, store, "NSReport/GetVisitReports", (http, conn, who) => List("Visit"));
            Online.Get(app, store, "NSReport/GetGeneralReports", (http, conn, who) => List("General"));
            Online.Get(app, store, "NSReport/GetXtraReportPdfStream", (http, conn, who) => Pdf(conn, http.Request.Query["Oid"], "-1", who.Company));
            // read raw by the app: HTML for the WebView, unquoted base64 of the PDF
            app.MapGet(Server.ApiRoot + "NSReport/GetXtraReport", (HttpContext http) => Server.Authorized(http, store, user =>
            {
                using (var conn = store.Open())
                {
                    return Results.Text(Html(conn, http.Request.Query["Oid"], http.Request.Query["objectOid"], Caller.Company(http)), "text/html", Encoding.UTF8);
                }
            }));
            app.MapGet(Server.ApiRoot + "NSReport/GetXtraReportPDF", (HttpContext http) => Server.Authorized(http, store, user =>
            {
                using (var conn = store.Open())
                {
                    return Results.Text(Convert.ToBase64String(Pdf(conn, http.Request.Query["Oid"], http.Request.Query["objectOid"], Caller.Company(http))), "text/plain", Encoding.ASCII);
                }
            }));
        }

        private static List<string[]> Run(SqliteConnection conn, Report report, string objectOid, int company)
        {
            return Store.Rows(conn, report.Sql, objectOid, company)
                .Select(r => r.Values.Select(v => v is double d ? d.ToString("N2", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
        }

        private static string Html(SqliteConnection conn, string oid, string objectOid, int company)
        {
            var report = All.FirstOrDefault(r => r.Oid == oid);
            var html = new StringBuilder("<html><head><meta charset=\"utf-8\"/></head><body>");
            if (report == null)
            {
                return html.Append("<p>Unknown report</p></body></html>").ToString();
            }
            html.Append("<h3>").Append(WebUtility.HtmlEncode(report.Title)).Append("</h3><table border=\"1\"><tr>");
            foreach (string column in report.Columns)
            {
                html.Append("<th>").Append(WebUtility.HtmlEncode(column)).Append("</th>");
            }
            html.Append("</tr>");
            foreach (string[] row in Run(conn, report, objectOid, company))
            {
                html.Append("<tr>").Append(string.Concat(row.Select(v => "<td>" + WebUtility.HtmlEncode(v) + "</td>"))).Append("</tr>");
            }
            return html.Append("</table></body></html>").ToString();
        }

        // A one-page PDF (Helvetica text lines) of the report.
        private static byte[] Pdf(SqliteConnection conn, string oid, string objectOid, int company)
        {
            var report = All.FirstOrDefault(r => r.Oid == oid);
            var lines = new List<string> { report == null ? "Unknown report" : report.Title, "" };
            if (report != null)
            {
                lines.Add(string.Join("  |  ", report.Columns));
                lines.AddRange(Run(conn, report, objectOid, company).Select(r => string.Join("  |  ", r)));
            }
            var text = new StringBuilder("BT /F1 10 Tf 40 800 Td 14 TL\n");
            foreach (string line in lines.Take(55))
            {
                string ascii = new string(line.Select(c => c < 128 ? c : '?').ToArray());
                text.Append('(').Append(ascii.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            }
            text.Append("ET");
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream"
            };
            using (var pdf = new MemoryStream())
            {
                var offsets = new List<long>();
                Action<string> write = s => { byte[] b = Encoding.ASCII.GetBytes(s); pdf.Write(b, 0, b.Length); };
                write("%PDF-1.4\n");
                for (int i = 0; i < objects.Length; i++)
                {
                    offsets.Add(pdf.Position);
                    write((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
                }
                long xref = pdf.Position;
                write("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets)
                {
                    write(offset.ToString("D10") + " 00000 n \n");
                }
                write("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                return pdf.ToArray();
            }
        }
    }
}
