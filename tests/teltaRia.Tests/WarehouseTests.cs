using System;
using System.IO;
using System.Text.RegularExpressions;
using teltaRia.Resx;
using Xunit;

namespace teltaRia.Tests
{
    // WMS documents, hot-sale loading request, shipping load, e-commerce picking, delivery, serials:
    // Demo Tools (company 2) is the WMS company; Demo Foods (company 1) picks e-commerce orders and asks for van loads.
    public class WarehouseTests
    {
        // The first sync, then Demo Tools chosen on the company page and My page again.
        static void LogInToDemoTools(Phone phone, BackOffice server)
        {
            SyncTests.LogInAndSync(phone, server);
            phone.Do("tap", "[" + AppLocalization.LBL_CHANGECOMP + "]");
            phone.Do("pick", "Demo Foods", "1");
            phone.Run("back");
        }

        static void OpenOperation(Phone phone, string operation)
        {
            SyncTests.OpenMenu(phone);
            SyncTests.Row(phone, "WMS");
            SyncTests.Row(phone, operation);
        }

        // Types a code into the barcode field and presses its enter key, as a scanner that types does.
        static void Scan(Phone phone, string field, string code)
        {
            phone.Do("type", field, code);
            phone.Do("done", field);
        }

        // The number of the first view showing the text below the list row that shows rowText.
        static int InRow(Phone phone, string rowText, string text)
        {
            Match row = Regex.Match(phone.Screen, @"row \d+: [^\n]*" + Regex.Escape(rowText) + @"[^\n]*\n(\s+(\d+) [^\n]*\n)*?\s+(\d+) [^\n]*" + Regex.Escape(text));
            Assert.True(row.Success, "no '" + text + "' in row '" + rowText + "' on:\n" + phone.Screen);
            return int.Parse(row.Groups[3].Value);
        }

        static string Store(BackOffice server)
        {
            return Path.Combine(server.Folder, "server.db3");
        }

        [Fact]
        public void AGoodsReceiptOfTwoScansIsPostedAndAnUnknownCodeIsRefused()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                LogInToDemoTools(phone, server);
                OpenOperation(phone, AppLocalization.LBL_GOODSRECEIPT_INV);
                phone.Do("tap", "[...]");
                Scan(phone, "search \"", "Ege");
                SyncTests.Row(phone, "Ege Hardware");
                // the warehouses of the company, with no P1091/P1092 lists
                phone.Do("pick", "{0 " + AppLocalization.LBL_NA + ", 1 Tools depot}", "1");
                phone.Run("tab 1");

                Scan(phone, AppLocalization.MSG_ENTERBARCODE, "8690000000041");
                Scan(phone, AppLocalization.MSG_ENTERBARCODE, "8690000000041");
                Scan(phone, AppLocalization.MSG_ENTERBARCODE, "9999");
                Assert.Contains("9999, " + AppLocalization.WARN_NORECORDFOUNDED, phone.Screen);
                phone.Run("answer 0");
                Assert.Contains("list (2 rows)", phone.Screen);
                Assert.Contains("row 1: HAMMER | T001", phone.Screen);

                phone.Run("tab 2");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                SyncTests.Shows(phone, AppLocalization.SYNC_COMPLETE);
                string json = (string)SyncTests.Scalar(Store(server), "select Json from PushWMSProductSlip");
                Assert.Equal(2, Regex.Matches(json, "\"Product\":4,\"Quantity\":1.0").Count);
                Assert.Contains("\"CurrAcc\":201", json);
                Assert.Contains("\"Warehouse\":2,", json);
                // goods in: the depot holds 25 + 2 hammers
                Assert.Equal(27.0, SyncTests.Scalar(Store(server), "select Amount from WHBalance where Product = 4 and Warehouse = 2"));
            }
        }

        [Fact]
        public void AGoodsReceiptOfAllOfAnOrdersBoxesIsSavedWithNothingLeftOnTheOrder()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                LogInToDemoTools(phone, server);
                OpenOperation(phone, AppLocalization.LBL_GOODSRECEIPT_INV);
                phone.Do("tap", "[...]");
                Scan(phone, "search \"", "Ege");
                SyncTests.Row(phone, "Ege Hardware");
                // the pending order SE-0001: 2 boxes of 6 hammers
                phone.Do("tap", "[...]");
                SyncTests.Row(phone, "SE-0001");
                phone.Do("pick", "{0 " + AppLocalization.LBL_NA + ", 1 Tools depot}", "1");
                phone.Run("tab 1");
                Scan(phone, AppLocalization.MSG_ENTERBARCODE, "8690000000042");
                Scan(phone, AppLocalization.MSG_ENTERBARCODE, "8690000000042");

                phone.Run("tab 2");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                Assert.DoesNotContain("Kalan=", phone.Screen);
                SyncTests.Shows(phone, AppLocalization.SYNC_COMPLETE);
            }
        }

        [Fact]
        public void AnExcelImportIntoAGoodsReceiptHidesTheLoadingAfterIt()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                LogInToDemoTools(phone, server);
                OpenOperation(phone, AppLocalization.LBL_GOODSRECEIPT_INV);
                phone.Do("tap", "[...]");
                Scan(phone, "search \"", "Ege");
                SyncTests.Row(phone, "Ege Hardware");
                phone.Do("pick", "{0 " + AppLocalization.LBL_NA + ", 1 Tools depot}", "1");
                phone.Run("tab 1");

                string file = Path.Combine(phone.Folder, "items.xls");
                File.WriteAllText(file, "T001,Piece,3\n");
                phone.Do("tap", "[" + AppLocalization.LBL_IMPORTFROMEXCEL + "]");
                phone.Run("file " + file);
                Assert.Contains(string.Format(AppLocalization.WARN_NRECORDADDED, 1), phone.Screen);
                Assert.DoesNotContain("loading:", phone.Screen);
            }
        }

        [Fact]
        public void AHotSaleLoadingRequestOfTwoItemsIsSent()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.StartTheDay(phone, "100");
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.LBL_HOTSALELOADINGREQUEST);
                Assert.Contains("list (3 rows)", phone.Screen);

                // with no customer and no rows yet: the rows added, and saving is refused
                phone.Do("tap", "[" + AppLocalization.LBL_ASLIPITEMS + "]");
                Assert.Contains("> pgReportView ==", phone.Screen);
                phone.Run("back");
                phone.Run("tab 1");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                Assert.Contains(AppLocalization.MSG_ATLEASTONEROW, phone.Screen);
                phone.Run("answer 0");
                phone.Run("tab 0");
                phone.Run("tap " + InRow(phone, "YOGHURT 1 KG", "button [0]"));
                phone.Do("tap", "[3]");
                phone.Do("tap", "[OK]");
                phone.Run("tap " + InRow(phone, "AYRAN 250 ML", "button [0]"));
                phone.Do("tap", "[5]");
                phone.Do("tap", "[OK]");
                phone.Run("tab 1");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                Assert.Contains(AppLocalization.MSG_SAVINGCOMPLETE, phone.Screen);

                phone.Do("tap", "[" + AppLocalization.SYNC_SENDDATA + "]");
                SyncTests.Answer(phone, AppLocalization.BTN_YES);
                SyncTests.Shows(phone, AppLocalization.SYNC_COMPLETE);
                string json = (string)SyncTests.Scalar(Store(server), "select Json from PushProductSlip where Json like '%\"Type\":310%'");
                Assert.Contains("\"Product\":1,\"Quantity\":3.0", json);
                Assert.Contains("\"Product\":2,\"Quantity\":5.0", json);
            }
        }

        [Fact]
        public void AShippingLoadOfAPieceAndABoxCountsSevenPiecesAndRefusesMoreThanTheOrder()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                LogInToDemoTools(phone, server);
                OpenOperation(phone, AppLocalization.LBL_PROCESSDISPATCHORDER);
                phone.Do("tap", "[...]");
                // only the company's orders
                Assert.DoesNotContain("SO-0001", phone.Screen);
                SyncTests.Row(phone, "SE-0001");

                Scan(phone, "entry", "8690000000041");
                Assert.Contains("T.Planlanan = 12.00", phone.Screen);
                Assert.Contains("T.Okunan = 1.00", phone.Screen);
                Scan(phone, "entry", "8690000000042");
                Assert.Contains("T.Okunan = 7.00", phone.Screen);
                Scan(phone, "entry", "8690000000042");
                Assert.Contains("8690000000042, Miktar aşıldı!", phone.Screen);
                Assert.Equal(7.0, SyncTests.Scalar(Store(server), "select sum(Quantity) from SrvShippingLoad where SalesOrder = '5d150000-0000-4000-8000-000000000002'"));
            }
        }

        [Fact]
        public void PickingReadsBothLinesOfTheAssignedOrder()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                OpenOperation(phone, AppLocalization.LBL_PROCESSDISPATCHORDER);
                SyncTests.Row(phone, "Murat Aydin");
                Assert.Contains("Title: W-1002", phone.Screen);

                // a line of one piece is read at once, a line of two asks for the quantity
                Scan(phone, AppLocalization.MSG_ENTERBARCODE, "8690000000011");
                Assert.Contains("Yoghurt 1 kg/1Piece", phone.Screen);
                Scan(phone, AppLocalization.MSG_ENTERBARCODE, "8690000000021");
                phone.Do("tap", "[2]");
                phone.Do("tap", "[OK]");
                Assert.Contains("list (0 rows)", phone.Screen);
                Assert.Equal(3.0, SyncTests.Scalar(Store(server), "select sum(ReadQuantity) from SrvECOrderItem where ECOrder = 'EC-0002'"));
                Assert.Equal(0L, SyncTests.Scalar(Store(server), "select count(*) from SrvECOrderItem where ECOrder = 'EC-0002' and ReadQuantity < Quantity"));
            }
        }

        [Fact]
        public void ADeliveredOrderLeavesThePendingList()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                LogInToDemoTools(phone, server);
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.LBL_PENDINGDISPATCHES);
                SyncTests.Row(phone, "Selin Koc");
                SyncTests.Answer(phone, "TESLİM ET");
                SyncTests.Answer(phone, AppLocalization.BTN_YES);

                Assert.Contains("list (0 rows)", phone.Screen);
                Assert.Equal(2L, SyncTests.Scalar(Store(server), "select Status from SrvECOrder where Oid = 'EC-0003'"));
            }
        }

        [Fact]
        public void ASerialIsCreatedAndItsStateChangedAtTheServer()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                LogInToDemoTools(phone, server);
                OpenOperation(phone, "Seri Envanter Ekle");
                phone.Do("tap", "[...]");
                Scan(phone, "search \"", "Ege");
                SyncTests.Row(phone, "Ege Hardware");
                phone.Run("tap " + (phone.Find(AppLocalization.LBL_PRODUCTS) + 1));
                // the serialised products only
                Assert.Contains("list (1 rows)", phone.Screen);
                SyncTests.Row(phone, "Fire extinguisher");
                phone.Run("type " + (phone.Find(AppLocalization.LBL_SERIALNO) + 1) + " SN-0100");
                phone.Do("pick", "{0 Acme Tools}", "0");
                phone.Do("pick", "{0 New, 1 Used}", "0");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
                Assert.Contains(AppLocalization.MSG_SAVINGCOMPLETE, phone.Screen);
                Assert.Equal("5|201|1|1", SyncTests.Scalar(Store(server), "select Product || '|' || CurrAcc || '|' || Manufacturer || '|' || SerialState from SrvSerial where SerialNo = 'SN-0100'"));

                SyncTests.Row(phone, "Seri Durum");
                phone.Do("pick", "{0 New, 1 Used}", "1");
                phone.Run("type " + (phone.Find(AppLocalization.LBL_SERIALNO) + 1) + " SN-0100");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
                Assert.Contains(AppLocalization.MSG_SAVINGCOMPLETE, phone.Screen);
                Assert.Equal(2L, SyncTests.Scalar(Store(server), "select SerialState from SrvSerial where SerialNo = 'SN-0100'"));
            }
        }
    }
}
