using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using QualeTra.Views;
using Xamarin.Forms;
using Xunit;

namespace teltaRia.Tests
{
    // The chat module's XAML as the app loads it: this project gives AdjustGroupMembersPage.xaml to the XAML generator
    // (stubs/XamlG) and embeds it, as the app project does; the generated InitializeComponent loads it through the loader.
    public class XamlTests
    {
        [Fact]
        public void AChatPageLoadsItsViewsBindingsResourcesTemplatesAndHandlers()
        {
            AdjustGroupMembersPage page = new AdjustGroupMembersPage();
            page.BindingContext = page;
            page.MemberConversations.Add(new MemberGroup("Üyeler") { new Member { FullName = "Ayşe Kaya", Base64Avatar = "QUJD", Visible = false } });

            ScrollView scroll = (ScrollView)page.Content;
            Assert.False(scroll.IsEnabled);
            Assert.Same(page.Fields[0], ((StackLayout)scroll.Content).Children[0]);
            ListView members = (ListView)page.Fields[1];
            Assert.Same(members, ((Frame)page.Fields[0]).Content);
            Assert.Equal(Color.FromHex("#EBEBEB"), ((Frame)page.Fields[0]).BackgroundColor);
            Assert.Same(page.Fields[2], ((StackLayout)members.Header).Children[0]);
            Assert.Same(page.MemberConversations, members.ItemsSource);

            StackLayout header = (StackLayout)((ViewCell)members.GetCell(0)).View;
            Assert.Equal("Üyeler", ((Label)header.Children[0]).Text);
            Assert.Equal(Color.FromHex("#EBEBEB"), header.BackgroundColor);
            ViewCell row = (ViewCell)members.GetCell(1);
            StackLayout line = (StackLayout)row.View;
            Assert.Equal(65, row.Height);
            Assert.False(row.IsEnabled);
            Assert.Equal("File: avatar-QUJD.png", ((Image)line.Children[0]).Source.ToString());
            Assert.Equal("Ayşe Kaya", ((Label)line.Children[1]).Text);
            Assert.Equal(0.3, line.Opacity);

            Button create = (Button)page.Fields[3];
            Assert.False(create.IsVisible);
            Assert.Equal(Color.WhiteSmoke, create.TextColor);
            page.NewGroup = true;
            Assert.True(create.IsVisible);
            Assert.False(((Button)page.Fields[4]).IsVisible);

            ((SearchBar)page.Fields[2]).Text = "ay";
            create.SendClicked();
            Assert.Equal(new[] { "SearchBar_TextChanged ay", "OpenGroup_Clicked" }, page.Handled);
        }
    }
}

namespace QualeTra.Views
{
    // Test stand-in for the chat module's code-behind of AdjustGroupMembersPage.xaml: the members its XAML binds and names.
    internal partial class AdjustGroupMembersPage : ContentPage
    {
        bool newGroup;

        public AdjustGroupMembersPage()
        {
            InitializeComponent();
        }

        public ObservableCollection<teltaRia.Tests.MemberGroup> MemberConversations { get; } = new ObservableCollection<teltaRia.Tests.MemberGroup>();
        public List<string> Handled { get; } = new List<string>();

        public bool NewGroup
        {
            get { return newGroup; }
            set
            {
                newGroup = value;
                OnPropertyChanged(nameof(NewGroup));
            }
        }

        // The generated x:Name fields.
        public object[] Fields
        {
            get { return new object[] { MainFrame, MemberList, SearchBar, CreateBtn, UpdateBtn }; }
        }

        void MemberList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            Handled.Add("MemberList_ItemSelected");
        }

        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            Handled.Add("SearchBar_TextChanged " + e.NewTextValue);
        }

        void OpenGroup_Clicked(object sender, EventArgs e)
        {
            Handled.Add("OpenGroup_Clicked");
        }

        void UpdateGroup_Clicked(object sender, EventArgs e)
        {
            Handled.Add("UpdateGroup_Clicked");
        }
    }
}

namespace QualeTra.Converters
{
    // Test stand-in for the chat module's converter that the XAML names.
    internal sealed class Base64ToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ImageSource.FromFile("avatar-" + value + ".png");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

namespace teltaRia.Tests
{
    public sealed class MemberGroup : List<Member>
    {
        public MemberGroup(string groupKey)
        {
            GroupKey = groupKey;
        }

        public string GroupKey { get; private set; }
    }

    public sealed class Member
    {
        public string FullName { get; set; }
        public string Base64Avatar { get; set; }
        public bool Visible { get; set; }
    }
}
