using teltaRia.Resx;
using Xunit;

namespace teltaRia.Tests
{
    // The device's fingers on what the jobs need: the tabs of a tabbed page, the views inside list rows.
    public class DeviceTests
    {
        [Fact]
        public void ATabShowsItsViewsAndAButtonInsideARowIsTapped()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                SyncTests.StartVisit(phone, "Anadolu Market");
                SyncTests.Row(phone, AppLocalization.LBL_SALESORDER);
                string tabs = "Tabs: 0 " + AppLocalization.LBL_SLIPHEADER + " (shown) | 1 " + AppLocalization.LBL_SLIPITEMS + " | 2 ";
                Assert.True(phone.Screen.Contains(tabs), phone.Screen);

                phone.Run("tab 1");
                Assert.Contains("Title: " + AppLocalization.LBL_SLIPITEMS, phone.Screen);
                Assert.Contains("1 " + AppLocalization.LBL_SLIPITEMS + " (shown)", phone.Screen);
                // the first row's quantity button has a number of its own and opens the keypad
                phone.Do("tap", "button [0]");
                Assert.Contains("popup ppKeypad", phone.Screen);
            }
        }
    }
}
