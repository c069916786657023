using System.IO;
using System.Text.RegularExpressions;
using StbImageWriteSharp;
using teltaRia.Resx;
using Xunit;

namespace teltaRia.Tests
{
    // Customer notes, tasks, surveys, data forms: filled in a visit to Anadolu Market and sent to the back office.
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

        // A small PNG photo in the device's folder.
        internal static string Photo(Phone phone, string name)
        {
            string photo = Path.Combine(phone.Folder, name);
            using (FileStream file = File.Create(photo))
            {
                new ImageWriter().WritePng(new byte[64 * 48 * 3], 64, 48, ColorComponents.RedGreenBlue, file);
            }
            return photo;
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
        public void AVisitSurveyShowsItsOptionsTakesAChoiceAndANumberAndIsSentWithAMenuSurveysPhoto()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                // the main-menu survey: the answer that asks for a photo shows the camera button
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.LBL_SURVEY);
                SyncTests.Row(phone, "Field staff opinion");
                phone.Do("type", "entry", "Lactose-free milk");
                phone.Do("tap", "[" + AppLocalization.BTN_NEXT.ToUpper());
                SyncTests.Row(phone, "1. Dairy fridge");
                phone.Do("tap", "floating button [ic_action_camera");
                phone.Run("photo " + Photo(phone, "fridge.png"));
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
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
                Assert.Equal(1L, SyncTests.Scalar(store, "select count(*) from EFieldSurveyAnswerPhotosTemp where FieldSurvey = 2 and FieldSurveyItem = 4 and CurrAcc is null and length(Data) > 100"));
            }
        }

        [Fact]
        public void ADataFormRefusesAnEmptyRequiredFieldThenSendsTwoRecordsAndAMenuFormOfEveryKind()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                // the main-menu form: the back office's record shows its phone (and calls it) and its static note
                SyncTests.OpenMenu(phone);
                SyncTests.Row(phone, AppLocalization.LBL_DATAFORMS);
                SyncTests.Row(phone, "Field check");
                SyncTests.Row(phone, "Bottom shelf");
                Assert.Contains("label: Checked by the back office", phone.Screen);
                phone.Do("tap", "[" + AppLocalization.LBL_CALL + "]");
                Assert.Contains("opened: tel:02125550100", phone.Screen);
                phone.Run("back");
                // a new record: a lookup, a searched lookup, a switch, a signature, a scanned code, a link, two photos, a grid row's count
                phone.Do("tap", "floating button [ic_action_add");
                phone.Do("pick", "picker: -", "1");
                phone.Do("tap", "button []");
                phone.Do("type", "search", "GRE");
                phone.Do("done", "search");
                SyncTests.Row(phone, "Green");
                Assert.Contains("picker: Green", phone.Screen);
                phone.Do("toggle", "switch off");
                phone.Do("tap", "[SIGNED]");
                phone.Do("type", "signature pad", "10,10 20,30 40,20");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE + "]");
                phone.Run("tap " + (phone.Find("label: CODE") + 1));
                phone.Run("scan 8690001");
                phone.Do("tap", "[GÖSTER]");
                Assert.DoesNotContain("opened: http", phone.Screen);
                foreach (string source in new[] { AppLocalization.LBL_CAMERA, AppLocalization.LBL_GALLERY })
                {
                    phone.Do("tap", "floating button [ic_action_camera");
                    SyncTests.Answer(phone, source);
                    phone.Run("photo " + Photo(phone, source + ".png"));
                }
                phone.Run("tab 1");
                phone.Do("tap", "button []");
                phone.Do("tap", "[1]");
                phone.Do("tap", "[2]");
                phone.Do("tap", "[OK]");
                Assert.Contains("row 0: PRODUCT | Yoghurt 500 g | COUNT | entry \"\": 12", phone.Screen);
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");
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
                string master = (string)SyncTests.Scalar(store, "select OID from EMDODataMaster where MDO = 3 and CurrAcc is null and OID <> 'bo-check-1'");
                Assert.Equal(1L, SyncTests.Scalar(store, "select count(*) from EMDOData where Master = '" + master + "' and MDOLayoutTab = '40' and Lookup1 = 'S2' and Lookup2 = 'K2' and Bool1 = 1 and Text2 = '8690001'"));
                Assert.Equal(12.0, SyncTests.Scalar(store, "select Numeric1 from EMDOData where Master = '" + master + "' and KeyOID = 'P1'"));
                Assert.Equal(2L, SyncTests.Scalar(store, "select count(*) from EMDODataPhotos where Master = '" + master + "' and length(Data) > 100"));
                Assert.Equal(1L, SyncTests.Scalar(store, "select count(*) from EMDODataSigns where Master = '" + master + "' and SignControlID = '25' and DataBase64 <> ''"));
            }
        }
    }
}
