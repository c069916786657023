using System.IO;
using System.Text.RegularExpressions;
using teltaRia.Resx;
using Xunit;

namespace teltaRia.Tests
{
    // Orders and invoices, discounts and campaigns, returns, documents, sending one, proposals,
    // loading slips, printing: a visit to Anadolu Market from the start.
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
        // The day's two documents of Anadolu Market: an order of two ayran, an invoice of a yoghurt; then the visit's documents.
        static void OrderAndInvoice(Phone phone, BackOffice server)
        {
            OpenSlip(phone, server, AppLocalization.LBL_SALESORDER);
            phone.Run("tab 1");
            Quantity(phone, "AYRAN 250 ML", "2");
            Save(phone);
            SyncTests.Row(phone, AppLocalization.LBL_SALESINVOICE);
            phone.Run("tab 1");
            Quantity(phone, "YOGHURT 1 KG", "1");
            Save(phone, false);

            SyncTests.Row(phone, AppLocalization.LBL_DOCUMENTS);
        }

        internal static void Save(Phone phone, bool? print = null)
        {
            phone.Run("tab 2");
            phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
            SyncTests.Shows(phone, print.HasValue ? AppLocalization.ASK_PRINT : AppLocalization.MSG_SAVINGCOMPLETE);
            if (print.HasValue)
            {
                SyncTests.Answer(phone, print.Value ? AppLocalization.BTN_YES : AppLocalization.BTN_NO);
                SyncTests.Shows(phone, "> pgCurrAcc ==");
            }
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
                // its VAT group (10%) keeps its total with VAT
                Assert.Equal(176.0, Device(phone, "select sum(Total) from EOrderSlipVATGroup"));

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
        [Fact]
        public void AnInvoicePrintedAtSaveTakesTheNextNumberOfItsSerial()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SetInvoiceSerial(phone, "FA000041");
                SyncTests.StartVisit(phone, "Anadolu Market");
                SyncTests.Row(phone, AppLocalization.LBL_SALESINVOICE);
                phone.Run("tab 1");
                Quantity(phone, "AYRAN 250 ML", "2");
                Save(phone, true);

                Assert.Equal("FA000041", Device(phone, "select DocumentNo from EProductSlip where Type = 10"));
                Assert.Equal("FA000042", Device(phone, "select InvSerial from ELocalParams"));
            }
        }

        [Fact]
        public void AnInvoicePrintedAtSaveOnANumericSerialTakesItsNextNumber()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SetInvoiceSerial(phone, "500041");
                SyncTests.StartVisit(phone, "Anadolu Market");
                SyncTests.Row(phone, AppLocalization.LBL_SALESINVOICE);
                phone.Run("tab 1");
                Quantity(phone, "AYRAN 250 ML", "2");
                Save(phone, true);

                Assert.Equal("500042", Device(phone, "select InvSerial from ELocalParams"));
            }
        }

        [Fact]
        public void ADocumentPrintsItsCustomerNumberLinesAndTotalOnThePairedPrinter()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SetInvoiceSerial(phone, "FA000007");
                SyncTests.StartVisit(phone, "Anadolu Market");
                SyncTests.Row(phone, AppLocalization.LBL_SALESINVOICE);
                phone.Run("tab 1");
                Quantity(phone, "AYRAN 250 ML", "2");
                Quantity(phone, "YOGHURT 1 KG", "1");
                Save(phone, false);

                SyncTests.Row(phone, AppLocalization.LBL_DOCUMENTS);
                DocumentAction(phone, AppLocalization.LBL_SALESINVOICE, AppLocalization.BTN_PRINTSLIP);
                SyncTests.Answer(phone, AppLocalization.BTN_YES);
                SyncTests.Shows(phone, "FA000007");
                string[] printed = File.ReadAllText(Path.Combine(phone.Folder, "printer.out")).Replace("\0", " ").Split("\r\n");
                Assert.Equal("Anadolu Market", printed[0].Trim());
                Assert.StartsWith("FA000007", printed[1]);
                Assert.Matches(@"^AYRAN 250 ML +2 +27\.50", printed[3]);
                Assert.Matches(@"^YOGHURT 1 KG +1 +49\.50", printed[4]);
                Assert.Equal("77.00", printed[13].Trim());
            }
        }

        [Fact]
        public void TheConditionsOfTheCustomerGiveARateAGiftAndACampaignSet()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                OpenSlip(phone, server, AppLocalization.LBL_SALESORDER);
                phone.Run("tab 1");
                Quantity(phone, "AYRAN 250 ML", "10");
                Quantity(phone, "YOGHURT 1 KG", "6");
                phone.Do("tap", "[" + AppLocalization.BTN_CALCDISCOUNTS + "]");
                // 10% on yoghurt from 5 pieces: 6 x 45 - 10% + VAT
                Assert.Contains("| 267.30 | entry \"\":  (disabled) | button [6]", phone.Screen);

                // for every 10 ayran 2 free: the gift is chosen before the save
                phone.Run("tab 2");
                Assert.Matches(AppLocalization.LBL_DISCOUNTTOTAL + @"\n\s*\d+ label: 27\.00", phone.Screen);
                phone.Do("tap", "[İSKONTOLAR");
                SyncTests.Row(phone, "Ayran 10 + 2 free");
                Quantity(phone, "AYRAN 250 ML", "2");
                phone.Do("tap", "[" + AppLocalization.BTN_APPLY + "]");
                phone.Run("answer 0");

                // the optional campaign: 2 cheese and a yoghurt free
                phone.Run("tab 1");
                phone.Do("tap", "[" + AppLocalization.BTN_AVAILABLEOC + "]");
                SyncTests.Row(phone, "Cheese pack");
                phone.Run("tab 1");
                phone.Do("tap", "[" + AppLocalization.BTN_APPLY + "]");
                phone.Run("back");
                Save(phone);

                Assert.Equal(10.0, Device(phone, "select d.Rate from EOrderSlipTransactionDiscountLine d, EOrderSlipTransaction t where d.ItemTr = t.OID and t.Product = 1 and t.IsFree = 0"));
                Assert.Equal(2L, Device(phone, "select FDiscount from EOrderSlipTransaction where Product = 2 and IsFree = 1 and Quantity = 2"));
                Assert.Equal(2L, Device(phone, "select count(*) from EOrderSlipTransaction where OC = 1 and SetGuid is not null"));
            }
        }

        [Fact]
        public void AReturnRefusedForItsMissingReasonIsSavedOnceTheReasonIsChosen()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                OpenSlip(phone, server, AppLocalization.LBL_RETURNFROMCUSTOMER);
                phone.Run("tab 1");
                Quantity(phone, "AYRAN 250 ML", "2");
                phone.Run("tab 2");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                SyncTests.Shows(phone, AppLocalization.MSG_REASONNEEDED);
                phone.Run("answer 0");

                phone.Run("tab 1");
                SyncTests.Row(phone, "AYRAN 250 ML");
                phone.Do("pick", "{0 Damaged", "0");
                Save(phone, false);

                Assert.Equal(1L, Device(phone, "select t.Reason from EProductSlipTransaction t, EProductSlip s where t.Slip = s.OID and s.Type = 31"));
            }
        }

        [Fact]
        public void AnOrderIsDeletedAndAnInvoiceCancelledWithItsReason()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                OrderAndInvoice(phone, server);
                DocumentAction(phone, AppLocalization.LBL_SALESORDER, AppLocalization.BTN_DELETE);
                SyncTests.Answer(phone, AppLocalization.BTN_YES);
                SyncTests.Shows(phone, AppLocalization.MSG_RECORDDELETED);
                DocumentAction(phone, AppLocalization.LBL_SALESINVOICE, AppLocalization.BTN_CANCELSLIP);
                SyncTests.Answer(phone, AppLocalization.BTN_YES);
                SyncTests.Answer(phone, "Customer changed mind");
                SyncTests.Shows(phone, AppLocalization.MSG_SLIPCANCELED);

                Assert.Equal(0L, Device(phone, "select (select count(*) from EOrderSlip) + (select count(*) from EOrderSlipTransaction)"));
                Assert.Equal(1L, Device(phone, "select CancelReason from EProductSlip where IsCanceled = 1"));

                // sent, the cancelled invoice moves no stock and leaves no debt at the back office
                phone.Run("back");
                CollectionTests.Send(phone, server);
                Assert.Equal(1L, Store(server, "select count(*) from PushProductSlip where Json like '%\"IsCanceled\":true%'"));
                Assert.Equal(120.0, Store(server, "select Amount from WHBalance where Product = 1"));
                Assert.Equal(0L, Store(server, "select count(*) from CurrAccTrUnC where OID = '" + Device(phone, "select OID from EProductSlip") + "'"));
                Assert.Equal(1L, Store(server, "select count(*) from CurrAccTr where CurrAcc = 101 and Type = 50"));

                // nor is it among the sales of the sales summary
                ReportTests.OpenReports(phone);
                SyncTests.Row(phone, AppLocalization.RP_SALESSUMMARY);
                Assert.Contains("Title: " + AppLocalization.RP_SALESSUMMARY, phone.Screen);
                Assert.DoesNotContain("Anadolu Market", phone.Screen);
            }
        }

        [Fact]
        public void OneDocumentIsSentAtOnceAndTheOtherWaits()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                OrderAndInvoice(phone, server);
                DocumentAction(phone, AppLocalization.LBL_SALESORDER, AppLocalization.SYNC_SENDDATA);
                SyncTests.Answer(phone, AppLocalization.BTN_YES);
                SyncTests.Shows(phone, AppLocalization.SYNC_COMPLETE);

                Assert.Equal(1L, Device(phone, "select IsSend from EOrderSlip"));
                Assert.Equal(0L, Device(phone, "select IsSend from EProductSlip"));
                Assert.Equal(1L, Store(server, "select count(*) from PushProductSlip"));
                Assert.Equal(2.0, Store(server, "select RemainQty from POrderItem where CurrAcc = 101 and Product = 2"));
            }
        }

        [Fact]
        public void AProposalOfTheCustomerBecomesAnOrderAtItsPriceAndIsSentAtOnce()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                OpenSlip(phone, server, AppLocalization.LBL_SALESORDER);
                phone.Do("tap", "[TEKLİF SEÇİN");
                SyncTests.Row(phone, "Cheese for the deli");
                phone.Run("tab 1");
                // only the proposal's product, at its price, with what is left to give
                Assert.Contains("list (1 rows)", phone.Screen);
                Assert.Contains("WHITE CHEESE 500 G | P003 - 8690000000031 | 90.00TRY / Piece | 60 |  5 ", phone.Screen);
                Quantity(phone, "WHITE CHEESE 500 G", "5");
                Save(phone);

                for (int pass = 0; pass < 50 && (long)Store(server, "select count(*) from PushProductSlip") == 0; pass++)
                {
                    phone.Run("wait");
                }
                Assert.Equal(495.0, Device(phone, "select GrandTotal from EOrderSlip where ProposalID = '9b0c0000-0000-4000-8000-000000000002' and IsSend = 1"));
                Assert.Equal(1L, Store(server, "select count(*) from PushProductSlip where Json like '%9b0c0000-0000-4000-8000-000000000002%'"));
            }
        }

        [Fact]
        public void ALoadingSlipFillsAnInvoiceOnceAndThenLeavesTheList()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                OpenSlip(phone, server, AppLocalization.LBL_SALESINVOICE);
                phone.Do("tap", "[YÜKLEME]");
                SyncTests.Row(phone, "SO-0001");
                SyncTests.Answer(phone, "YÜKLE");
                phone.Run("tab 2");
                Assert.Matches(AppLocalization.LBL_GRANDTOTAL + @"\n\s*\d+ label: 1,226\.50", phone.Screen);
                Save(phone, false);
                Assert.Equal(2L, Device(phone, "select count(*) from EProductSlipTransaction"));

                SyncTests.Row(phone, AppLocalization.LBL_SALESINVOICE);
                phone.Do("tap", "[YÜKLEME]");
                Assert.DoesNotContain("SO-0001", phone.Screen);
            }
        }

        [Fact]
        public void SwitchingTheItemPanelToAnotherProductKeepsTheUnitOfTheLineBefore()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                OpenSlip(phone, server, AppLocalization.LBL_SALESORDER);
                phone.Run("tab 1");
                SyncTests.Row(phone, "AYRAN 250 ML");
                phone.Run("answer 0");
                // the item panel's unit picker (the rows' pickers only show the unit)
                phone.Run("pick " + Regex.Match(phone.Screen, @"^\s*(\d+) picker: [^\n]*1 Crate \(24\)\}$", RegexOptions.Multiline).Groups[1].Value + " 1");
                SyncTests.Row(phone, "YOGHURT 1 KG");
                Assert.Contains("AYRAN 250 ML | P002 - 8690000000021 | 12.50TRY / Crate (24)", phone.Screen);
                Assert.Contains("YOGHURT 1 KG | P001 - 8690000000011 | 45.00TRY / Piece", phone.Screen);
            }
        }
    }
}
