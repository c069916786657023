using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using QualeTra.DataHolder;
using QualeTra.Models;
using QualeTra.Views;
using Xamarin.Forms;
using Xunit;

namespace teltaRia.Tests
{
    // The chat module's XAML as the app loads it: the app gives AdjustGroupMembersPage.xaml to the XAML generator
    // (stubs/XamlG) and embeds it; the generated InitializeComponent loads it through the loader.
    public class XamlTests
    {
        [Fact]
        public void AChatPageLoadsItsViewsBindingsResourcesTemplatesAndHandlers()
        {
            Global.Instance.Conversations = new ObservableCollection<Conversation>
            {
                new Conversation { Oid = "a1", FullName = "Ayşe Kaya", Base64Avatar = "QUJD", PersonalConversation = true, Visible = false }
            };
            AdjustGroupMembersPage page = new AdjustGroupMembersPage(null, "Depo Ekibi", "");

            ScrollView scroll = (ScrollView)page.Content;
            Assert.False(scroll.IsEnabled);
            Frame frame = page.FindByName<Frame>("MainFrame");
            Assert.Same(frame, ((StackLayout)scroll.Content).Children[0]);
            ListView members = page.FindByName<ListView>("MemberList");
            Assert.Same(members, frame.Content);
            Assert.Equal(Color.FromHex("#EBEBEB"), frame.BackgroundColor);
            SearchBar search = page.FindByName<SearchBar>("SearchBar");
            Assert.Same(search, ((StackLayout)members.Header).Children[0]);
            Assert.Same(page.MemberConversations, members.ItemsSource);

            StackLayout header = (StackLayout)((ViewCell)members.GetCell(0)).View;
            Assert.Equal("Üyeler", ((Label)header.Children[0]).Text);
            Assert.Equal(Color.FromHex("#EBEBEB"), header.BackgroundColor);
            ViewCell row = (ViewCell)members.GetCell(2);
            StackLayout line = (StackLayout)row.View;
            Assert.Equal(65, row.Height);
            Assert.False(row.IsEnabled);
            Stream avatar = ((StreamImageSource)((Image)line.Children[0]).Source).Stream(CancellationToken.None).Result;
            Assert.Equal("ABC", new StreamReader(avatar).ReadToEnd());
            Assert.Equal("Ayşe Kaya", ((Label)line.Children[1]).Text);
            Assert.Equal(0.3, line.Opacity);

            Button create = page.FindByName<Button>("CreateBtn");
            Assert.True(create.IsVisible);
            Assert.Equal(Color.WhiteSmoke, create.TextColor);
            Assert.False(page.FindByName<Button>("UpdateBtn").IsVisible);

            // the handlers: the search shows the matching member, the create button wants a member, a tap makes one
            search.Text = "ay";
            Assert.Equal(1, line.Opacity);
            List<string> alerts = new List<string>();
            Func<DialogRequest, Task<int>> ask = DialogsHost.Ask;
            DialogsHost.Ask = request =>
            {
                alerts.Add(request.Title);
                return Task.FromResult(0);
            };
            try
            {
                create.SendClicked();
            }
            finally
            {
                DialogsHost.Ask = ask;
            }
            Assert.Equal(new[] { "Grubun üyesi yok" }, alerts);
            members.NotifyRowTapped(2);
            Assert.Equal("Ayşe Kaya", page.MemberConversations[0][0].FullName);
        }
    }
}
