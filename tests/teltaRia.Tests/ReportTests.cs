using System;
using System.IO;
using System.Text.RegularExpressions;
using teltaRia.Resx;
using Xunit;

namespace teltaRia.Tests
{
    // Reports, the visit's reports, the ToGo map and its tasks.
    public class ReportTests
    {
        internal static void OpenReports(Phone phone)
        {
            SyncTests.OpenMenu(phone);
            SyncTests.Row(phone, AppLocalization.LBL_REPORTS);
        }

        [Fact]
        public void TheOrderSummaryListsTheOrderTheVehicleStockHasItsTitleAndTheBackOfficeReportShowsTheSentOrder()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SalesTests.OpenSlip(phone, server, AppLocalization.LBL_SALESORDER);
                phone.Run("tab 1");
                SalesTests.Quantity(phone, "AYRAN 250 ML", "2");
                SalesTests.Quantity(phone, "YOGHURT 1 KG", "3");
                SalesTests.Save(phone);
                phone.Do("tap", "[ÇıK]");
                SyncTests.Answer(phone, AppLocalization.BTN_ENDTHEVISIT);

                // the order summary: a row an order, with its customer and totals
                OpenReports(phone);
                SyncTests.Row(phone, AppLocalization.RP_ORDERSUMMARY);
                Assert.Contains("Title: " + AppLocalization.RP_ORDERSUMMARY, phone.Screen);
                Assert.Matches(@"row 0: [^\n]*\| M001,Anadolu Market \| 176\.00 \| 160\.00 \|", phone.Screen);
                Assert.DoesNotContain("row 1:", phone.Screen);
                phone.Run("back");

                // the vehicle's stock, under its own title
                SyncTests.Row(phone, AppLocalization.RP_WHBALANCEVEHICLE);
                Assert.Contains("Title: " + AppLocalization.RP_WHBALANCEVEHICLE, phone.Screen);
                Assert.Contains("row 0: P001 | Yoghurt 1 kg | 120.00 | Piece |", phone.Screen);
                phone.Run("back");

                // the order's items, each with its own line's totals
                SyncTests.Row(phone, AppLocalization.RP_ORDERITEMSUMMARY);
                Assert.Contains("row 0:  | 148.50 | 135.00 | 135.00 | 13.50 | P001 |", phone.Screen);
                phone.Run("back");

                // sent, the order is among the back office's slips of today
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.CAP_MYPAGE);
                phone.Do("tap", "[" + AppLocalization.SYNC_SENDDATA + "]");
                SyncTests.Answer(phone, AppLocalization.BTN_YES);
                SyncTests.Shows(phone, AppLocalization.SYNC_COMPLETE);
                OpenReports(phone);
                SyncTests.Row(phone, "Today's slips");
                SyncTests.Shows(phone, "M001 Anadolu Market");
                Assert.Matches(@"M001 Anadolu Market\s+110\s+2\s+5\.00", phone.Screen);
            }
        }

        [Fact]
        public void TheStatementShowsASentCollectionAndTwoChosenOpenDebtsGiveTheirAverageDueDate()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                CollectionTests.Open(phone, server, "Anadolu Market", AppLocalization.BTN_CASHCOLLECTION);
                CollectionTests.Amount(phone, "250");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                CollectionTests.Send(phone, server);
                phone.Do("tap", "[" + AppLocalization.SYNC_RECEIVEDATA + "]");
                SyncTests.Answer(phone, AppLocalization.BTN_YES);
                SyncTests.Shows(phone, AppLocalization.SYNC_COMPLETE);
                while (phone.Screen.Contains("dialog: "))
                {
                    phone.Run("answer 0");
                }

                // the customer's statement: the opening invoice and collection, then the one just sent
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.LBL_CUSTVISIT);
                SyncTests.Row(phone, "Anadolu Market");
                phone.Do("tap", "[" + AppLocalization.BTN_INFOREPORTS.ToUpper() + "]");
                phone.Run("menu");
                SyncTests.Row(phone, AppLocalization.LBL_CURRACCTRANSACTIONS);
                Assert.Contains("row 2: " + DateTime.Today.ToString("dd.MM.yyyy") + " | " + DateTime.Today.ToString("dd.MM.yyyy") + " | " + AppLocalization.BTN_CASHCOLLECTION + " |  | 1 | 250.00 | 0.00 | 3,050.00 |", phone.Screen);

                // Bosphorus Cafe's two open invoices (500 due five days ago, 300 due in a week) chosen: their average due day and total
                phone.Run("back");
                phone.Do("tap", "[ÇıK]");
                SyncTests.Answer(phone, AppLocalization.BTN_ROUTELIST);
                SyncTests.Row(phone, "Bosphorus Cafe");
                phone.Do("tap", "[" + AppLocalization.BTN_INFOREPORTS.ToUpper() + "]");
                phone.Run("menu");
                Assert.Contains(": " + AppLocalization.LBL_INVOICES + "\n", phone.Screen);
                Assert.Contains(": " + AppLocalization.LBL_PENDINGORDERS + "\n", phone.Screen);
                SyncTests.Row(phone, AppLocalization.LBL_UNCOLLECTEDDEBTS);
                // a tap on a row's cell in the IsSelected column chooses it
                Match grid = Regex.Match(phone.Screen, @"(\d+) grid: ([^\n]*)");
                int selected = Array.IndexOf(grid.Groups[2].Value.Split(" | "), "IsSelected");
                phone.Run("row " + grid.Groups[1].Value + " 0 " + selected);
                phone.Run("row " + grid.Groups[1].Value + " 1 " + selected);
                Assert.Contains("| [x] | 50 |", phone.Screen);
                Assert.DoesNotContain("| [ ] | 50 |", phone.Screen);
                phone.Do("tap", "[ORT.VADE]");
                Assert.Contains("0gün | " + DateTime.Today.ToString("dd.MM.yyyy") + " | 800.00TL", phone.Screen);
            }
        }

        [Fact]
        public void TheThirdCategoryLevelRemovedCanBeChosenAgain()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.Execute(Path.Combine(server.Folder, "server.db3"), "insert into CurrAccCategory (OID, Name, Company, ParentCategory) values (5, 'Cafes', 1, NULL), (6, 'Kiosks', 1, 5), (7, 'Station kiosks', 1, 6)");
                SyncTests.LogInAndSync(phone, server);
                OpenReports(phone);
                SyncTests.Row(phone, AppLocalization.LBL_PRICEOFFERREPORT);
                SyncTests.Shows(phone, "popup ppCurrAccCategorySelection");
                phone.Do("tap", "button []");
                SyncTests.Answer(phone, "Cafes");
                phone.Do("tap", "button []");
                SyncTests.Answer(phone, "Kiosks");
                phone.Do("tap", "button []");
                SyncTests.Answer(phone, "Station kiosks");

                // its remove button empties the third level, whose picker stays to choose again
                phone.Run("tap " + (phone.Find("[Station kiosks]") + 1));
                phone.Do("tap", "button []");
                SyncTests.Answer(phone, "Station kiosks");
                Assert.Contains("[Station kiosks]", phone.Screen);
            }
        }

        [Fact]
        public void TheToGoMapShowsThePinsNearTheUserAPinsCardAndATaskEditedIsSavedAtTheServer()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                phone.Run("gps 40.98 29.06");
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, "ToGo");

                // within the 1 km circle: Anadolu Market, not Bosphorus Cafe (8 km off)
                Assert.Contains("Title: " + AppLocalization.LBL_MAP, phone.Screen);
                Assert.Contains("row 0: pin Anadolu Market\n", phone.Screen);
                Assert.DoesNotContain("pin Bosphorus Cafe", phone.Screen);
                phone.Run("row " + phone.Find("map at") + " 0");
                Assert.Contains("label: Anadolu Market\n", phone.Screen);
                phone.Do("tap", "[  " + AppLocalization.BTN_CARDINFO + "  ]");
                Assert.Contains("Title: M001", phone.Screen);
                Assert.Contains("label: Markets\n", phone.Screen);
                // its reports from the back office: the statement of the customer
                phone.Do("tap", "tap area: Account statement");
                Assert.Matches(@"web: Account statement .* F-0001 50 4,500\.00", phone.Screen);
                phone.Run("back");
                phone.Run("back");

                // the user's tasks: the one given to Anadolu Market, edited and saved back to the server
                phone.Do("tap", "[" + AppLocalization.LBL_AVAILABLETASKS + "]");
                Assert.Contains("row 0: Photograph the new display | Anadolu Market | " + DateTime.Today.ToString("dd.MM.yyyy"), phone.Screen);
                SyncTests.Row(phone, "Photograph the new display");
                phone.Do("type", "entry \"\": Photograph the new display", "Photograph the new fridge display");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
                Assert.Contains("Title: " + AppLocalization.LBL_AVAILABLETASKS, phone.Screen);
                Assert.Contains("row 0: Photograph the new fridge display | Anadolu Market", phone.Screen);
                Assert.Equal(1L, SyncTests.Scalar(Path.Combine(server.Folder, "server.db3"), "select count(*) from SrvToGoDuty where Json like '%\"Description\":\"Photograph the new fridge display\"%'"));
            }
        }
    }
}
