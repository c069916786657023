using System.IO;
using System.Text.RegularExpressions;
using teltaRia.Resx;
using Xunit;

namespace teltaRia.Tests
{
    // Route list, distance check, route map, customer card, new point, potential customer -> customer, location, light sync.
    public class RouteTests
    {
        const string UserDb = "5f1d0c1e-7a3b-4c2d-9e8f-0a1b2c3d4e5f.db3";

        // After the first sync and the start of the day: the route list of Demo Foods.
        static void OpenRouteList(Phone phone, BackOffice server)
        {
            SyncTests.LogInAndSync(phone, server);
            SyncTests.StartTheDay(phone, "100");
            SyncTests.OpenMenu(phone);
            SyncTests.Row(phone, AppLocalization.LBL_CUSTVISIT);
        }

        // Tap the row that shows the text, in the list it belongs to.
        static void RowOf(Phone phone, string text)
        {
            Match row = Regex.Match(phone.Screen, @"^\s*(\d+) list \([^\n]*\n(?:\s+row [^\n]*\n)*?\s+row (\d+): [^\n]*" + Regex.Escape(text), RegexOptions.Multiline);
            Assert.True(row.Success, "no row '" + text + "' on:\n" + phone.Screen);
            phone.Run("row " + row.Groups[1].Value + " " + row.Groups[2].Value);
        }

        static void SendData(Phone phone)
        {
            SyncTests.OpenMenu(phone);
            SyncTests.Row(phone, AppLocalization.CAP_MYPAGE);
            phone.Do("tap", "[" + AppLocalization.SYNC_SENDDATA + "]");
            SyncTests.Answer(phone, AppLocalization.BTN_YES);
            SyncTests.Shows(phone, AppLocalization.SYNC_COMPLETE);
        }

        static void Type(Phone phone, string label, string text)
        {
            phone.Run("type " + (phone.Find("label: " + label) + 1) + " " + text);
        }

        [Fact]
        public void TheRouteListShowsTheCompanysDayWithBalancesAndTheCustomersOffIt()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                OpenRouteList(phone, server);

                Assert.Matches(@"row \d+: M001 \| Anadolu Market \|[^\n]*\| 3,300\.00TRY", phone.Screen);
                Assert.Contains("Bosphorus Cafe", phone.Screen);
                Assert.DoesNotContain("Ege Hardware", phone.Screen);
                Assert.DoesNotContain("Galata Grocery", phone.Screen);

                phone.Do("tap", "[" + AppLocalization.LBL_ABROAD + "]");
                Assert.Contains("Galata Grocery", phone.Screen);
                Assert.DoesNotContain("Anadolu Market", phone.Screen);
                Assert.DoesNotContain("Ege Hardware", phone.Screen);
            }
        }

        // With P0661 (Demo Tools) the visit starts only within P0662 metres of the customer.
        [Fact]
        public void AVisitStartsOnlyNearTheCustomer()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                phone.Do("tap", "[" + AppLocalization.LBL_CHANGECOMP + "]");
                phone.Do("pick", "Demo Foods", "1");
                phone.Run("back");
                SyncTests.StartTheDay(phone, "100");
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.LBL_CUSTVISIT);
                RowOf(phone, "Ege Hardware");

                phone.Run("gps 38.5000 27.2000");
                phone.Do("tap", "[" + AppLocalization.BTN_STARTVISIT.ToUpper() + "]");
                Assert.Contains(string.Format(AppLocalization.WARN_LOCATIONCRITERIANOTMATCH, 5308.27, 500), phone.Screen);
                phone.Run("answer 0");
                Assert.DoesNotContain("mpVisit", phone.Screen);

                phone.Run("gps 38.4240 27.1430");
                phone.Do("tap", "[" + AppLocalization.BTN_STARTVISIT.ToUpper() + "]");
                Assert.Contains("mpVisit", phone.Screen);
            }
        }

        [Fact]
        public void TheRouteMapFromTheRouteListPinsTheDaysCustomers()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                OpenRouteList(phone, server);
                phone.Run("gps 40.9900 29.0300");

                phone.Do("tap", "[" + AppLocalization.LBL_MAP + "]");

                Assert.Contains("Title: " + AppLocalization.LBL_MAP, phone.Screen);
                Assert.Contains("pin Anadolu Market", phone.Screen);
                Assert.Contains("pin Bosphorus Cafe", phone.Screen);
                // near, but on tomorrow's route
                Assert.DoesNotContain("pin Galata Grocery", phone.Screen);
            }
        }

        [Fact]
        public void TheCustomerCardShowsTheRiskBlock()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                OpenRouteList(phone, server);
                RowOf(phone, "Anadolu Market");
                phone.Do("tap", "[" + AppLocalization.BTN_INFOREPORTS.ToUpper() + "]");

                Assert.Contains("label: " + AppLocalization.LBL_ACTUALRISK.ToUpper(), phone.Screen);
                phone.Find("label: " + AppLocalization.LBL_DELAYEDMATAMOUNT.ToUpper());
                Assert.Contains("label: 2,500.00TRY", phone.Screen);
                Assert.Contains("label: 50,000.00TRY", phone.Screen);
            }
        }

        [Fact]
        public void ANewPointIsSavedListedWithTheNewPointsAndSent()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                OpenRouteList(phone, server);
                phone.Do("tap", "floating button");
                Assert.Contains("Title: " + AppLocalization.LBL_NEWPOINT, phone.Screen);
                Type(phone, AppLocalization.LBL_NAME.ToUpper() + " *", "Kuzguncuk Deli");
                Type(phone, AppLocalization.LBL_PHONENUMBER.ToUpper(), "02160000105");
                Type(phone, AppLocalization.LBL_EMAIL.ToUpper(), "deli@example.com");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");

                phone.Do("tap", "[" + AppLocalization.LBL_NEWPOINTS + "]");
                Assert.Contains(": *" + AppLocalization.LBL_NEWPOINTCODE + " | Kuzguncuk Deli", phone.Screen);
                Assert.DoesNotContain("Anadolu Market", phone.Screen);

                SendData(phone);
                Assert.Equal("deli@example.com", SyncTests.Scalar(Path.Combine(server.Folder, "server.db3"), "select Email from CurrAcc where Name = 'Kuzguncuk Deli' and Company = 1"));
                Assert.Equal(0L, SyncTests.Scalar(Path.Combine(phone.Folder, UserDb), "select count(*) from CurrAcc where OID < 0"));
            }
        }

        [Fact]
        public void APotentialCustomerBecomesACustomerAtTheBackOffice()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                // the card's rules also show the "responsible" switch
                SyncTests.Execute(Path.Combine(server.Folder, "server.db3"), "insert into CCRule (OID, Type, Field, AllowEdit, IsMandatory, Priority, GroupIndex, CTypeCritria, Company) values (7, 0, 118, 1, 0, 4, 0, 0, 1), (8, 1, 118, 1, 0, 4, 0, 0, 1)");
                OpenRouteList(phone, server);
                RowOf(phone, "Moda Bakery");
                phone.Do("tap", "[" + AppLocalization.BTN_INFOREPORTS.ToUpper() + "]");
                phone.Do("tap", "[" + AppLocalization.BTN_POTENTIALTOCUSTOMER + "]");
                Assert.Contains(": Moda Bakery", phone.Screen);
                Type(phone, AppLocalization.LBL_EMAIL.ToUpper(), "hello@moda.example.com");
                phone.Do("toggle", "switch off");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
                Assert.Equal(0L, SyncTests.Scalar(Path.Combine(phone.Folder, UserDb), "select Type from CurrAcc where OID = 104"));
                Assert.Equal(1L, SyncTests.Scalar(Path.Combine(phone.Folder, UserDb), "select IsResponsible from ECurrAcc where OID = 104"));

                phone.Do("tap", "[" + AppLocalization.LBL_EXIT + "]");
                SendData(phone);
                string store = Path.Combine(server.Folder, "server.db3");
                Assert.Equal(0L, SyncTests.Scalar(store, "select Type from CurrAcc where OID = 104"));
                Assert.Equal("hello@moda.example.com", SyncTests.Scalar(store, "select Email from CurrAcc where OID = 104"));
            }
        }

        [Fact]
        public void TheLocationOfACustomerWithoutOneIsTakenAndKept()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.StartVisit(phone, "Moda Bakery");
                phone.Run("gps 40.9840 29.0260");

                RowOf(phone, AppLocalization.LBL_LOCATION);
                Assert.Contains("pin Moda Bakery", phone.Screen);
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");

                Assert.Contains(": " + AppLocalization.LBL_LOCATION + " OK!", phone.Screen);
                Assert.Equal(40.984, SyncTests.Scalar(Path.Combine(phone.Folder, UserDb), "select Latitude from ECurrAccLocation where CurrAcc = 104"));
            }
        }

        [Fact]
        public void TheLightSyncRefillsEveryCustomersRisk()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.StartVisit(phone, "Anadolu Market");
                SyncTests.Execute(Path.Combine(server.Folder, "server.db3"), "update CurrAccRiskValues set TotalRisk = 900 where CurrAcc = 102");

                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.SYNC_LITE);
                SyncTests.Shows(phone, AppLocalization.SYNC_COMPLETE);

                string db = Path.Combine(phone.Folder, UserDb);
                Assert.Equal(3300.0, SyncTests.Scalar(db, "select TotalRisk from CurrAccRiskValues where CurrAcc = 101"));
                Assert.Equal(900.0, SyncTests.Scalar(db, "select TotalRisk from CurrAccRiskValues where CurrAcc = 102"));
            }
        }
    }
}
