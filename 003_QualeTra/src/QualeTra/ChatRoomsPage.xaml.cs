/*
 * Shows the signed-in user's personal and group conversations from the shared Global instance,
 * lets the user filter them by name and opens a chat page for the one selected. The constructor
 * turns the login JSON into the global current account, and OnAppearing loads both conversation
 * lists when the global list is empty, tags each item with its kind, merges them and then fetches
 * avatars one after another. A search button swaps the title label for a search bar. Scrolling
 * down the list fades a floating button out, and scrolling up fades it back in.
 */
using Acr.UserDialogs;
using QualeTra.DataHolder;
using QualeTra.Helpers;
using QualeTra.Models;
using QualeTra.Views;
using teltaRia.Core.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QualeTra
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ChatRoomsPage : ContentPage
	{
		private bool SearchBarOpen = false;
		private int LastSeenCenterItemIndex;
		LatestFloatingBtnAnimation LatestFloatingBtnAnimation;
		public ChatRoomsPage(string lg)
		{
			InitializeComponent();
			var l = JsonConvert.DeserializeObject<LoginParams>(lg);
			Global.Instance.CurrentAccount.Branch = l.Branch;
			Global.Instance.CurrentAccount.Company = l.Company;
			Global.Instance.CurrentAccount.Oid = l.UserId;
			// The last word becomes the last name and all earlier words, joined by single spaces,
			// the first name: "A B C" gives LastName "C" and FirstName "A B". A one-word name sets
			// only LastName and leaves FirstName unchanged.
			var splitted = l.UserName.Split(' ');
			Global.Instance.CurrentAccount.LastName = splitted[splitted.Length - 1];
			for (int i = 0; i < splitted.Length - 1; i++)
			{
				Global.Instance.CurrentAccount.FirstName = (i == 0 ? "" : Global.Instance.CurrentAccount.FirstName + " ") + splitted[i];
			}
			// The returned task is not awaited, so the constructor does not wait for this call.
			ServiceHelper.Get<bool>(URLHelper.GetSendOnlineCheckURL(l.UserId.ToString()));
			ConversationCollection.BindingContext = Global.Instance;
		}
		protected override async void OnAppearing()
		{
			base.OnAppearing();
			// Loads only while the shared list is empty, so coming back from a chat page does not
			// refetch. A failed load leaves the list as it was, so the next appearance tries
			// again.
			if (Global.Instance.Conversations.Count == 0)
			{
				Device.BeginInvokeOnMainThread(() => {
					UserDialogs.Instance.ShowLoading("Yükleniyor", MaskType.Black);
				});
				try
				{
					var oid = Global.Instance.CurrentAccount.Oid.ToString();
					// Both requests start before either is awaited, so they run at the same time.
					var taskR1 = ServiceHelper.Get<ObservableCollection<Conversation>>(URLHelper.GetPersonalConversationsURL(oid));
					var GroupConversationsTask = ServiceHelper.Get<ObservableCollection<Conversation>>(URLHelper.GetGroupConversationURL(oid));
					var PersonalConv = await taskR1;
					var x = await GroupConversationsTask;
					ConfigureConversationType(PersonalConv, true);
					ConfigureConversationType(x, false);
					// Personal conversations come first, then group ones.
					var p = PersonalConv.Concat(x);
					Global.Instance.Conversations = new ObservableCollection<Conversation>(p);
				}
				catch (Exception)
				{
					UserDialogs.Instance.Alert(new AlertConfig()
					{
						Title = "Hata",
						Message = "Kişileri alırken bir hata meydana geldi, lütfen daha sonra tekrar deneyiniz.",
						OkText = "Tamam"
					});
				}
				// Not awaited, so the loading dialog closes before the avatars arrive. Each avatar
				// is set on its item as its own request completes.
				PlaceConversationAvatars(Global.Instance.Conversations);
				UserDialogs.Instance.HideLoading();
			}
			var acc = Global.Instance.CurrentAccount;
			// Sends the refreshed chat token once, then clears the flag so later appearances skip
			// the call.
			if (acc.ChatTokenRefreshed)
			{
				ServiceHelper.Get<bool>(URLHelper.UpdateFCMTokenURL(acc.Oid.ToString(), acc.ChatToken));
				acc.ChatTokenRefreshed = false;
			}
			// Clearing the selection lets the same conversation be tapped again. The null it
			// causes makes ListView_SelectionChanged return early.
			if (ConversationCollection.SelectedItem != null)
			{
				ConversationCollection.SelectedItem = null;
			}
		}
		private async void PlaceConversationAvatars(IList<Conversation> conversations)
		{
			if (conversations == null)
				return;
			foreach (var item in conversations)
			{
				// Each item has its own try, so one failed avatar does not stop the rest.
				try
				{
					if (item.PersonalConversation)
						item.Base64Avatar = await ServiceHelper.Get<string>(URLHelper.GetPersonalAvatarURL(item.Oid));
					else
						item.Base64Avatar = await ServiceHelper.Get<string>(URLHelper.GetGroupAvatarURL(item.Oid));
				}
				catch (Exception)
				{
				}
			}
		}
		private void ConfigureConversationType(IList<Conversation> Conversations, bool IsPersonalConversation)
		{
			foreach (var item in Conversations)
			{
				item.PersonalConversation = IsPersonalConversation;
			}
		}

		private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
		{
			await Navigation.PushAsync(new GroupInfoPage());
		}

		private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
		{
			// A null text restores the full list. An empty string matches every item through
			// Contains and fills a new collection with all of them.
			if (e.NewTextValue == null)
			{
				ConversationCollection.ItemsSource = Global.Instance.Conversations;
				return;
			}
			var source = Global.Instance.Conversations;
			var filteredData = new ObservableCollection<Conversation>();
			foreach (var item in source)
			{
				if (item.FullName.ToLowerInvariant().Contains(e.NewTextValue.ToLowerInvariant()))
				{
					filteredData.Add(item);
				}
			}
			ConversationCollection.ItemsSource = filteredData;
		}

		private async void Button_Pressed(object sender, EventArgs e)
		{
			if (!SearchBarOpen)
			{
				var t1 = ConversationsLabel.FadeTo(0, 250);
				SearchToggleButton.Source = ImageSource.FromFile("searchOff.png");
				await t1;
				ConversationsLabel.IsVisible = false;
				SearchBar.IsVisible = true;
				SearchBar.FadeTo(1, 250);
			}
			else
			{
				var t1 = SearchBar.FadeTo(0, 250);
				SearchToggleButton.Source = ImageSource.FromFile("search.png");
				await t1;
				SearchBar.IsVisible = false;
				ConversationsLabel.IsVisible = true;
				ConversationsLabel.FadeTo(1, 250);
				if (!String.IsNullOrWhiteSpace(SearchBar.Text))
				{
					// Clearing the text raises TextChanged, which puts every conversation back in
					// the list.
					SearchBar.Text = "";
				}
			}
			SearchBarOpen = !SearchBarOpen;
		}

		private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var lv = (CollectionView)sender;
			var convSelected = (Conversation)lv.SelectedItem;
			if (convSelected == null)
				return;
			Navigation.PushAsync(new ChatPage(convSelected));
		}

		private async void ListView_Scrolled_1(object sender, ItemsViewScrolledEventArgs e)
		{
			var animationName = "FlBtnFadeAnim";
			// A larger centre index means the user scrolled down, so the button fades out; a
			// smaller one fades it in; an equal index does nothing. For example, going from 3 to 5
			// hides the button, and 5 to 4 shows it again.
			if (LastSeenCenterItemIndex < e.CenterItemIndex)
			{
				if (LatestFloatingBtnAnimation != LatestFloatingBtnAnimation.FadeToZero && FloatingBtnAbsLayout.AnimationIsRunning(animationName))
				{
					FloatingBtnAbsLayout.AbortAnimation(animationName);
				}
				await FloatingBtnAbsLayout.FadeTo(0, 250);
				FloatingBtnAbsLayout.IsVisible = false;
				LatestFloatingBtnAnimation = LatestFloatingBtnAnimation.FadeToZero;
			}
			else if (LastSeenCenterItemIndex != e.CenterItemIndex)
			{
				if (LatestFloatingBtnAnimation != LatestFloatingBtnAnimation.FadeToOne && FloatingBtnAbsLayout.AnimationIsRunning(animationName))
				{
					FloatingBtnAbsLayout.AbortAnimation(animationName);
				}
				FloatingBtnAbsLayout.IsVisible = true;
				await FloatingBtnAbsLayout.FadeTo(1, 250);
				LatestFloatingBtnAnimation = LatestFloatingBtnAnimation.FadeToOne;
			}
			LastSeenCenterItemIndex = e.CenterItemIndex;
		}
	}
}
