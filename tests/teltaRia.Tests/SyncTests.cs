using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using teltaRia.Resx;
using Xunit;

namespace teltaRia.Tests
{
    // Receive, send, full sync, company/branch switch, start/end of the day: the app against the back office.
    public class SyncTests
    {
        internal const string UserDb = "5f1d0c1e-7a3b-4c2d-9e8f-0a1b2c3d4e5f.db3";

        // Log in, close the "no data" warning and run the menu's sync, as on the first day with a new phone.
        internal static void LogInAndSync(Phone phone, BackOffice server)
        {
            phone.LogIn(server);
            phone.Run("answer 0");
            phone.Run("menu");
            Row(phone, AppLocalization.LBL_SYNC);
            Answer(phone, AppLocalization.BTN_YES);
            Shows(phone, AppLocalization.SYNC_COMPLETE);
            // My page again, now built with the data (its receive/send items)
            OpenMenu(phone);
            Row(phone, AppLocalization.CAP_MYPAGE);
            Assert.DoesNotContain("Title: Menu", phone.Screen);
        }

        internal static void OpenMenu(Phone phone)
        {
            if (!phone.Screen.Contains("Title: Menu"))
            {
                phone.Run("menu");
            }
        }

        // The sync works on pool threads between its calls to the server; give it a few more passes to finish.
        internal static void Shows(Phone phone, string text)
        {
            for (int pass = 0; pass < 50 && !phone.Screen.Contains(text); pass++)
            {
                phone.Run("wait");
            }
            Assert.True(phone.Screen.Contains(text), "no '" + text + "' on:\n" + phone.Screen);
        }

        // Tap the row that shows the text, in the list above it.
        internal static void Row(Phone phone, string text)
        {
            Match row = Regex.Match(phone.Screen, @"row (\d+): [^\n]*" + Regex.Escape(text));
            Assert.True(row.Success, "no row '" + text + "' on:\n" + phone.Screen);
            Match list = Regex.Matches(phone.Screen.Substring(0, row.Index), @"^\s*(\d+) list \(", RegexOptions.Multiline).Cast<Match>().Last();
            phone.Run("row " + list.Groups[1].Value + " " + row.Groups[1].Value);
        }

        internal static void Answer(Phone phone, string text)
        {
            Match answer = Regex.Match(phone.Screen, @"answer (\d+): " + Regex.Escape(text));
            Assert.True(answer.Success, "no answer '" + text + "' on:\n" + phone.Screen);
            phone.Run("answer " + answer.Groups[1].Value);
        }

        internal static void StartTheDay(Phone phone, string km)
        {
            OpenMenu(phone);
            phone.Do("tap", "[" + AppLocalization.BTN_STARTACTIVITY + "]");
            Assert.Contains("Title: " + AppLocalization.LBL_ACTIVITYSTART, phone.Screen);
            if (km != null)
            {
                phone.Do("type", "entry", km);
            }
            phone.Do("tap", "[" + AppLocalization.BTN_STARTACTIVITY.ToUpper() + "]");
        }

        // After the first sync: the day started (km 100), the route list, and a visit to the customer begun or continued.
        internal static void StartVisit(Phone phone, string customer)
        {
            StartTheDay(phone, "100");
            OpenMenu(phone);
            Row(phone, AppLocalization.LBL_CUSTVISIT);
            Row(phone, customer);
            phone.Do("tap", "[" + AppLocalization.BTN_STARTVISIT.ToUpper() + "]");
            Assert.Contains("mpVisit", phone.Screen);
        }

        internal static object Scalar(string file, string sql)
        {
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + file + ";Mode=ReadOnly;Pooling=False"))
            {
                conn.Open();
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    return cmd.ExecuteScalar();
                }
            }
        }

        internal static void Execute(string file, string sql)
        {
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + file + ";Pooling=False"))
            {
                conn.Open();
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public void ReceiveBringsTheBackOfficeDataAndTheMenu()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                LogInAndSync(phone, server);
                string db = Path.Combine(phone.Folder, UserDb);
                Assert.Equal(Scalar(Path.Combine(server.Folder, "server.db3"), "select count(*) from CurrAcc"), Scalar(db, "select count(*) from CurrAcc"));
                Assert.Equal("Yoghurt 1 kg", Scalar(db, "select Name from Product where Code = 'P001'"));
                Assert.Equal(120.0, Scalar(db, "select Amount from WHBalance where Product = 1 and Warehouse = 1"));
                OpenMenu(phone);
                Assert.Contains(": " + AppLocalization.LBL_CUSTVISIT, phone.Screen);
                phone.Run("menu");

                // the back office books stock; "receive data" on My page brings it
                Execute(Path.Combine(server.Folder, "server.db3"), "update WHBalance set Amount = 80 where Product = 1 and Warehouse = 1");
                phone.Do("tap", "[" + AppLocalization.SYNC_RECEIVEDATA + "]");
                Answer(phone, AppLocalization.BTN_YES);
                Shows(phone, AppLocalization.SYNC_COMPLETE);
                Assert.Equal(80.0, Scalar(db, "select Amount from WHBalance where Product = 1 and Warehouse = 1"));
            }
        }

        [Fact]
        public void SendPutsTheDayOnTheServerAndMarksItSent()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                LogInAndSync(phone, server);
                StartTheDay(phone, "1200");
                string db = Path.Combine(phone.Folder, UserDb);
                string activity = (string)Scalar(db, "select ActivityID from EActivity where IsSend = 0");
                Assert.NotNull(activity);

                phone.Do("tap", "[" + AppLocalization.SYNC_SENDDATA + "]");
                Answer(phone, AppLocalization.BTN_YES);

                Shows(phone, AppLocalization.SYNC_COMPLETE);
                Assert.Equal(1L, Scalar(db, "select IsSend from EActivity where ActivityID = '" + activity + "'"));
                string store = Path.Combine(server.Folder, "server.db3");
                Assert.Equal(1L, Scalar(store, "select count(*) from PushActivity where Json like '%" + activity + "%'"));
                Assert.Equal(1L, Scalar(store, "select count(*) from PushKMInfo where Json like '%" + activity + "%' and Json like '%1200%'"));
            }
        }

        [Fact]
        public void SendToAStoppedServerShowsTheErrorAndLeavesTheDayUnsent()
        {
            BackOffice server = new BackOffice();
            bool stopped = false;
            try
            {
                using (Phone phone = new Phone())
                {
                    LogInAndSync(phone, server);
                    StartTheDay(phone, "1200");
                    server.Dispose();
                    stopped = true;

                    phone.Do("tap", "[" + AppLocalization.SYNC_SENDDATA + "]");
                    Answer(phone, AppLocalization.BTN_YES);

                    Shows(phone, AppLocalization.MSG_SERVICENOTALIVE);
                    Assert.Equal(0L, Scalar(Path.Combine(phone.Folder, UserDb), "select IsSend from EActivity"));
                }
            }
            finally
            {
                if (!stopped)
                {
                    server.Dispose();
                }
            }
        }

        [Fact]
        public void FullSyncSendsThenReceivesAndRebuildsTheCaches()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                LogInAndSync(phone, server);
                StartTheDay(phone, "1200");
                string activity = (string)Scalar(Path.Combine(phone.Folder, UserDb), "select ActivityID from EActivity");
                Xamarin.Forms.Application.Current.Properties["PRDPRC"] = null;

                OpenMenu(phone);
                Row(phone, AppLocalization.LBL_SYNC);
                Answer(phone, AppLocalization.BTN_YES);

                Shows(phone, AppLocalization.SYNC_COMPLETE);
                Assert.Equal(1L, Scalar(Path.Combine(server.Folder, "server.db3"), "select count(*) from PushActivity where Json like '%" + activity + "%'"));
                Assert.Equal(7, (Xamarin.Forms.Application.Current.Properties["PRDPRC"] as IList).Count);
            }
        }

        [Fact]
        public void CompanySwitchListsTheCompaniesKeepsTheChoiceAndRebuildsTheMenu()
        {
            using (BackOffice server = new BackOffice())
            {
                string folder;
                using (Phone phone = new Phone())
                {
                    folder = phone.Folder;
                    LogInAndSync(phone, server);
                    phone.Do("tap", "[" + AppLocalization.LBL_CHANGECOMP + "]");
                    Assert.Contains("{0 Demo Foods, 1 Demo Tools}", phone.Screen);
                    Assert.Contains("{0 Ankara, 1 Istanbul}", phone.Screen);
                    phone.Do("pick", "Demo Foods", "1");
                    Assert.Contains("picker: Izmir  {0 Izmir}", phone.Screen);
                    phone.Run("back");
                    OpenMenu(phone);
                    // the company's menu: its parameters (P1050 WMS), not Demo Foods' (P1198 expenses) nor its task
                    Assert.Contains(": WMS", phone.Screen);
                    Assert.DoesNotContain(": " + AppLocalization.LBL_EXPENSEENTRY, phone.Screen);
                    Assert.DoesNotContain(": " + AppLocalization.LBL_DUTIES, phone.Screen);
                }
                using (Phone phone = new Phone(folder))
                {
                    phone.LogIn(server);
                    Assert.Contains("label: Demo Tools", phone.Screen);
                }
            }
        }

        [Fact]
        public void TheDayStartsAndEndsWithKm()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                LogInAndSync(phone, server);
                OpenMenu(phone);
                Row(phone, AppLocalization.LBL_CUSTVISIT);
                Assert.Contains(AppLocalization.MSG_NOACTIVITY, phone.Screen);
                phone.Run("answer 0");

                StartTheDay(phone, null);
                Assert.Contains("KM bilgisi girilmeli!", phone.Screen);
                phone.Run("answer 0");
                phone.Do("type", "entry", "1200");
                phone.Do("tap", "[" + AppLocalization.BTN_STARTACTIVITY.ToUpper() + "]");
                OpenMenu(phone);
                Assert.Contains("[" + AppLocalization.BTN_ENDACTIVITY + "]", phone.Screen);
                Row(phone, AppLocalization.LBL_CUSTVISIT);
                Assert.DoesNotContain(AppLocalization.MSG_NOACTIVITY, phone.Screen);
                Assert.DoesNotContain("Title: " + AppLocalization.CAP_MYPAGE, phone.Screen);

                OpenMenu(phone);
                phone.Do("tap", "[" + AppLocalization.BTN_ENDACTIVITY + "]");
                Assert.Contains("Title: " + AppLocalization.LBL_ACTIVITYEND, phone.Screen);
                phone.Run("type " + (phone.Find(AppLocalization.LBL_ENDKM) + 1) + " 1350");
                phone.Do("tap", "[" + AppLocalization.BTN_ENDACTIVITY.ToUpper() + "]");

                string db = Path.Combine(phone.Folder, UserDb);
                Assert.NotNull(Scalar(db, "select EndDate from EActivity"));
                Assert.Equal(1350L, Scalar(db, "select KM from EKMInfo where Type = 1"));
            }
        }

        [Fact]
        public void EndingTheDayLeavesAnEarlierDayAsItWas()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                LogInAndSync(phone, server);
                string db = Path.Combine(phone.Folder, UserDb);
                // an earlier day of the company (1, Demo Foods), ended and sent
                Execute(db, "insert into EActivity (StartDate, ActivityID, IsSend, Company, EndDate) values ('2026-01-05 08:00:00', '0e3a6f52-1b7c-4d8e-9f10-2a3b4c5d6e7f', 1, 1, '2026-01-05 18:00:00')");
                StartTheDay(phone, "100");

                OpenMenu(phone);
                phone.Do("tap", "[" + AppLocalization.BTN_ENDACTIVITY + "]");
                phone.Run("type " + (phone.Find(AppLocalization.LBL_ENDKM) + 1) + " 150");
                phone.Do("tap", "[" + AppLocalization.BTN_ENDACTIVITY.ToUpper() + "]");

                Assert.Equal(1L, Scalar(db, "select IsSend from EActivity where ActivityID = '0e3a6f52-1b7c-4d8e-9f10-2a3b4c5d6e7f'"));
                Assert.Equal("2026-01-05 18:00:00", Scalar(db, "select EndDate from EActivity where ActivityID = '0e3a6f52-1b7c-4d8e-9f10-2a3b4c5d6e7f'"));
                Assert.NotNull(Scalar(db, "select EndDate from EActivity where ActivityID <> '0e3a6f52-1b7c-4d8e-9f10-2a3b4c5d6e7f'"));
            }
        }

        [Fact]
        public void ADayStartedYesterdayDoesNotEndWhileACustomerOfItsRouteHasAMandatorySurveyLeft()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                Execute(Path.Combine(server.Folder, "server.db3"), "update FieldSurvey set IsMandatory = 1 where OID = 1");
                LogInAndSync(phone, server);
                StartTheDay(phone, "100");
                Execute(Path.Combine(phone.Folder, UserDb), "update EActivity set StartDate = datetime('now', 'localtime', '-1 day')");

                OpenMenu(phone);
                phone.Do("tap", "[" + AppLocalization.BTN_ENDACTIVITY + "]");
                Assert.Contains(AppLocalization.WARN_MANDATORYSURVEYS, phone.Screen);
            }
        }

        [Fact]
        public void ADecimalKmIsRefused()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                LogInAndSync(phone, server);
                StartTheDay(phone, "1200.5");
                Assert.Contains("KM bilgisi girilmeli!", phone.Screen);
                Assert.Equal(0L, Scalar(Path.Combine(phone.Folder, UserDb), "select count(*) from EActivity"));
            }
        }
    }
}
