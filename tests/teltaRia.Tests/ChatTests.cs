using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace teltaRia.Tests
{
    // Chat: the calling app's 'chat' opens the conversations of the logged-in user; two users (demo, ayse) talk
    // through the back office, each on a phone of their own.
    public class ChatTests
    {
        // Log in on a new phone, close the "no data" warning and open the chat.
        static Phone OpenChat(BackOffice server, string user)
        {
            Phone phone = new Phone();
            phone.LogIn(server, user, user);
            phone.Run("answer 0");
            phone.Run("chat");
            return phone;
        }

        static string Store(BackOffice server, string sql)
        {
            return Convert.ToString(SyncTests.Scalar(Path.Combine(server.Folder, "server.db3"), sql));
        }

        [Fact]
        public void ListsTheOtherUsersAndTheGroups()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = OpenChat(server, "demo"))
            {
                Assert.Contains("| modal NavigationPage > ChatRoomsPage ==", phone.Screen);
                Assert.Matches(@"row 0: Ayşe Kaya\s+row 1: Satış Ekibi \| Yarın toplantı 09:00 \| \d\d:\d\d\s", phone.Screen);
            }
        }

        [Fact]
        public void TwoTextsAndAPhotoReachTheOtherUser()
        {
            using (BackOffice server = new BackOffice())
            {
                string photo = Path.Combine(server.Folder, "foto.png");
                File.WriteAllBytes(photo, new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });
                using (Phone phone = OpenChat(server, "demo"))
                {
                    SyncTests.Row(phone, "Ayşe Kaya");
                    foreach (string text in new[] { "Merhaba Ayşe", "Yarın görüşelim" })
                    {
                        phone.Do("tap", "editor \"Mesaj\"");
                        phone.Do("type", "editor \"Mesaj\"", text);
                        phone.Do("tap", "[send.png]");
                    }
                    phone.Do("tap", "[camera.png]");
                    phone.Run("photo " + photo);

                    Assert.Matches(@"row 0: Merhaba Ayşe \| \d\d:\d\d\s+row 1: Yarın görüşelim \| \d\d:\d\d\s+row 2: foto.png \|", phone.Screen);
                }
                using (Phone phone = OpenChat(server, "ayse"))
                {
                    Assert.Matches(@"row 0: Deniz Demir \| Fotoğraf \| \d\d:\d\d \| 3\s", phone.Screen);
                    SyncTests.Row(phone, "Deniz Demir");

                    Assert.Matches(@"row 0: Merhaba Ayşe \| \d\d:\d\d\s+row 1: Yarın görüşelim \| \d\d:\d\d\s+row 2: foto.png \|", phone.Screen);
                    Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(photo)), Store(server, "select FileData from SrvChatMessage where FileName = 'foto.png'"));
                    Assert.Equal("3", Store(server, "select count(*) from SrvChatRead where UserOId = '8c3b7e2a-1d4f-4a6b-9c8d-2e3f4a5b6c7d'"));
                }
            }
        }

        [Fact]
        public void TheBackKeyLeavesAChatWithoutItsMessagesInTheNext()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = OpenChat(server, "demo"))
            {
                SyncTests.Row(phone, "Satış Ekibi");
                phone.Run("back");
                SyncTests.Row(phone, "Ayşe Kaya");

                Assert.Contains("list (0 rows)", phone.Screen);
            }
        }

        [Fact]
        public void TheSenderSeesWhoReadTheGroupMessage()
        {
            using (BackOffice server = new BackOffice())
            {
                using (Phone phone = OpenChat(server, "ayse"))
                {
                    Assert.Contains("Satış Ekibi | Yarın toplantı 09:00 | ", phone.Screen);
                    SyncTests.Row(phone, "Satış Ekibi");
                }
                using (Phone phone = OpenChat(server, "demo"))
                {
                    SyncTests.Row(phone, "Satış Ekibi");
                    SyncTests.Row(phone, "Yarın toplantı 09:00");

                    Assert.Contains("Title: Mesaj Bilgileri", phone.Screen);
                    Assert.Matches(@"row 0: # Okuyanlar ✓\s+row 1: Ayşe Kaya \| \d\d\.\d\d\.\d{4} \d\d:\d\d\s+row 2: # Okumayanlar ✗", phone.Screen);
                }
            }
        }

        [Fact]
        public void CreatesAGroupWithAyseAndRemovesHer()
        {
            using (BackOffice server = new BackOffice())
            using (Phone phone = OpenChat(server, "demo"))
            {
                // the floating "new group" button below the list
                phone.Run("tap " + Regex.Matches(phone.Screen, @"^\s*(\d+) tap area: $", RegexOptions.Multiline).Last().Groups[1].Value);
                phone.Do("type", "\"Grup adı\"", "Depo Ekibi");
                phone.Do("type", "\"Grup Açıklaması\"", "Depo işleri");
                phone.Do("tap", "[Devam]");
                SyncTests.Row(phone, "Ayşe Kaya");
                phone.Do("tap", "[Grup aç]");
                SyncTests.Answer(phone, "Tamam");

                Assert.Contains("row 2: Depo Ekibi", phone.Screen);
                string members = "select group_concat(m.UserOId) from SrvChatGroupMember m join SrvChatGroup g on g.Id = m.GroupId where g.Name = 'Depo Ekibi' and g.Description = 'Depo işleri'";
                Assert.Equal("5f1d0c1e-7a3b-4c2d-9e8f-0a1b2c3d4e5f,8c3b7e2a-1d4f-4a6b-9c8d-2e3f4a5b6c7d", Store(server, members));

                SyncTests.Row(phone, "Depo Ekibi");
                phone.Do("tap", "tap area: image button [image] | Depo Ekibi");
                phone.Do("tap", "[add.png]");
                SyncTests.Row(phone, "Ayşe Kaya");
                phone.Do("tap", "[Güncelle]");

                Assert.Contains("Başarılı - Grup işlemleri başarıyla güncellendi", phone.Screen);
                Assert.Equal("5f1d0c1e-7a3b-4c2d-9e8f-0a1b2c3d4e5f", Store(server, members));
            }
        }
    }
}
