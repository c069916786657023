using System.IO;
using teltaRia.Resx;
using Xunit;

namespace teltaRia.Tests
{
    // Log in, log off, My page, update check, settings: the program started as on the phone, against the back office.
    public class StartTests
    {
        const string DemoDb = "5f1d0c1e-7a3b-4c2d-9e8f-0a1b2c3d4e5f.db3";

        [Fact]
        public void LogInCreatesTheUsersDatabaseAndOpensMyPage()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                phone.LogIn(server);

                Assert.Contains("Title: " + AppLocalization.CAP_MYPAGE, phone.Screen);
                Assert.True(File.Exists(Path.Combine(phone.Folder, DemoDb)));
            }
        }

        [Fact]
        public void AWrongPasswordOrNoUserNameStaysOnTheLoginPageWithTheAppsMessage()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                phone.LogIn(server, password: "wrong");
                Assert.Contains(AppLocalization.MSG_LOGINFAILED, phone.Screen);
                phone.Run("answer 0");

                phone.Do("type", "\"" + AppLocalization.LBL_USERNAME + "\"", "");
                phone.Do("tap", "[" + AppLocalization.BTN_LOGON + "]");

                Assert.Contains(AppLocalization.MSG_PLEASEENTERYOURLOGIN, phone.Screen);
                Assert.Contains("pgLogin ==", phone.Screen);
                Assert.False(File.Exists(Path.Combine(phone.Folder, DemoDb)));
            }
        }

        [Fact]
        public void ARememberedUserIsLoggedInAtTheNextStartUntilHeLogsOff()
        {
            string folder;
            using (BackOffice server = new BackOffice())
            {
                using (Phone phone = new Phone())
                {
                    folder = phone.Folder;
                    phone.LogIn(server, remember: true);
                }
                using (Phone phone = new Phone(folder))
                {
                    Assert.Contains("pgMine ==", phone.Screen);
                    phone.Run("answer 0");
                    phone.Run("menu");
                    phone.Do("row", "list", "4");
                    Assert.Contains("pgLogin ==", phone.Screen);
                }
                using (Phone phone = new Phone(folder))
                {
                    Assert.Contains("pgLogin ==", phone.Screen);
                }
            }
        }

        [Fact]
        public void WithTheServerDownTheSavedCredentialsLogInOffline()
        {
            string folder;
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                folder = phone.Folder;
                phone.LogIn(server);
            }
            using (Phone phone = new Phone(folder))
            {
                phone.Do("type", "\"" + AppLocalization.LBL_PASSWORD + "\"", "demo");
                phone.Do("tap", "[" + AppLocalization.BTN_LOGON + "]");

                Assert.Contains("pgMine ==", phone.Screen);
            }
        }

        [Fact]
        public void ANewerPackageOnTheServerOffersTheUpdate()
        {
            using (BackOffice server = new BackOffice("--version", "9.9.9"))
            using (Phone phone = new Phone())
            {
                phone.LogIn(server);

                Assert.Contains("toolbar [" + AppLocalization.BTN_DOWNLOADUPDATE, phone.Screen);
            }
        }

        [Fact]
        public void AfterTheFirstSyncMyPageShowsTheCompanyAndTheVisitDashboard()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);

                Assert.Contains("label: Demo Foods", phone.Screen);
                Assert.Contains("web: " + AppLocalization.LBL_VISIT.ToUpper(), phone.Screen);
            }
        }

        [Fact]
        public void SettingsSaveTheUsersEMailAtTheBackOffice()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                phone.Run("menu");
                SyncTests.Row(phone, AppLocalization.BTN_SETTINGS);
                phone.Do("type", "demo@example.com", "deniz@example.com");
                phone.Do("tap", "[" + AppLocalization.BTN_SAVE.ToUpper() + "]");

                Assert.Contains(AppLocalization.MSG_SAVINGCOMPLETE, phone.Screen);
                Assert.Equal("deniz@example.com", SyncTests.Scalar(Path.Combine(server.Folder, "server.db3"), "select EMail from SecurityUser"));
            }
        }
    }
}
