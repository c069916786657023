using System.IO;
using System.Text.RegularExpressions;
using teltaRia.Resx;
using Xunit;

namespace teltaRia.Tests
{
    // J20 orders and invoices, J21 discounts and campaigns, J22 returns, J23 documents, J10 sending one, J36 proposals,
    // J37 loading slips, J42 printing: a visit to Anadolu Market from the start.
    public class SalesTests
    {
        // Logged in, synced, the day started and the visit begun; the slip of the tile opened.
        internal static void OpenSlip(Phone phone, BackOffice server, string tile)
        {
            SyncTests.LogInAndSync(phone, server);
            SyncTests.StartVisit(phone, "Anadolu Market");
            SyncTests.Row(phone, tile);
            Assert.Contains("Title: " + AppLocalization.LBL_SLIPHEADER, phone.Screen);
        }

        // On the items tab: the quantity of the product's row typed on the keypad its button opens.
        internal static void Quantity(Phone phone, string product, string quantity)
        {
            int row = phone.Screen.IndexOf(": " + product + " |");
            Assert.True(row >= 0, "no row " + product + " on:\n" + phone.Screen);
            phone.Run("tap " + Regex.Match(phone.Screen.Substring(row), @"^\s*(\d+)\s+button \[", RegexOptions.Multiline).Groups[1].Value);
            Assert.Contains("popup ppKeypad", phone.Screen);
            foreach (char digit in quantity)
            {
                phone.Do("tap", "[" + digit + "]");
            }
            phone.Do("tap", "[OK]");
        }

        // The totals tab, then Save; print answered when the slip asks.
        internal static void Save(Phone phone, bool? print = null)
        {
            phone.Run("tab 2");
            phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
            if (print.HasValue)
            {
                SyncTests.Shows(phone, AppLocalization.ASK_PRINT);
                SyncTests.Answer(phone, print.Value ? AppLocalization.BTN_YES : AppLocalization.BTN_NO);
            }
            SyncTests.Shows(phone, AppLocalization.MSG_SAVINGCOMPLETE);
        }

        static void DocumentAction(Phone phone, string document, string action)
        {
            SyncTests.Row(phone, document);
            SyncTests.Answer(phone, action);
        }

        static void SetInvoiceSerial(Phone phone, string serial)
        {
            SyncTests.OpenMenu(phone);
            SyncTests.Row(phone, AppLocalization.BTN_SETTINGS);
            phone.Run("type " + (phone.Find(AppLocalization.LBL_INV_SERIAL) + 1) + " " + serial);
            phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
        }

        static object Device(Phone phone, string sql)
        {
            return SyncTests.Scalar(Path.Combine(phone.Folder, SyncTests.UserDb), sql);
        }

        static object Store(BackOffice server, string sql)
        {
            return SyncTests.Scalar(Path.Combine(server.Folder, "server.db3"), sql);
        }

        [Fact]
        public void AnOrderOfTwoProductsShowsItsTotalsAndReachesTheBackOfficeAsOpenOrderItems()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                OpenSlip(phone, server, AppLocalization.LBL_SALESORDER);
                phone.Run("tab 1");
                Quantity(phone, "AYRAN 250 ML", "2");
                Quantity(phone, "YOGHURT 1 KG", "3");
                // the rows show the quantities and their totals with VAT
                Assert.Contains("AYRAN 250 ML | P002 - 8690000000021 | 12.50TRY / Piece | 480 | 27.50 | entry \"\":  (disabled) | button [2]", phone.Screen);
                Assert.Contains("| 148.50 | entry \"\":  (disabled) | button [3]", phone.Screen);
                phone.Run("tab 2");
                Assert.Matches(AppLocalization.LBL_GROSSTOTAL + @"\n\s*\d+ label: 160\.00", phone.Screen);
                Assert.Matches(AppLocalization.LBL_GRANDTOTAL + @"\n\s*\d+ label: 176\.00", phone.Screen);
                Save(phone);
                Assert.Equal(2L, Device(phone, "select count(*) from EOrderSlipTransaction where OID is not null and Slip in (select OID from EOrderSlip where GrandTotal = 176)"));

                // the visit ends, the day is sent: the order waits at the back office as open order items, not as an invoice
                phone.Do("tap", "[ÇıK]");
                SyncTests.Answer(phone, AppLocalization.BTN_ENDTHEVISIT);
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.CAP_MYPAGE);
                phone.Do("tap", "[" + AppLocalization.SYNC_SENDDATA + "]");
                SyncTests.Answer(phone, AppLocalization.BTN_YES);
                SyncTests.Shows(phone, AppLocalization.SYNC_COMPLETE);
                Assert.Equal(3.0, Store(server, "select RemainQty from POrderItem where CurrAcc = 101 and Product = 1"));
                Assert.Equal(2.0, Store(server, "select RemainQty from POrderItem where CurrAcc = 101 and Product = 2"));
                Assert.Equal(0L, Store(server, "select count(*) from Invoice where Type = 110"));
                Assert.Equal(176.0, Store(server, "select GrandTotal from PendingDisp where CurrAcc = 101 and DocumentNo is null"));
            }
        }
    }
}
