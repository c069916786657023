using System;
using System.IO;
using System.Text.RegularExpressions;
using teltaRia.Resx;
using Xunit;

namespace teltaRia.Tests
{
    // Collections in a visit (the "Tahsilat" action's pages), the manual closing of open invoices, and the send.
    public class CollectionTests
    {
        // Log in, sync, visit the customer and open one of the collection pages.
        internal static string Open(Phone phone, BackOffice server, string customer, string page)
        {
            SyncTests.LogInAndSync(phone, server);
            SyncTests.StartVisit(phone, customer);
            SyncTests.Row(phone, AppLocalization.LBL_COLLECTION);
            phone.Do("tap", "[" + page.ToUpper() + "]");
            return Path.Combine(phone.Folder, SyncTests.UserDb);
        }

        // The amount through the page's keypad.
        internal static void Amount(Phone phone, string amount)
        {
            phone.Do("tap", "button []");
            foreach (char key in amount)
            {
                phone.Do("tap", "[" + key + "]");
            }
            phone.Do("tap", "[OK]");
        }

        // Back to the route list, My page, "send data".
        internal static string Send(Phone phone, BackOffice server)
        {
            phone.Do("tap", "[" + AppLocalization.LBL_EXIT.ToUpper() + "]");
            SyncTests.Answer(phone, AppLocalization.BTN_ROUTELIST);
            SyncTests.OpenMenu(phone);
            SyncTests.Row(phone, AppLocalization.CAP_MYPAGE);
            phone.Do("tap", "[" + AppLocalization.SYNC_SENDDATA + "]");
            SyncTests.Answer(phone, AppLocalization.BTN_YES);
            SyncTests.Shows(phone, AppLocalization.SYNC_COMPLETE);
            return Path.Combine(server.Folder, "server.db3");
        }

        [Fact]
        public void TwoCashCollectionsTakeTheNextReceiptNumbersLowerTheBalanceAndReachTheStatement()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                string db = Open(phone, server, "Anadolu Market", AppLocalization.BTN_CASHCOLLECTION);
                Assert.Contains("entry \"\": 1\n", phone.Screen);
                Amount(phone, "250.5");
                Assert.Contains("entry \"\": 250.5\n", phone.Screen);
                phone.Do("tap", "[KAYDET&YENİ]");

                // the new page: the next receipt number, the balance less the first collection
                Assert.Contains("entry \"\": 2\n", phone.Screen);
                Assert.Contains("3,049.50", phone.Screen);
                Amount(phone, "100");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                Assert.Contains(AppLocalization.MSG_SAVINGCOMPLETE, phone.Screen);
                Assert.Equal("1:250.5 2:100.0", SyncTests.Scalar(db, "select group_concat(ReceiptNo || ':' || Amount, ' ') from (select * from ECollection where CType = 0 and CurrAcc = 101 order by ReceiptNo)"));

                string store = Send(phone, server);
                Assert.Equal(0L, SyncTests.Scalar(db, "select count(*) from ECollection where IsSend = 0"));
                Assert.Equal("1:250.5 2:100.0", SyncTests.Scalar(store, "select group_concat(ReceiptNo || ':' || LocalAmount, ' ') from (select * from CurrAccTr where CurrAcc = 101 and Type = 150 and IO = -1 and ReceiptNo <> 'T-0001' order by ReceiptNo)"));
                Assert.Equal(1550.5, SyncTests.Scalar(store, "select Credit from CurrAccBalance where CurrAcc = 101"));
            }
        }

        [Fact]
        public void ACollectionEditedFromTheDocumentsCollectionsTabReplacesItself()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                string db = Open(phone, server, "Anadolu Market", AppLocalization.BTN_CASHCOLLECTION);
                Amount(phone, "250");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");

                // the visit's second list: documents
                Match documents = Regex.Match(phone.Screen, @"(\d+) list \(\d+ rows\)\n(?:\s+row \d+:[^\n]*\n)*?\s+row (\d+): " + AppLocalization.LBL_DOCUMENTS);
                phone.Run("row " + documents.Groups[1].Value + " " + documents.Groups[2].Value);
                phone.Run("tab 1");
                Assert.Contains("250.00", phone.Screen);
                phone.Run("row " + phone.Find("list (") + " 0");
                SyncTests.Answer(phone, AppLocalization.BTN_EDIT);
                Assert.DoesNotContain("[KAYDET&YENİ]", phone.Screen);
                Amount(phone, "90");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");

                Assert.Equal("1:90.0", SyncTests.Scalar(db, "select group_concat(ReceiptNo || ':' || Amount) from ECollection"));
            }
        }

        [Fact]
        public void AnEditedCollectionOfACustomerPastItsMaturityIsSavedOnceTheWarningIsAnswered()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.Execute(Path.Combine(server.Folder, "server.db3"), "insert into Parameters (Code, Company, ValueType, ValueBit) values ('P0562', 1, 5, 1); update CurrAcc set RiskActionOnSalesOrder = 1, DelayedMaturityDay = 1, DelayedMaturityAmount = 100, AccountSettlementType = 0 where OID = 102");
                SyncTests.LogInAndSync(phone, server);
                SyncTests.StartVisit(phone, "Bosphorus Cafe");
                SyncTests.Row(phone, AppLocalization.LBL_SALESORDER);
                SyncTests.Answer(phone, AppLocalization.BTN_CONTINUE);
                phone.Run("tab 1");
                SalesTests.Quantity(phone, "AYRAN 250 ML", "2");
                SalesTests.Save(phone);
                SyncTests.Row(phone, AppLocalization.LBL_COLLECTION);
                phone.Do("tap", "[" + AppLocalization.BTN_CASHCOLLECTION.ToUpper() + "]");
                Amount(phone, "100");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");

                Match documents = Regex.Match(phone.Screen, @"(\d+) list \(\d+ rows\)\n(?:\s+row \d+:[^\n]*\n)*?\s+row (\d+): " + AppLocalization.LBL_DOCUMENTS);
                phone.Run("row " + documents.Groups[1].Value + " " + documents.Groups[2].Value);
                phone.Run("tab 1");
                phone.Run("row " + phone.Find("list (") + " 0");
                SyncTests.Answer(phone, AppLocalization.BTN_EDIT);
                Amount(phone, "90");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                SyncTests.Answer(phone, AppLocalization.BTN_CONTINUE);

                Assert.Equal("1:90.0", SyncTests.Scalar(Path.Combine(phone.Folder, SyncTests.UserDb), "select group_concat(ReceiptNo || ':' || Amount) from ECollection"));
            }
        }

        [Fact]
        public void ACardCollectionTakesTheDefaultPlan()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                string db = Open(phone, server, "Anadolu Market", AppLocalization.BTN_CCCOLLECTION);
                Amount(phone, "80");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");

                Assert.Contains(AppLocalization.MSG_SAVINGCOMPLETE, phone.Screen);
                Assert.Equal("1|80.0|1", SyncTests.Scalar(db, "select CType || '|' || Amount || '|' || CreditCardPlan from ECollection"));
            }
        }

        [Fact]
        public void ACheckWithAPastDueDateIsRefusedAndWithALaterOneSaved()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                string db = Open(phone, server, "Anadolu Market", AppLocalization.BTN_CHECKCOLLECTION);
                string dueDate = phone.Find("date " + DateTime.Today.ToString("yyyy-MM-dd")).ToString();
                phone.Run("pick " + dueDate + " " + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"));
                phone.Run("type " + (phone.Find(AppLocalization.LBL_SERIALNO.ToUpper()) + 1) + " CK-77");
                Amount(phone, "400");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                Assert.Contains("Vade Tarihi bugünden küçük olamaz!", phone.Screen);
                Assert.Equal(0L, SyncTests.Scalar(db, "select count(*) from ECollection"));

                phone.Run("answer 0");
                phone.Run("pick " + dueDate + " " + DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"));
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                Assert.Contains(AppLocalization.MSG_SAVINGCOMPLETE, phone.Screen);
                Assert.Equal("2|400.0|CK-77|" + DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"), SyncTests.Scalar(db, "select CType || '|' || Amount || '|' || SerialNo || '|' || substr(DueDate, 1, 10) from ECollection"));
            }
        }

        [Fact]
        public void APromissoryNoteIsDueAfterTheCustomersDueDays()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                string db = Open(phone, server, "Anadolu Market", AppLocalization.BTN_PNOTECOLLECTION);
                Amount(phone, "300");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");

                Assert.Contains(AppLocalization.MSG_SAVINGCOMPLETE, phone.Screen);
                Assert.Equal("3|300.0|" + DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"), SyncTests.Scalar(db, "select CType || '|' || Amount || '|' || substr(DueDate, 1, 10) from ECollection"));
            }
        }

        [Fact]
        public void ABankTransferNeedsTheAccountPicked()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                string db = Open(phone, server, "Anadolu Market", "HAVALE/EFT");
                Amount(phone, "75");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                Assert.Contains(AppLocalization.MSG_CREDITCARDPLANSELECTED, phone.Screen);
                phone.Run("answer 0");

                phone.Do("pick", "@Demo Bank TR01", "0");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                Assert.Contains(AppLocalization.MSG_SAVINGCOMPLETE, phone.Screen);
                Assert.Equal("4|75.0|2|Havale", SyncTests.Scalar(db, "select CType || '|' || Amount || '|' || CreditCardPlan || '|' || PaymentPlace from ECollection"));
            }
        }

        [Fact]
        public void ManualClosingSettlesTheChosenInvoicesAndTheServerKeepsWhatStaysOpen()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                string db = Open(phone, server, "Bosphorus Cafe", AppLocalization.BTN_CASHCOLLECTION);
                Assert.DoesNotContain("[KAYDET&YENİ]", phone.Screen);
                Amount(phone, "600");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");

                // the open invoices, oldest due first: 500 closed whole, 100 of the 300
                Assert.Contains("Title: Tahsilat Kapatma", phone.Screen);
                Assert.Contains("| F-0101 | 500.00 | 0.00 | 0.00 | 500.00", phone.Screen);
                phone.Run("row " + phone.Find("grid:") + " 0");
                phone.Run("row " + phone.Find("grid:") + " 1");
                Assert.Contains("| F-0102 | 300.00 | 0.00 | 100.00 | 200.00", phone.Screen);
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                Assert.Contains(AppLocalization.MSG_SAVINGCOMPLETE, phone.Screen);
                phone.Run("answer 0");
                Assert.Equal(600.0, SyncTests.Scalar(db, "select sum(Amount) from ECurrAccTransactionUsage where IsLocal = 1"));

                string store = Send(phone, server);
                Assert.Equal("F-0102:200.0", SyncTests.Scalar(store, "select group_concat(SlipNo || ':' || SettAmount) from CurrAccTrUnC where CurrAcc = 102"));
            }
        }
    }
}
