using System;
using System.IO;
using teltaRia.Resx;
using Xunit;

namespace teltaRia.Tests
{
    // Work orders, proposals, expenses, route-plan requests: from the start, sent to the back office.
    public class ServiceTests
    {
        // The keypad popup: the digits, then OK.
        static void Keypad(Phone phone, string digits)
        {
            Assert.Contains("popup ppKeypad", phone.Screen);
            foreach (char digit in digits)
            {
                phone.Do("tap", "[" + digit + "]");
            }
            phone.Do("tap", "[OK]");
        }

        static object Store(BackOffice server, string sql)
        {
            return SyncTests.Scalar(Path.Combine(server.Folder, "server.db3"), sql);
        }

        [Fact]
        public void AWorkOrderResultIsSentAndSetsTheOrdersStatus()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.StartTheDay(phone, "100");
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.LBL_WORKORDERS);
                SyncTests.Row(phone, "Anadolu Market");
                phone.Do("tap", "[" + AppLocalization.BTN_STARTVISIT.ToUpper() + "]");
                Assert.Contains(": " + AppLocalization.LBL_COMMENTS, phone.Screen);
                FieldWorkTests.Tile(phone, AppLocalization.LBL_WORKORDERRESULT);

                // the descriptions follow the chosen closure state
                phone.Do("pick", "1 Completed", "1");
                phone.Do("pick", "1 Part replaced", "2");
                Assert.Contains("picker: Gas refilled  {0 Yok, 1 Part replaced, 2 Gas refilled}", phone.Screen);
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
                FieldWorkTests.EndVisitAndSend(phone);

                Assert.Equal(1L, SyncTests.Scalar(Path.Combine(phone.Folder, SyncTests.UserDb), "select IsSend from EWorkOrderTransaction where ClosureState = 1 and ClosureStateDescription = 2"));
                Assert.Equal(100L, Store(server, "select Status from WorkOrder where Number = 'WO-0001'"));
            }
        }

        [Fact]
        public void AWorkOrderThatNeedsAllItsFormsRefusesTheResultWhileOneIsMissing()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                string order = "7e0a0000-0000-4000-8000-000000000001";
                SyncTests.Execute(Path.Combine(server.Folder, "server.db3"), "update WorkOrder set MDOAssignmentRule = 0; insert into WorkOrderMDO (MDO, Priority, WGroup, WorkOrder) values (1, 1, 1, '" + order + "'), (2, 2, 1, '" + order + "');"
                    + " insert into EMDODataMaster (OID, RDate, ActivityID, IsSend, CurrAcc, MDO, Latitude, Longitude, Company, VisitID, WorkOrderPlanID) values ('wo-form-1', date('now', 'localtime'), '', 1, 101, 1, 0, 0, 1, '" + order + "', '')");
                SyncTests.LogInAndSync(phone, server);
                SyncTests.StartTheDay(phone, "100");
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.LBL_WORKORDERS);
                SyncTests.Row(phone, "Anadolu Market");
                phone.Do("tap", "[" + AppLocalization.BTN_STARTVISIT.ToUpper() + "]");
                FieldWorkTests.Tile(phone, AppLocalization.LBL_WORKORDERRESULT);

                // the second form is not filled yet: the result page stays shut
                Assert.Contains(AppLocalization.WARN_MANDATORYMDOS, phone.Screen);
                Assert.DoesNotContain("pgWorkOrderResult", phone.Screen);
            }
        }

        [Fact]
        public void AWorkOrderResultWithoutAClosureStateIsRefused()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.StartTheDay(phone, "100");
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.LBL_WORKORDERS);
                SyncTests.Row(phone, "Anadolu Market");
                phone.Do("tap", "[" + AppLocalization.BTN_STARTVISIT.ToUpper() + "]");
                FieldWorkTests.Tile(phone, AppLocalization.LBL_WORKORDERRESULT);

                // the first entry of the closure states is "none"
                phone.Do("pick", "1 Completed", "0");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
                Assert.Contains(AppLocalization.MSG_WORKORDERCLOSURESTATEEMPTY, phone.Screen);
                Assert.Equal(0L, SyncTests.Scalar(Path.Combine(phone.Folder, SyncTests.UserDb), "select count(*) from EWorkOrderTransaction"));
            }
        }

        [Fact]
        public void AProposalOfTwoItemsIsSavedAndSentWithTheDaysLogs()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.StartVisit(phone, "Anadolu Market");
                FieldWorkTests.Tile(phone, AppLocalization.LBL_PROPOSALS);
                Assert.Contains("list (1 rows)", phone.Screen);

                phone.Do("tap", "floating button [ic_action_add");
                phone.Run("type " + (phone.Find("label: " + AppLocalization.LBL_SUMMARY) + 1) + " Summer offer");
                phone.Do("pick", "{0 Open", "0");
                phone.Run("tab 1");
                SalesTests.Quantity(phone, "YOGHURT 1 KG", "3");
                SalesTests.Quantity(phone, "AYRAN 250 ML", "5");
                // a tapped row opens the item's detail
                phone.Run("row " + phone.Find("list (") + " 0");
                Assert.Contains("label: Fiyat", phone.Screen);
                phone.Run("tab 0");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
                Assert.Contains(": Anadolu Market | Summer offer", phone.Screen);
                phone.Run("back");
                FieldWorkTests.EndVisitAndSend(phone);

                string proposal = (string)Store(server, "select OID from Proposal where Summary = 'Summer offer' and CurrentAccount = 101 and ActualDate = '" + DateTime.Today.ToString("yyyy-MM-dd") + "'");
                Assert.Equal(197.5, Store(server, "select sum(Quantity * UnitPrice) from ProposalItem where Proposal = '" + proposal + "'"));
                Assert.Equal(2L, Store(server, "select count(*) from ProposalItem where Proposal = '" + proposal + "'"));
                Assert.Equal(1L, Store(server, "select count(*) from PushFieldLogs where Json like '%\"Description\":\"Proposal\"%'"));
            }
        }

        [Fact]
        public void AWonProposalOpensWithItsDispatchFields()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.StartVisit(phone, "Anadolu Market");
                FieldWorkTests.Tile(phone, AppLocalization.LBL_PROPOSALS);
                phone.Do("tap", "floating button [ic_action_add");
                phone.Run("type " + (phone.Find("label: " + AppLocalization.LBL_SUMMARY) + 1) + " Won offer");
                phone.Do("pick", "{0 Open", "1");
                phone.Run("tab 1");
                SalesTests.Quantity(phone, "YOGHURT 1 KG", "3");
                phone.Run("tab 0");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");

                phone.Do("tap", "[" + AppLocalization.LBL_FILTER + "]");
                SyncTests.Answer(phone, AppLocalization.LBL_WIN);
                SyncTests.Row(phone, "Won offer");
                SyncTests.Answer(phone, AppLocalization.BTN_EDIT);
                phone.Find("label: " + AppLocalization.LBL_DISPATCHDATE);
            }
        }

        [Fact]
        public void TwoExpensesAreSentAndAZeroAmountIsRefused()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.LBL_EXPENSEENTRY);

                phone.Do("tap", "floating button [ic_action_add");
                phone.Do("pick", "{0 Fuel", "0");
                phone.Run("type " + (phone.Find("label: " + AppLocalization.LBL_DESCRIPTION.ToUpper()) + 1) + " Diesel");
                phone.Do("tap", "button []");
                Keypad(phone, "450");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");

                phone.Do("tap", "floating button [ic_action_add");
                phone.Do("pick", "{0 Fuel", "1");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                SyncTests.Shows(phone, AppLocalization.MSG_AMOUNTZERO);
                phone.Run("answer 0");
                phone.Do("tap", "button []");
                Keypad(phone, "85");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                Assert.Contains("list (2 rows)", phone.Screen);

                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.CAP_MYPAGE);
                phone.Do("tap", "[" + AppLocalization.SYNC_SENDDATA + "]");
                SyncTests.Answer(phone, AppLocalization.BTN_YES);
                SyncTests.Shows(phone, AppLocalization.SYNC_COMPLETE);
                Assert.Equal(1L, Store(server, "select count(*) from PushExpense where Json like '%\"Amount\":450.0,\"CreditCardPlan\":1,%' and Json like '%\"Description\":\"Diesel\"%'"));
                Assert.Equal(1L, Store(server, "select count(*) from PushExpense where Json like '%\"Amount\":85.0,\"CreditCardPlan\":2,%'"));
                Assert.Equal(2L, Store(server, "select count(*) from PushExpense"));
            }
        }

        // Route-plan requests are online: the customer is looked up at the back office, the request sent and listed at once.
        static void Request(Phone phone, int type, int day, string search, string customer)
        {
            phone.Do("tap", "floating button [ic_action_add");
            phone.Do("pick", "{0 " + AppLocalization.BTN_ADD, type.ToString());
            phone.Do("pick", "{0 Route", day.ToString());
            phone.Do("tap", "[...]");
            phone.Do("type", "search \"", search);
            phone.Do("done", "search \"");
            SyncTests.Row(phone, customer);
            if (type == 0)
            {
                phone.Do("tap", "button []");
                Keypad(phone, "2");
            }
            phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
        }

        [Fact]
        public void AnAddAndARemoveRequestAreListedWithTheirNames()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.LBL_ROUTEPLANREQUEST);
                Request(phone, 0, 1, "Ana", "Anadolu Market");
                Request(phone, 1, 0, "Bos", "Bosphorus Cafe");

                Assert.Contains("list (2 rows)", phone.Screen);
                Assert.Contains(": Bosphorus Cafe | " + DateTime.Today.ToString("yyyy-MM-dd") + " |", phone.Screen);
                Assert.Contains(": Anadolu Market | " + DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") + " |", phone.Screen);
                Assert.Equal(2L, Store(server, "select Priority from SrvRouteRequest where CurrAcc = 101 and RequestType = 0"));
                Assert.Equal(1L, Store(server, "select count(*) from SrvRouteRequest where CurrAcc = 102 and RequestType = 1"));
            }
        }

        [Fact]
        public void ARequestTakesTheCustomerPickedLast()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.LBL_ROUTEPLANREQUEST);
                phone.Do("tap", "floating button [ic_action_add");
                phone.Do("pick", "{0 " + AppLocalization.BTN_ADD, "1");
                phone.Do("pick", "{0 Route", "0");
                phone.Do("tap", "[...]");
                phone.Do("type", "search \"", "Ana");
                phone.Do("done", "search \"");
                SyncTests.Row(phone, "Anadolu Market");
                phone.Do("tap", "Anadolu Market]");
                phone.Do("type", "search \"", "Bos");
                phone.Do("done", "search \"");
                SyncTests.Row(phone, "Bosphorus Cafe");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");

                Assert.Equal(1L, Store(server, "select count(*) from SrvRouteRequest where CurrAcc = 102 and RequestType = 1"));
                Assert.Equal(0L, Store(server, "select count(*) from SrvRouteRequest where CurrAcc = 101"));
            }
        }
    }
}
