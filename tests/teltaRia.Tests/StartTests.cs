using System.IO;
using teltaRia.Resx;
using Xunit;

namespace teltaRia.Tests
{
    // J1 log in, J2 log off: the program started as on the phone, against the back office.
    public class StartTests
    {
        [Fact]
        public void LogInCreatesTheUsersDatabaseAndOpensMyPage()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                phone.LogIn(server);

                Assert.Contains("Title: " + AppLocalization.CAP_MYPAGE, phone.Screen);
                Assert.True(File.Exists(Path.Combine(phone.Folder, "5f1d0c1e-7a3b-4c2d-9e8f-0a1b2c3d4e5f.db3")));
            }
        }
    }
}
