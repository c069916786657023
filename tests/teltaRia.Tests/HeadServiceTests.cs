using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;
using teltaRia.Resx;
using Xunit;

namespace teltaRia.Tests
{
    // The Android head's platform services as the jobs reach them: the profile picture (IImageResize) and a ToGo pin (IAvatarCreator).
    public class HeadServiceTests
    {
        [Fact]
        public void AGalleryPhotoBecomesTheUsersAvatarAtTheSizeAsked()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                // a 640x480 photo, red on the left, blue on the right
                string photo = Path.Combine(phone.Folder, "photo.jpg");
                byte[] rgb = new byte[640 * 480 * 3];
                for (int i = 0; i < 640 * 480; i++)
                {
                    bool left = i % 640 < 320;
                    rgb[i * 3] = (byte)(left ? 220 : 20);
                    rgb[i * 3 + 2] = (byte)(left ? 20 : 220);
                }
                using (FileStream file = File.Create(photo))
                {
                    new ImageWriter().WriteJpg(rgb, 640, 480, StbImageWriteSharp.ColorComponents.RedGreenBlue, file, 90);
                }

                SyncTests.LogInAndSync(phone, server);
                phone.Run("menu");
                SyncTests.Row(phone, AppLocalization.BTN_SETTINGS);
                phone.Do("tap", "[" + AppLocalization.BTN_UPDATEAVATAR + "]");
                SyncTests.Answer(phone, AppLocalization.LBL_GALLERY);
                phone.Run("photo " + photo);

                Assert.Contains(AppLocalization.MSG_SAVINGCOMPLETE, phone.Screen);
                string saved = File.ReadAllText(Path.Combine(phone.Folder, "Documents", "avatar.sfa")).Trim();
                ImageResult avatar = ImageResult.FromMemory(Convert.FromBase64String(saved), StbImageSharp.ColorComponents.RedGreenBlue);
                Assert.Equal(new[] { 64, 64 }, new[] { avatar.Width, avatar.Height });
                Assert.True(avatar.Data[0] > 150 && avatar.Data[2] < 100, "the left of the avatar is not the photo's red");
                Assert.True(avatar.Data[avatar.Data.Length - 3] < 100 && avatar.Data[avatar.Data.Length - 1] > 150, "the right of the avatar is not the photo's blue");
                Assert.Equal(saved, SyncTests.Scalar(Path.Combine(server.Folder, "server.db3"), "select Avatar from SrvUser"));
            }
        }

        [Fact]
        public void TappingAToGoPinShowsTheCustomerWithItsInitialsAvatar()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = new Phone())
            {
                SyncTests.LogInAndSync(phone, server);
                phone.Run("gps 40.9762 29.0655");
                phone.Run("menu");
                SyncTests.Row(phone, "ToGo");
                Assert.Contains("row 0: pin Anadolu Market", phone.Screen);

                phone.Run("row " + phone.Find("map at") + " 0");

                Assert.DoesNotContain("CRASH", phone.Screen);
                Assert.Contains("label: Anadolu Market", phone.Screen);
                Assert.Contains("[  " + AppLocalization.BTN_CARDINFO + "  ]", phone.Screen);
            }
        }
    }
}
