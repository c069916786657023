using System.IO;
using System.Text.RegularExpressions;
using teltaRia.Resx;
using Xunit;

namespace teltaRia.Tests
{
    // J30 customer notes, J31 tasks, J32 surveys, J33 data forms: filled in a visit to Anadolu Market and sent to the back office.
    public class FieldWorkTests
    {
        // Tap the row that shows the text, in the list just above it (the visit page has two lists of tiles).
        internal static void Tile(Phone phone, string text)
        {
            string list = null;
            foreach (string line in phone.Screen.Split('\n'))
            {
                Match view = Regex.Match(line, @"^\s*(\d+) .*list \(");
                if (view.Success)
                {
                    list = view.Groups[1].Value;
                }
                Match row = Regex.Match(line, @"^\s*row (\d+): .*" + Regex.Escape(text));
                if (row.Success)
                {
                    phone.Run("row " + list + " " + row.Groups[1].Value);
                    return;
                }
            }
            Assert.Fail("no row '" + text + "' on:\n" + phone.Screen);
        }

        // End the visit and send the day's data from My page.
        internal static void EndVisitAndSend(Phone phone)
        {
            phone.Do("tap", "[" + AppLocalization.LBL_EXIT);
            SyncTests.Answer(phone, AppLocalization.BTN_ENDTHEVISIT);
            SyncTests.OpenMenu(phone);
            SyncTests.Row(phone, AppLocalization.CAP_MYPAGE);
            phone.Do("tap", "[" + AppLocalization.SYNC_SENDDATA + "]");
            SyncTests.Answer(phone, AppLocalization.BTN_YES);
            SyncTests.Shows(phone, AppLocalization.SYNC_COMPLETE);
        }

        [Fact]
        public void CustomerNotesAreAddedEditedDeletedAndSentAsOldNotes()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.StartVisit(phone, "Anadolu Market");
                Tile(phone, AppLocalization.LBL_CUSTOMERNOTES);
                phone.Run("tab 1");
                Assert.Contains("Wants the new yoghurt sizes.", phone.Screen);
                phone.Run("tab 0");

                foreach (string note in new[] { "Fridge door broken", "Asks for a discount" })
                {
                    phone.Do("tap", "floating button [ic_action_add");
                    phone.Do("pick", "picker:", "2");
                    phone.Do("type", "editor", note);
                    phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                }
                SyncTests.Row(phone, "Fridge door broken");
                SyncTests.Answer(phone, AppLocalization.BTN_EDIT);
                phone.Do("type", "editor", "Fridge door fixed");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                SyncTests.Row(phone, "Asks for a discount");
                SyncTests.Answer(phone, AppLocalization.BTN_DELETE);
                SyncTests.Answer(phone, AppLocalization.BTN_YES);
                Assert.Contains("list (1 rows)", phone.Screen);
                Assert.Contains("row 0: Fridge door fixed", phone.Screen);
                phone.Run("back");
                EndVisitAndSend(phone);

                string store = Path.Combine(server.Folder, "server.db3");
                Assert.Equal(1L, SyncTests.Scalar(store, "select count(*) from VisitOldNotes where CurrAcc = 101 and Description = 'Fridge door fixed' and Type = 2"));
                Assert.Equal(2L, SyncTests.Scalar(store, "select count(*) from VisitOldNotes"));
                Assert.Equal(1L, SyncTests.Scalar(Path.Combine(phone.Folder, SyncTests.UserDb), "select IsSend from EVisitNotes"));
            }
        }

        [Fact]
        public void AVisitTaskIsAnsweredWithANoteAndItsDataAndSent()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.StartVisit(phone, "Anadolu Market");
                Tile(phone, AppLocalization.LBL_DUTIES);
                SyncTests.Row(phone, "Check shelf display");

                // the data rows follow the answer: Reason after a negative one, Facings after a positive one
                phone.Do("pick", "{0 Done", "1");
                Assert.Contains("row 1: Reason", phone.Screen);
                phone.Do("pick", "{0 Done", "0");
                Assert.Contains("row 0: Facings", phone.Screen);
                Assert.DoesNotContain("row 1: Reason", phone.Screen);
                phone.Do("type", "entry", "12");
                phone.Do("type", "editor", "Shelf full");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
                Assert.Contains("Title: " + AppLocalization.LBL_AVAILABLETASKS, phone.Screen);
                phone.Run("back");
                EndVisitAndSend(phone);

                string db = Path.Combine(phone.Folder, SyncTests.UserDb);
                Assert.Equal(12.0, SyncTests.Scalar(db, "select NumericValue from EDutyAnswerData where DutyData = 1"));
                Assert.Equal(1L, SyncTests.Scalar(db, "select IsSend from EDutyAnswer where DutyAnswer = 1 and Note = 'Shelf full'"));
                string store = Path.Combine(server.Folder, "server.db3");
                Assert.Equal(1L, SyncTests.Scalar(store, "select count(*) from PushDutyAnswers where Json like '%\"DutyAnswer\":1,%' and Json like '%\"NumericValue\":12.0%'"));
                Assert.Equal(0L, SyncTests.Scalar(store, "select count(*) from DutyCurrAcc where Duty = 1 and CurrAcc = 101"));
            }
        }

        [Fact]
        public void AMenuTasksDateRowStartsTodayAndIsSavedSo()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.LBL_DUTIES);
                SyncTests.Row(phone, "Send weekly stock list");
                phone.Do("pick", "{0 Sent", "0");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");

                string db = Path.Combine(phone.Folder, SyncTests.UserDb);
                Assert.Equal(System.DateTime.Today.ToString("yyyy-MM-dd"), ((string)SyncTests.Scalar(db, "select DateValue from EDutyAnswerData where DutyData = 3")).Substring(0, 10));
            }
        }

        [Fact]
        public void AVisitSurveyShowsItsOptionsTakesAChoiceAndANumberAndIsSent()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.StartVisit(phone, "Anadolu Market");
                Tile(phone, AppLocalization.LBL_SURVEY);
                SyncTests.Row(phone, "Customer satisfaction");

                Assert.Contains("row 0: 1. Yes", phone.Screen);
                Assert.Contains("row 1: 2. No", phone.Screen);
                SyncTests.Row(phone, "2. No");
                SyncTests.Row(phone, "1. Yes");
                // one choice: Yes ticked, No cleared
                Assert.Matches(@"row 0: 1\. Yes\n\s*\d+\s+tap area: \[ic_check_box\.png\]", phone.Screen);
                Assert.Matches(@"row 1: 2\. No\n\s*\d+\s+tap area: \[ic_check_box_blank\.png\]", phone.Screen);
                phone.Do("tap", "[" + AppLocalization.BTN_NEXT.ToUpper());
                SyncTests.Row(phone, "1. Count");
                phone.Do("type", "entry", "3");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
                phone.Run("back");
                EndVisitAndSend(phone);

                string store = Path.Combine(server.Folder, "server.db3");
                Assert.Equal(1L, SyncTests.Scalar(store, "select IsSelected from EFieldSurveyAnswerTemp where CurrAcc = 101 and FieldSurveyItemValue = 1"));
                Assert.Equal(0L, SyncTests.Scalar(store, "select IsSelected from EFieldSurveyAnswerTemp where CurrAcc = 101 and FieldSurveyItemValue = 2"));
                Assert.Equal(3.0, SyncTests.Scalar(store, "select NumericValue from EFieldSurveyAnswerTemp where CurrAcc = 101 and FieldSurveyItemValue = 3 and IsSelected = 1"));
                Assert.Equal(0L, SyncTests.Scalar(store, "select count(*) from FieldSurveyCurrAcc where FieldSurvey = 1 and CurrAcc = 101"));
            }
        }

        [Fact]
        public void ADataFormRefusesAnEmptyRequiredFieldThenSendsTwoRecords()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.StartVisit(phone, "Anadolu Market");
                Tile(phone, "Competitor prices");
                Assert.Contains("list (0 rows)", phone.Screen);

                phone.Do("tap", "floating button [ic_action_add");
                phone.Run("type " + (phone.Find("label: PRICE") + 1) + " 12.5");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
                Assert.Contains(string.Format(AppLocalization.WARN_EMPTYRECORD, "Brand"), phone.Screen);
                phone.Run("answer 0");
                phone.Run("type " + (phone.Find("label: BRAND") + 1) + " Brand A");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
                phone.Do("tap", "floating button [ic_action_add");
                phone.Run("type " + (phone.Find("label: BRAND") + 1) + " Brand B");
                phone.Run("type " + (phone.Find("label: PRICE") + 1) + " 14");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
                Assert.Contains("row 0: Brand A | 12.5", phone.Screen);
                Assert.Contains("row 1: Brand B | 14", phone.Screen);
                phone.Run("back");
                EndVisitAndSend(phone);

                string store = Path.Combine(server.Folder, "server.db3");
                Assert.Equal(2L, SyncTests.Scalar(store, "select count(*) from EMDODataMaster where MDO = 1 and CurrAcc = 101 and IsSend = 1"));
                Assert.Equal(14.0, SyncTests.Scalar(store, "select Numeric1 from EMDOData where Text1 = 'Brand B'"));
                Assert.Equal(0L, SyncTests.Scalar(Path.Combine(phone.Folder, SyncTests.UserDb), "select count(*) from EMDODataMaster where IsSend = 0"));
            }
        }
    }
}
