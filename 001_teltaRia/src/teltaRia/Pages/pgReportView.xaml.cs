/*
 * Lays out a report as fixed-width text rows and sends them to a printer that Xamarin.Forms'
 * DependencyService supplies. PrintReport reads the page's reportType, data and rpCaption and
 * picks one of four report shapes. For each shape it builds either a 130-character page layout
 * with one row per record, or a 40-character slip layout where each record spans several
 * label=value rows. All rows are collected in printStr first; only then is the printer page sized
 * from the first row and the row count, filled row by row, printed and disposed. Any exception
 * along the way ends in the catch block and is passed to OnNotify, which forwards the notification
 * to the running NSApplication.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Resx;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public partial class pgReportView : ContentPage, INSPage
    {
        #region Public Method

        /// <summary>
        /// isSlip chooses between the wide page layout and the narrow slip layout for whichever
        /// report the page shows. The rows are fully built before the printer page is created,
        /// because the page size comes from the finished row list.
        /// </summary>
        public void PrintReport(bool isSlip, string pname)
        {
            // Connection, layout, writing and printing all sit inside this try, so no exception
            // leaves PrintReport; the catch turns it into an error notification instead.
            try
            {
                // The NSUser stored under "USR" in Application.Current.Properties supplies the
                // name printed on the date line. A missing key throws from the dictionary indexer.
                // A value of another type becomes null and fails later at UserName. Both cases
                // land in the catch.
                NSUser UserForPrint = Application.Current.Properties["USR"] as NSUser;

                // This instance is used only for ConverTC when rows are written; Fill_Str and
                // Add_Str are called statically.
                var phelper = new PrintHelper();

                // DependencyService.Get returns null when no platform implementation is
                // registered, and the next line would then throw into the catch.
                var p = DependencyService.Get<IPrintDesign>();

                // The printer name comes from the application parameter P0501 through ParamHelper,
                // and is set before Connect so the connection targets that printer.
                p.PrinterName = ParamHelper.GetStringParameterValue("P0501");

                // The printer is connected before any rows are built, so a refused connection
                // stops early and the localized warning becomes the notification text.
                if (!p.Connect())
                    throw new Exception(AppLocalization.WARN_PRINTERCONNECTERROR);

                // Each entry is one printed line held as an array of cells. The cells are joined
                // with no separator when written, so header rows given as a single long string and
                // rows from Fill_Str print the same way.
                List<String[]> printStr = new List<string[]>();

                // Her satır processing'de form boyu genişlikte karakter dizisi olarak bulunmalı
                // Boş satırlar için Fill_Str kullanılmalı.

                if (reportType == enumReport.DocumentSummary)
                {
                    // With "as", data of any other type gives null, and reading m.Data then throws
                    // into the catch.
                    var m = data as rpDoccumentSummaryModel;

                    // The seven sums are declared before the layout choice so that both the page
                    // and the slip branch accumulate them the same way.
                    double Total_SalesInvoice = 0;
                    double Total_SalesWaybill = 0;
                    double Total_SalesOrder = 0;
                    double Total_Cash = 0;
                    double Total_Credit = 0;
                    double Total_CheckPNote = 0;
                    double Total_PayableInvoice = 0;

                    // The wide layout puts every amount of a record on one 130-character row under
                    // its own column heading.
                    if (!isSlip)
                    {
                        // Sayfa boyu
                        printStr.Add(PrintHelper.Fill_Str(130));
                        // Başlık
                        printStr.Add(new string[] { "  Dalbera Northstar Mobile - " + this.rpCaption });
                        // Rapor Baskı Tarihi
                        printStr.Add(new string[] { "  " + UserForPrint.UserName + " - " + $"{DateTime.Now:dd.MM.yyyy HH:mm}" });
                        // KOLON BASLIKLARI
                        printStr.Add(new string[] { "  KOD          TANIM                             SF            SI         MSIP        NKT         KRD         CEK          ACK   " });
                        // The dash groups mark the column spans after a two-space margin: code at
                        // 2 to 13, name at 15 to 44, then 11-wide amount columns.
                        printStr.Add(new string[] { "  ------------ ------------------------------ ----------- ----------- ----------- ----------- ----------- ----------- -----------" });

                        // Datalar
                        foreach (var L in m.Data)
                        {
                            // DataKolon satır otomatik oluşturma
                            string[] dr = PrintHelper.Fill_Str(130);

                            // The return value of Add_Str is ignored here, so the row relies on
                            // Add_Str writing into dr itself. Code takes 12 characters from 2,
                            // which leaves position 14 blank before the name starts at 15.
                            PrintHelper.Add_Str(dr, L.Code, 2, 12, enumFieldPrintDesignItemAlignment.Left);
                            PrintHelper.Add_Str(dr, L.Name, 15, 30, enumFieldPrintDesignItemAlignment.Left);
                            // "#,##0.00#" groups thousands and keeps two to three decimals, using
                            // the current culture's separators. For example, 1234.5 prints as
                            // 1,234.50 and 0.1234 as 0.123. Right alignment in 11 characters keeps
                            // the decimal places lined up down the column.
                            PrintHelper.Add_Str(dr, $"{L.SalesInvoice:#,##0.00#}", 46, 11, enumFieldPrintDesignItemAlignment.Right);
                            PrintHelper.Add_Str(dr, $"{L.SalesWaybill:#,##0.00#}", 58, 11, enumFieldPrintDesignItemAlignment.Right);
                            PrintHelper.Add_Str(dr, $"{L.SalesOrder:#,##0.00#}", 70, 11, enumFieldPrintDesignItemAlignment.Right);
                            PrintHelper.Add_Str(dr, $"{L.Cash:#,##0.00#}", 82, 11, enumFieldPrintDesignItemAlignment.Right);
                            PrintHelper.Add_Str(dr, $"{L.Credit:#,##0.00#}", 93, 11, enumFieldPrintDesignItemAlignment.Right);
                            PrintHelper.Add_Str(dr, $"{L.CheckPNote:#,##0.00#}", 105, 11, enumFieldPrintDesignItemAlignment.Right);
                            PrintHelper.Add_Str(dr, $"{L.PayableInvoice:#,##0.00#}", 117, 11, enumFieldPrintDesignItemAlignment.Right);

                            // Totals are added in the same pass that builds the row, so there is
                            // no second walk over m.Data.
                            Total_SalesInvoice += L.SalesInvoice;
                            Total_SalesWaybill += L.SalesWaybill;
                            Total_SalesOrder += L.SalesOrder;
                            Total_Cash += L.Cash;
                            Total_Credit += L.Credit;
                            Total_CheckPNote += L.CheckPNote;
                            Total_PayableInvoice += L.PayableInvoice;

                            // The row joins the list only after all its cells are placed.
                            printStr.Add(dr);
                        }

                        // Data Toplam Satırı
                        string[] tr = PrintHelper.Fill_Str(130);

                        // The total row reuses the data offsets and widths, so each sum falls
                        // under its own column while the code and name area stays blank.
                        PrintHelper.Add_Str(tr, $"{Total_SalesInvoice:#,##0.00#}", 46, 11, enumFieldPrintDesignItemAlignment.Right);
                        PrintHelper.Add_Str(tr, $"{Total_SalesWaybill:#,##0.00#}", 58, 11, enumFieldPrintDesignItemAlignment.Right);
                        PrintHelper.Add_Str(tr, $"{Total_SalesOrder:#,##0.00#}", 70, 11, enumFieldPrintDesignItemAlignment.Right);
                        PrintHelper.Add_Str(tr, $"{Total_Cash:#,##0.00#}", 82, 11, enumFieldPrintDesignItemAlignment.Right);
                        PrintHelper.Add_Str(tr, $"{Total_Credit:#,##0.00#}", 93, 11, enumFieldPrintDesignItemAlignment.Right);
                        PrintHelper.Add_Str(tr, $"{Total_CheckPNote:#,##0.00#}", 105, 11, enumFieldPrintDesignItemAlignment.Right);
                        PrintHelper.Add_Str(tr, $"{Total_PayableInvoice:#,##0.00#}", 117, 11, enumFieldPrintDesignItemAlignment.Right);

                        printStr.Add(tr);
                    }
                    else
                    {
                        // Sayfa boyu
                        printStr.Add(PrintHelper.Fill_Str(40));
                        // Başlık
                        printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "  " + this.rpCaption, 0, 40, enumFieldPrintDesignItemAlignment.Left));
                        // Rapor Baskı Tarihi
                        printStr.Add(new string[] { "  " + UserForPrint.UserName + " - " + $"{DateTime.Now:dd.MM.yyyy HH:mm}" });
                        // KOLON BASLIKLARI
                        printStr.Add(new string[] { "  KOD          TANIM                    " });
                        // In the slip header the name dashes are 25 wide to match the narrower
                        // name column.
                        printStr.Add(new string[] { "  ------------ -------------------------" });

                        // Datalar
                        foreach (var L in m.Data)
                        {
                            // DataKolon satır otomatik oluşturma
                            string[] dr = PrintHelper.Fill_Str(40);

                            // The name gets 25 characters from 15, ending at 39, the last position
                            // of a 40-wide row.
                            PrintHelper.Add_Str(dr, L.Code, 2, 12, enumFieldPrintDesignItemAlignment.Left);
                            PrintHelper.Add_Str(dr, L.Name, 15, 25, enumFieldPrintDesignItemAlignment.Left);

                            printStr.Add(dr);
                            // Each amount gets its own row. The labels are padded to five
                            // characters so the = signs line up, and the text starts at 6 in a
                            // 20-wide field. For example, 1234.5 gives "SF  =1,234.50", which is
                            // 13 characters.
                            printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "SF  =" + $"{L.SalesInvoice:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                            printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "SI  =" + $"{L.SalesWaybill:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                            printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "MSIP=" + $"{L.SalesOrder:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                            printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "NKT =" + $"{L.Cash:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                            printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "KRD =" + $"{L.Credit:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                            printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "CEK =" + $"{L.CheckPNote:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                            printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "ACK =" + $"{L.PayableInvoice:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));

                            // These are the same seven sums as in the wide branch, so the slip
                            // totals match the page totals.
                            Total_SalesInvoice += L.SalesInvoice;
                            Total_SalesWaybill += L.SalesWaybill;
                            Total_SalesOrder += L.SalesOrder;
                            Total_Cash += L.Cash;
                            Total_Credit += L.Credit;
                            Total_CheckPNote += L.CheckPNote;
                            Total_PayableInvoice += L.PayableInvoice;
                        }

                        // Labels with the T. prefix are seven characters, so a total value
                        // starting at 13 has 13 characters left in the 20-wide field.
                        printStr.Add(new string[] { "  ------------ -------------------------" });
                        printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "T.SF  =" + $"{Total_SalesInvoice:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                        printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "T.SI  =" + $"{Total_SalesWaybill:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                        printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "T.MSIP=" + $"{Total_SalesOrder:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                        printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "T.NKT =" + $"{Total_Cash:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                        printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "T.KRD =" + $"{Total_Credit:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                        printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "T.CEK =" + $"{Total_CheckPNote:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                        printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "T.ACK =" + $"{Total_PayableInvoice:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                        // A blank 40-wide row ends the slip after the totals.
                        printStr.Add(PrintHelper.Fill_Str(40));
                    }
                }
                else if (reportType == enumReport.WHBalance)
                {
                    // This warehouse report carries no totals; each branch only lists its records.
                    var m = data as rpWHBalanceListModel;
                    if (!isSlip)
                    {
                        // Sayfa boyu
                        printStr.Add(PrintHelper.Fill_Str(130));
                        // Başlık
                        printStr.Add(new string[] { "  Dalbera Northstar Mobile - " + this.rpCaption });
                        // Rapor Baskı Tarihi
                        printStr.Add(new string[] { "  " + UserForPrint.UserName + " - " + $"{DateTime.Now:dd.MM.yyyy HH:mm}" });
                        // KOLON BASLIKLARI
                        printStr.Add(new string[] { "  KOD          TANIM                             MIKTAR       BRM       BARKOD        " });
                        // Columns are code 2 to 13, name 15 to 44, quantity 46 to 56, unit 58 to
                        // 68 and barcode 70 to 85.
                        printStr.Add(new string[] { "  ------------ ------------------------------ ----------- ----------- ----------------" });

                        // Datalar
                        foreach (var L in m.Data)
                        {
                            // DataKolon satır otomatik oluşturma
                            string[] dr = PrintHelper.Fill_Str(130);

                            PrintHelper.Add_Str(dr, L.Code, 2, 12, enumFieldPrintDesignItemAlignment.Left);
                            PrintHelper.Add_Str(dr, L.Name, 15, 30, enumFieldPrintDesignItemAlignment.Left);
                            PrintHelper.Add_Str(dr, $"{L.Quantity:#,##0.00#}", 46, 11, enumFieldPrintDesignItemAlignment.Right);
                            // The unit is centered in its 11-character column, unlike the
                            // right-aligned quantity before it.
                            PrintHelper.Add_Str(dr, $"{L.Unit:#,##0.00#}", 58, 11, enumFieldPrintDesignItemAlignment.Center);
                            // The barcode gets 16 characters from 70, which matches the last dash
                            // group of the header.
                            PrintHelper.Add_Str(dr, L.Barcode, 70, 16, enumFieldPrintDesignItemAlignment.Left);

                            printStr.Add(dr);
                        }
                    }
                    else
                    {
                        // Sayfa boyu
                        printStr.Add(PrintHelper.Fill_Str(40));
                        // Başlık
                        printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "  " + this.rpCaption, 0, 40, enumFieldPrintDesignItemAlignment.Left));
                        // Rapor Baskı Tarihi
                        printStr.Add(new string[] { "  " + UserForPrint.UserName + " - " + $"{DateTime.Now:dd.MM.yyyy HH:mm}" });
                        // KOLON BASLIKLARI
                        printStr.Add(new string[] { "  KOD          TANIM                    " });
                        printStr.Add(new string[] { "  ------------ -------------------------" });

                        // Datalar
                        foreach (var L in m.Data)
                        {
                            // DataKolon satır otomatik oluşturma
                            string[] dr = PrintHelper.Fill_Str(40);

                            PrintHelper.Add_Str(dr, L.Code, 2, 12, enumFieldPrintDesignItemAlignment.Left);
                            PrintHelper.Add_Str(dr, L.Name, 15, 25, enumFieldPrintDesignItemAlignment.Left);

                            printStr.Add(dr);
                            // Quantity and unit text are concatenated with no space. For example,
                            // 12.5 prints as "MIKT=12.50" immediately followed by the unit.
                            printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "MIKT=" + $"{L.Quantity:#,##0.00#}" + L.Unit, 6, 20, enumFieldPrintDesignItemAlignment.Left));
                        }

                        printStr.Add(PrintHelper.Fill_Str(40));
                    }
                }
                else if (reportType == enumReport.WHBalanceVehicle)
                {
                    // This branch repeats the WHBalance layout cell for cell, reading from
                    // rpWHBalanceVehicleListModel instead. A layout change to one branch has to be
                    // repeated in the other to keep the two printouts alike.
                    var m = data as rpWHBalanceVehicleListModel;
                    if (!isSlip)
                    {
                        // Sayfa boyu
                        printStr.Add(PrintHelper.Fill_Str(130));
                        // Başlık
                        printStr.Add(new string[] { "  Dalbera Northstar Mobile - " + this.rpCaption });
                        // Rapor Baskı Tarihi
                        printStr.Add(new string[] { "  " + UserForPrint.UserName + " - " + $"{DateTime.Now:dd.MM.yyyy HH:mm}" });
                        // KOLON BASLIKLARI
                        printStr.Add(new string[] { "  KOD          TANIM                             MIKTAR       BRM       BARKOD        " });
                        printStr.Add(new string[] { "  ------------ ------------------------------ ----------- ----------- ----------------" });

                        // Datalar
                        foreach (var L in m.Data)
                        {
                            // DataKolon satır otomatik oluşturma
                            string[] dr = PrintHelper.Fill_Str(130);

                            PrintHelper.Add_Str(dr, L.Code, 2, 12, enumFieldPrintDesignItemAlignment.Left);
                            PrintHelper.Add_Str(dr, L.Name, 15, 30, enumFieldPrintDesignItemAlignment.Left);
                            PrintHelper.Add_Str(dr, $"{L.Quantity:#,##0.00#}", 46, 11, enumFieldPrintDesignItemAlignment.Right);
                            PrintHelper.Add_Str(dr, $"{L.Unit:#,##0.00#}", 58, 11, enumFieldPrintDesignItemAlignment.Center);
                            PrintHelper.Add_Str(dr, L.Barcode, 70, 16, enumFieldPrintDesignItemAlignment.Left);

                            printStr.Add(dr);
                        }
                    }
                    else
                    {
                        // Sayfa boyu
                        printStr.Add(PrintHelper.Fill_Str(40));
                        // Başlık
                        printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "  " + this.rpCaption, 0, 40, enumFieldPrintDesignItemAlignment.Left));
                        // Rapor Baskı Tarihi
                        printStr.Add(new string[] { "  " + UserForPrint.UserName + " - " + $"{DateTime.Now:dd.MM.yyyy HH:mm}" });
                        // KOLON BASLIKLARI
                        printStr.Add(new string[] { "  KOD          TANIM                    " });
                        printStr.Add(new string[] { "  ------------ -------------------------" });

                        // Datalar
                        foreach (var L in m.Data)
                        {
                            // DataKolon satır otomatik oluşturma
                            string[] dr = PrintHelper.Fill_Str(40);

                            PrintHelper.Add_Str(dr, L.Code, 2, 12, enumFieldPrintDesignItemAlignment.Left);
                            PrintHelper.Add_Str(dr, L.Name, 15, 25, enumFieldPrintDesignItemAlignment.Left);

                            printStr.Add(dr);
                            // This mirrors the WHBalance slip quantity row, including the unit
                            // appended without a separator.
                            printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "MIKT=" + $"{L.Quantity:#,##0.00#}" + L.Unit, 6, 20, enumFieldPrintDesignItemAlignment.Left));
                        }

                        printStr.Add(PrintHelper.Fill_Str(40));
                    }
                }
                else if (reportType == enumReport.CollectionSummary)
                {
                    // The collection report keeps a single running total across all records.
                    var m = data as rpCollectionSummaryModel;

                    double Total_Amount = 0;

                    if (!isSlip)
                    {
                        // Sayfa boyu
                        printStr.Add(PrintHelper.Fill_Str(130));
                        // Başlık
                        printStr.Add(new string[] { "  Dalbera Northstar Mobile - " + this.rpCaption });
                        // Rapor Baskı Tarihi
                        printStr.Add(new string[] { "  " + UserForPrint.UserName + " - " + $"{DateTime.Now:dd.MM.yyyy HH:mm}" });
                        // KOLON BASLIKLARI
                        printStr.Add(new string[] { "  MUSTERI                                        TARIH           V.TRH          TIPI           TUTAR   " });
                        printStr.Add(new string[] { "  ------------------------------------------- ---------------- ----------- ---------------- -----------" });

                        // Datalar
                        foreach (var L in m.Data)
                        {
                            // DataKolon satır otomatik oluşturma
                            string[] dr = PrintHelper.Fill_Str(130);

                            // The customer name takes the widest field, 42 characters from 2,
                            // ending at 43.
                            PrintHelper.Add_Str(dr, L.CurrAccName, 2, 42, enumFieldPrintDesignItemAlignment.Left);
                            // The format "dd.MM.yyyy HH:mm" always yields 16 characters, which
                            // fills this 16-wide field exactly.
                            PrintHelper.Add_Str(dr, $"{L.ActualDate:dd.MM.yyyy HH:mm}", 46, 16, enumFieldPrintDesignItemAlignment.Left);
                            // The date-only format yields 10 characters inside an 11-wide field,
                            // so one blank trails it.
                            PrintHelper.Add_Str(dr, $"{L.DueDate:dd.MM.yyyy}", 63, 11, enumFieldPrintDesignItemAlignment.Left);
                            PrintHelper.Add_Str(dr, L.TypeName, 75, 16, enumFieldPrintDesignItemAlignment.Left);
                            // The amount is right aligned at 91 so its 11 characters end at 101.
                            PrintHelper.Add_Str(dr, $"{L.Amount:#,##0.00#}", 91, 11, enumFieldPrintDesignItemAlignment.Right);

                            Total_Amount += L.Amount;

                            printStr.Add(dr);
                        }

                        // Data Toplam Satırı
                        printStr.Add(new string[] { "  ------------------------------------------- ---------------- ----------- ---------------- -----------" });
                        // The total row follows a repeated dashed separator, and it reuses the
                        // amount offset so the sum sits under the TUTAR column.
                        string[] tr = PrintHelper.Fill_Str(130);

                        PrintHelper.Add_Str(tr, $"{Total_Amount:#,##0.00#}", 91, 11, enumFieldPrintDesignItemAlignment.Right);
                        printStr.Add(tr);
                    }
                    else
                    {
                        // Sayfa boyu
                        printStr.Add(PrintHelper.Fill_Str(40));
                        // Başlık
                        printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "  " + this.rpCaption, 0, 40, enumFieldPrintDesignItemAlignment.Left));
                        // Rapor Baskı Tarihi
                        printStr.Add(new string[] { "  " + UserForPrint.UserName + " - " + $"{DateTime.Now:dd.MM.yyyy HH:mm}" });
                        // KOLON BASLIKLARI
                        printStr.Add(new string[] { "  MUSTERI                               " });
                        printStr.Add(new string[] { "  --------------------------------------" });

                        // Datalar
                        foreach (var L in m.Data)
                        {
                            // DataKolon satır otomatik oluşturma
                            string[] dr = PrintHelper.Fill_Str(40);

                            // The name gets 38 characters from 2, running to position 39, the last
                            // one in the slip width.
                            PrintHelper.Add_Str(dr, L.CurrAccName, 2, 38, enumFieldPrintDesignItemAlignment.Left);

                            printStr.Add(dr);
                            // "TRH=" plus the 16-character timestamp is exactly 20 characters, the
                            // full field width at 6.
                            printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "TRH=" + $"{L.ActualDate:dd.MM.yyyy HH:mm}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                            printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "VTR=" + $"{L.DueDate:dd.MM.yyyy}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                            printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "TIP=" + L.TypeName, 6, 20, enumFieldPrintDesignItemAlignment.Left));
                            // The amount uses the same numeric format as the wide layout, so page
                            // and slip show identical figures.
                            printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "TUT=" + $"{L.Amount:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));

                            Total_Amount += L.Amount;
                        }

                        printStr.Add(new string[] { "  --------------------------------------" });
                        // "TOPLAM=" is seven characters, leaving 13 for the formatted total inside
                        // the 20-wide field.
                        printStr.Add(PrintHelper.Add_Str(PrintHelper.Fill_Str(40), "TOPLAM=" + $"{Total_Amount:#,##0.00#}", 6, 20, enumFieldPrintDesignItemAlignment.Left));
                        // Four blank rows follow the total, so the collection slip ends with empty
                        // lines.
                        printStr.Add(PrintHelper.Fill_Str(40));
                        printStr.Add(PrintHelper.Fill_Str(40));
                        printStr.Add(PrintHelper.Fill_Str(40));
                        printStr.Add(PrintHelper.Fill_Str(40));
                    }
                }

                // The page width is read from printStr[0]. In every branch that first row is a
                // blank Fill_Str row of 130 or 40 cells, while header rows built as new string[]
                // have only one cell, so the first row must stay a Fill_Str row. When reportType
                // matches no branch, printStr is empty and printStr[0] throws into the catch.
                p.CreatePage(printStr[0].Length, printStr.Count);

                int i;
                // List index i is written to printer row i + 1, because the printer's row
                // numbering starts at 1, and every row is written from column 1.
                for (i = 0; i < printStr.Count; i++)
                {
                    // Joining with an empty separator just concatenates the cells back into one
                    // line of text.
                    string rw = string.Join("", printStr[i]);
                    // Each finished line passes through ConverTC before it reaches the printer.
                    p.WriteToRow(1, i + 1, phelper.ConverTC(rw));
                }

                // The same isSlip flag that chose the layout is passed to Print.
                p.Print(isSlip, false, null, null);
                p.NewPage();

                // The printer is released after the page is printed and advanced; p = null only
                // clears this local reference.
                p.Dispose();
                p = null;
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the user, as an Error notification.
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = ex.Message });
            }
        }

        /// <summary>
        /// The cast through object lets the as-conversion compile however NSApplication relates to
        /// Application. If the running application is not an NSApplication, the as-conversion
        /// yields null and the call on it throws.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            ((object)Application.Current as NSApplication).OnNotify(data);
        }
        #endregion
    }
}
