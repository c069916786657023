/*
 * Shows one personal or group conversation as a chat screen: it loads message history from a web
 * service in pages and sends text, photo and file messages. The constructor binds the header
 * controls to the conversation, binds the page to the shared ChatPageViewModel instance and
 * subscribes to MessagingCenter and keyboard events. OnAppearing loads the first batch once. After
 * that, ChatList_ItemAppearing fetches older batches when the top item shows, putting them in
 * front of ChatMessages and advancing BatchNumber. A sent message is posted first; only after the
 * service returns its id is it appended locally, timestamped with the device clock and set as the
 * conversation's LastMessage.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using QualeTra.Models;
using QualeTra.Helpers;
using QualeTra.ViewModels;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Acr.UserDialogs;
using QualeTra.Interfaces;



namespace QualeTra.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ChatPage : ContentPage
	{
		public ChatPage(Conversation _tappedConversation)
		{
			InitializeComponent();
			// firstAppearing stays true until the first batch has finished loading, and
			// ChatList_ItemAppearing ignores scroll events while it is true, so the first load and
			// a paging load cannot overlap.
			this.firstAppearing = true;
		
			
			this.TappedConversation = _tappedConversation;
			// Opening the page zeroes the unread counter on the shared Conversation object itself,
			// so any other view bound to that object sees the change.
			TappedConversation.UnreadMessageQuantity = 0;
			this.profileNameLabel.BindingContext = this.TappedConversation;
			this.profilePhotoImage.BindingContext = this.TappedConversation;
			this.OnlineLabel.BindingContext = this.TappedConversation;
			this.PPPreview.BindingContext = this.TappedConversation;

			BindingContext = ChatViewModelInstance;
			// ReadMessages later reads the conversation from CurrConversation, not from
			// TappedConversation, so this assignment must happen before any batch loads.
			this.ChatViewModelInstance.CurrConversation = _tappedConversation;
			SubscribeToEvents();
			// OnAppearing removes and re-adds this same handler, so the subscription made here
			// does not end up doubled.
			this.KeyboardEvents.OnKeyboardAppeared += KeyboardEvents_OnKeyboardAppeared;
		}

		private void KeyboardEvents_OnKeyboardAppeared(object sender, EventArgs e)
		{
			// The Count check guards the Count - 1 index, which would throw on an empty list;
			// scrolling to the newest message keeps it above the keyboard.
			if(ChatViewModelInstance.ChatMessages.Count > 0)
			{
				ChatList.ScrollTo(ChatViewModelInstance.ChatMessages[ChatViewModelInstance.ChatMessages.Count -1], position: ScrollToPosition.End, animated: false);
			}
		}

		private Conversation TappedConversation { get; set; }
		/// <summary>
		/// This is the shared view model instance taken when the page is built; both ways out of
		/// the page call DestroyInstance on it.
		/// </summary>
		private ChatPageViewModel ChatViewModelInstance = ChatPageViewModel.Instance;
		private bool firstAppearing;
		/// <summary>
		/// While true, ChatList_ItemAppearing will not start a paging load, because item events can
		/// still fire as the page leaves the screen.
		/// </summary>
		private bool NowDisappearing;
		private IKeyboardEvents KeyboardEvents = DependencyService.Get<IKeyboardEvents>();
		/// <summary>
		/// Set after the first scroll caused by typing and never reset in this class, so
		/// messageEditor_TextChanged does that scroll at most once for each page instance.
		/// </summary>
		private bool ScrolledAfterKeyInput = false;


		/**
		 *  REGION : LIFECYCLE
		 *  LOAD BATCH FOR THE FIRST TIME WHEN CONTENT PAGE APPEAR.
		 **/
		#region LIFECYCLE
		protected async override void OnAppearing()
		{
			base.OnAppearing();
			NowDisappearing = false;
			// The handler is removed before it is added, so at most one subscription exists, even
			// on the first appearance after the constructor's subscription.
			this.KeyboardEvents.OnKeyboardAppeared -= KeyboardEvents_OnKeyboardAppeared;
			this.KeyboardEvents.OnKeyboardAppeared += KeyboardEvents_OnKeyboardAppeared;
			if (this.firstAppearing)
			{
				// firstAppearing is cleared only after the await, so items that appear while the
				// first batch fills the list do not start a second load.
				await this.LoadMessageBatch();
				this.firstAppearing = false;
			}
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			NowDisappearing = true;
			// Unsubscribing here stops keyboard events from scrolling this list while another page
			// is on top.
			this.KeyboardEvents.OnKeyboardAppeared -= KeyboardEvents_OnKeyboardAppeared;
		}

		protected override bool OnBackButtonPressed()
		{
			// The hardware back button takes the same cleanup path as BackButton_Clicked before
			// navigation goes back.
			ChatViewModelInstance.DestroyInstance();
			return base.OnBackButtonPressed();
		}
		#endregion

		/** 
		 *  EVENT LISTENERS
		 *  HANDLE UI LEVEL EVENTS WITH THESE METHODS.
		 **/
		#region EVENTS
		private void SendButton_Clicked(object sender, EventArgs e)
		{
			// Text that is only whitespace is ignored. The text is trimmed, and the editor is
			// cleared at once without waiting for the send, because HandleTextMessage is async
			// void.
			if (!String.IsNullOrWhiteSpace(messageEditor.Text))
			{
				var textToSend = messageEditor.Text.Trim();
				this.HandleTextMessage(textToSend, TappedConversation.PersonalConversation);
				messageEditor.Text = "";
			}
		}

		private void BackButton_Clicked(object sender, EventArgs e)
		{
			ChatViewModelInstance.DestroyInstance();
			this.Navigation.PopAsync();
		}

		private void CameraButton_Clicked(object sender, EventArgs e)
		{
			this.CaptureAndSendPhoto();
		}

		private async void AttachmentButton_Clicked(object sender, EventArgs e)
		{
			FileResult selectedFile = await FilePicker.PickAsync();
			if (selectedFile == null)
				return;

			// A name ending in jpg, png or jpeg, in any letter case, is sent as an image message;
			// every other picked file goes as a file message.
			if (selectedFile.FileName.EndsWith("jpg", StringComparison.OrdinalIgnoreCase) ||
					selectedFile.FileName.EndsWith("png", StringComparison.OrdinalIgnoreCase) ||
					selectedFile.FileName.EndsWith("jpeg", StringComparison.OrdinalIgnoreCase))
			{
				this.HandlePhotoMessage(selectedFile, TappedConversation.PersonalConversation);
			}
			else
			{
				this.HandleFileMessage(selectedFile, TappedConversation.PersonalConversation);
			}
		}
		#endregion

		/**
		 *  MESSAGE HANDLING
		 *  CHANGE WORKER METHODS TO CHANGE INSIDE APPEAR, SENDING MESSAGES AND PAGINATION METHODS.
		 **/
		#region MESSAGE HANDLING
		private async Task LoadMessageBatch()
		{
			// The overlay is shown through the main thread because paging can start from a list
			// event; the finally block always hides it.
			Device.BeginInvokeOnMainThread(() =>
			{
				UserDialogs.Instance.ShowLoading("Yükleniyor", MaskType.Black);
			});
				
			// While this flag is true, ChatList_ItemAppearing returns early, so a second batch
			// request cannot start during this one.
			ChatViewModelInstance.MessageBatchLoading = true;
			try
			{
			ObservableCollection<Message> Messages = await this.GetMessages();
			// Reverse is lazy and enumerates again for each use below. Each use sees the same
			// Message objects, so the Base64Image values filled in by GetAdditionalMessageInfo
			// remain on the merged items.
			IEnumerable<Message> NewMessageBatch = Messages.Reverse();

			List<string> UnreadMessageIDs = new List<string>();
			await GetAdditionalMessageInfo(NewMessageBatch, UnreadMessageIDs);

		
			// The older batch is placed before the messages already shown. For example, with 20
			// shown and 20 fetched, the result holds 40 items, and the fetched ones take indexes 0
			// to 19.
			IEnumerable<Message> mergedCollection = NewMessageBatch.Concat(ChatViewModelInstance.ChatMessages);
			ChatViewModelInstance.ChatMessages = new ObservableCollection<Message>(mergedCollection);
			var messageCount = ChatViewModelInstance.ChatMessages.Count;
			if(messageCount > 0 && ChatViewModelInstance.BatchNumber > 0)
			{
				// On later batches the list scrolls to index BATCH_SIZE - 1, the last item of a
				// full batch just prepended, so the reader stays where they were; on the first
				// batch it jumps to the newest message.
				ChatList.ScrollTo(ChatViewModelInstance.ChatMessages[ChatViewModelInstance.BATCH_SIZE - 1], position: ScrollToPosition.Start, animated: false);
			}
			else if (ChatViewModelInstance.BatchNumber == 0 && messageCount > 0)
			{
				ChatList.ScrollTo(ChatViewModelInstance.ChatMessages[messageCount - 1],  position: ScrollToPosition.Start, animated: false);
			}
			// A batch shorter than BATCH_SIZE means no older messages remain. For example, with
			// BATCH_SIZE 20 and 7 returned, paging stops for good.
			ChatViewModelInstance.MessageBatchFinished = NewMessageBatch.Count() < ChatViewModelInstance.BATCH_SIZE;

			this.ReadMessages(UnreadMessageIDs);
			// BatchNumber advances only after a batch succeeds; on any exception, no messages are
			// added and the same batch number is requested next time.
			ChatViewModelInstance.BatchNumber++;
			}
			catch (Exception) { }
			finally
			{
				UserDialogs.Instance.HideLoading();
				ChatViewModelInstance.MessageBatchLoading = false;
			}
		}

		private async Task<ObservableCollection<Message>> GetMessages()
		{
			if (TappedConversation.PersonalConversation)
			{
				// Personal history is addressed by the current account and the conversation, group
				// history by the group alone; both take the batch number as the page index.
				return await ServiceHelper.Get<ObservableCollection<Message>>(URLHelper.GetPersonalMessagesURL(DataHolder.Global.Instance.CurrentAccount.Oid.ToString(), TappedConversation.Oid, ChatViewModelInstance.BatchNumber));
			
			}
			return await ServiceHelper.Get<ObservableCollection<Message>>(URLHelper.GetGroupMessagesURL(TappedConversation.Oid.ToString(), ChatViewModelInstance.BatchNumber));
		}

		private async void HandleTextMessage(string Text, Boolean PersonalMessage)
		{
			var MyOid = DataHolder.Global.Instance.CurrentAccount.Oid.ToString();
			// The service returns the new message's id. The text goes inside the request URL built
			// by URLHelper rather than in a body.
			string MessageOid = await ServiceHelper.Get<string>(PersonalMessage ? URLHelper.SendPersonalMessageURL(MyOid, TappedConversation.Oid, Text) : URLHelper.SendGroupMessageURL(MyOid, TappedConversation.Oid, Text));
			Models.Message newMessage = new Models.Message
			{
				MessageID = MessageOid,
				SenderID = MyOid,
				MessageType = PersonalMessage ? "PersonalTextMessage" : "GroupTextMessage",
				TextMessage = Text,
				Time = DateTime.Now.ToString("HH:mm")
			};
			ChatViewModelInstance.ChatMessages.Add(newMessage);
			ChatList.ScrollTo(newMessage, position: ScrollToPosition.End, animated: false);
			// Setting LastMessage on the shared Conversation lets any view bound to it show the
			// latest message without reloading.
			TappedConversation.LastMessage = newMessage;
		}

		private async void HandlePhotoMessage(FileResult PhotoFile, Boolean PersonalMessage)
		{
			Task<string> task = null;

			// Reading the file as base64 starts before the upload and is awaited after it, so both
			// run at the same time.
			var ReadFileTask = FileResultToBase64Converter.Convert(PhotoFile);
			var MyOid = DataHolder.Global.Instance.CurrentAccount.Oid.ToString();
			if (PersonalMessage)
			{
				task = ServiceHelper.Post<string>(URLHelper.SendPersonalFileURL(MyOid, TappedConversation.Oid, "image"), PhotoFile);
			}
			else
			{
				task = ServiceHelper.Post<string>(URLHelper.SendGroupFileURL(MyOid, TappedConversation.Oid, "image"), PhotoFile);
			}
			String MessageOid = await task;
			String Base64ImageString = await ReadFileTask;

			// The image is kept locally as base64, so the sent photo shows without the per-message
			// fetch that loaded image messages go through in GetAdditionalMessageInfo.
			Models.Message newMessage = new Models.Message
			{
				MessageID = MessageOid,
				SenderID = MyOid,
				MessageType = PersonalMessage ? "PersonalImageMessage" : "GroupImageMessage",
				FileName = PhotoFile.FileName,
				Base64Image = Base64ImageString,
				Time = DateTime.Now.ToString("HH:mm")
			};
			ChatViewModelInstance.ChatMessages.Add(newMessage);
			ChatList.ScrollTo(newMessage, position: ScrollToPosition.End, animated: false);
			this.TappedConversation.LastMessage = newMessage;
			// Unfocus dismisses the keyboard once the sent photo is on screen.
			this.messageEditor.Unfocus();
		}
	
		private async void HandleFileMessage(FileResult File, Boolean PersonalMessage)
		{
			Task<string> task = null;

			var MyOid = DataHolder.Global.Instance.CurrentAccount.Oid.ToString();
			if (PersonalMessage)
			{
				task = ServiceHelper.Post<string>(URLHelper.SendPersonalFileURL(MyOid, TappedConversation.Oid.ToString(), "file"), File);
			}
			else
			{
				task = ServiceHelper.Post<string>(URLHelper.SendGroupFileURL(MyOid,TappedConversation.Oid, "file"), File);
			}
			string messageOid = await task;

			// A file message stores only its name; no file content is kept locally.
			QualeTra.Models.Message newMessage = new QualeTra.Models.Message
			{
				MessageID = messageOid,
				SenderID = MyOid,
				MessageType = PersonalMessage ? "PersonalFileMessage" : "GroupFileMessage",
				FileName = File.FileName,
				Time = DateTime.Now.ToString("HH:mm")
			};
			ChatViewModelInstance.ChatMessages.Add(newMessage);
			ChatList.ScrollTo(newMessage, position: ScrollToPosition.End, animated: false);
			this.TappedConversation.LastMessage = newMessage;
			this.messageEditor.Unfocus();
		}

		private void ReadMessages(IList<string> UnreadMessageIDs)
		{
			// Nothing is posted when the batch held no unread messages. The post is not awaited,
			// so its bool result is not looked at here.
			if (UnreadMessageIDs.Count > 0)
			{
				Conversation CurrentConversation = ChatViewModelInstance.CurrConversation;
				string MyOid = DataHolder.Global.Instance.CurrentAccount.Oid.ToString();
				if (CurrentConversation.PersonalConversation)
				{
					ServiceHelper.Post<bool>(URLHelper.SendPersonalMessageReadNotificationURL(MyOid, CurrentConversation.Oid), UnreadMessageIDs.ToArray());
				}
				else
				{
					ServiceHelper.Post<bool>(URLHelper.SendGroupMessageReadNotificationURL(MyOid, CurrentConversation.Oid), UnreadMessageIDs.ToArray());
				}
			}
		}
		#endregion
	
		/**
         *   CAMERA AND GALLERY
		 **/
		#region CAMERA_AND_GALLERY
		private async void PickAndSendPhoto()
		{
			PermissionManager pManager = new PermissionManager();
			if (await pManager.CheckCameraPermission())
			{
				FileResult photo = await MediaPicker.PickPhotoAsync();
				if (photo == null)
					return;

				HandlePhotoMessage(photo, TappedConversation.PersonalConversation);
			}
			else
			{
				await DisplayAlert("HATA", "Kameraya ulaşmak için izninize ihtiyacımız var", "Tamam");
			}
		}
	
		private async void CaptureAndSendPhoto()
		{
			PermissionManager pManager = new PermissionManager();
			if (await pManager.CheckCameraPermission())
			{
				// The result is null when the user cancels the camera, and then nothing is sent.
				FileResult photo = await MediaPicker.CapturePhotoAsync();
				if (photo == null)
					return;

				HandlePhotoMessage(photo, TappedConversation.PersonalConversation);
			}
			else
			{
				await DisplayAlert("HATA", "Kameraya ulaşmak için izninize ihtiyacımız var", "Tamam");
			}
		}
		#endregion
	
		/**
         *   WORKERS
		 **/
		#region WORKERS
		private async Task GetAdditionalMessageInfo(IEnumerable<Models.Message> Messages, IList<string> UnreadMessageIDs)
		{
			// Image payloads are fetched one at a time in list order and stored on each message in
			// place. Each message with isRead false has its id collected for the read receipts
			// posted by ReadMessages.
			foreach (var Message in Messages)
			{
				if (Message.MessageType == "PersonalImageMessage" || Message.MessageType == "GroupImageMessage")
				{
					Message.Base64Image = await ServiceHelper.Get<string>(URLHelper.GetBase64ImageURL(Message.MessageID));
				}
				if (!Message.isRead)
				{
					UnreadMessageIDs.Add(Message.MessageID);
				}
			}
		}

		private void SubscribeToEvents()
		{
			MessagingCenter.Subscribe<FCMMessageHandler, string>(this, "ConversationRemoved", (sender, args) =>
			{
				// The removal notice carries a conversation id; notices for other conversations
				// are ignored.
				if (this.TappedConversation.Oid != args)
					return;
				this.LockInputs();
			});
			MessagingCenter.Subscribe<FCMMessageHandler>(this, "MessageListScrollRequest", (sender) =>
			{
				try
				{
					// The list scrolls only when the editor has focus, and it does so on the main
					// thread because the notice may arrive from another thread.
					if (this.messageEditor.IsFocused)
						Device.BeginInvokeOnMainThread(() => {
							if (this.ChatViewModelInstance.ChatMessages.Count == 0)
								return;
							Message lastMessage = this.ChatViewModelInstance.ChatMessages[this.ChatViewModelInstance.ChatMessages.Count - 1];
							if (lastMessage != null)
								this.ChatList.ScrollTo(lastMessage, position: ScrollToPosition.End, animated: false);
						});
				}
				catch(Exception) { }
			});
		}

		private void LockInputs()
		{
			// Disabling the input area and the conversation header stops further sends and stops
			// the group-info tap after the user is removed.
			this.Inputs.IsEnabled = false;
			this.ConversationInfo.IsEnabled = false;
			this.messageEditor.Placeholder = "Bu konuşmadan çıkarıldınız";
			UserDialogs.Instance.Alert(new AlertConfig
			{
				Title = "Konuşmadan çıkarıldınız",
				Message = "Bu konuşmadan birisi sizi çıkardı.",
				OkText = "Tamam",
			});
		}
		#endregion
		#region CHATLIST
		private async void ChatList_ItemAppearing(object sender, ItemVisibilityEventArgs e)
		{
			if (ChatViewModelInstance.MessageBatchFinished || ChatViewModelInstance.MessageBatchLoading || firstAppearing || NowDisappearing)
				return;
			
			// Index 0 is the oldest loaded message, so reaching the top of the list fetches the
			// next older batch.
			if (e.ItemIndex == 0)
			{
				await this.LoadMessageBatch();
			}
		}

		private async void ChatList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			// Read details exist only for group chats; the null check skips the event raised when
			// the selection is cleared below.
			if (TappedConversation.PersonalConversation || e.SelectedItem == null)
				return;

			Message Message = e.SelectedItem as Message;
			var MessageReadInfoTask = ServiceHelper.Get<List<MessageReadInfo>>(URLHelper.GetMessageReadBysURL(DataHolder.Global.Instance.CurrentAccount.Oid.ToString(), Message.MessageID));
			List<MessageReadInfo> infoList = await MessageReadInfoTask;

			ObservableCollection<MessageReadInfo> MessageReadInfo = new ObservableCollection<MessageReadInfo>(infoList);
			Task<string>[] GetAvatarTasks = new Task<string>[MessageReadInfo.Count];
			int i = 0;
			foreach (MessageReadInfo info in MessageReadInfo)
			{
				string avatarUrl = URLHelper.GetPersonalAvatarURL(info.ReaderUserOid);
				GetAvatarTasks[i++] = ServiceHelper.Get<string>(avatarUrl);
			}

			// All avatar requests run at the same time. Results are matched by position: with 3
			// readers, task j fills MessageReadInfo[j] for j from 0 to 2.
			await Task.WhenAll(GetAvatarTasks);
			for (int j = 0; j < GetAvatarTasks.Length; j++)
			{
				MessageReadInfo[j].Base64Avatar = GetAvatarTasks[j].Result;
			}

			await this.Navigation.PushAsync(new MessageReadByPage(Message, MessageReadInfo));
			((ListView)sender).SelectedItem = null;
		}
        #endregion

		#region TAP
		private void PPPreviewClicked(object sender, EventArgs e)
		{
			// The overlay is made visible before fading in, and TapGestureRecognizer_Tapped_1
			// fades it out before hiding it, so the animation is seen both ways.
			AbsolutePicturePreview.IsVisible = true;
			AbsolutePicturePreview.FadeTo(1, 250);
		}

		private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
		{
			if (!TappedConversation.PersonalConversation)
			{
				// Group info is requested with the conversation id converted to an integer;
				// personal conversations do nothing on this tap.
				GroupInfo info = await ServiceHelper.Get<GroupInfo>(URLHelper.GetGroupInfoURL(Convert.ToInt32(TappedConversation.Oid)));
				var members = this.PrepareGroupMembers(info.GroupUserInfos);
				await this.Navigation.PushAsync(new GroupInfoPage(TappedConversation, info.Description, members));
			}
		}

		private async void TapGestureRecognizer_Tapped_1(object sender, EventArgs e)
		{
			await this.AbsolutePicturePreview.FadeTo(0, 250);
			this.AbsolutePicturePreview.IsVisible = false;
		}
		#endregion
		private async void messageEditor_TextChanged(object sender, TextChangedEventArgs e)
		{
			// The Scale checks keep the animation from replaying on every keystroke: the button
			// grows to 1 when text appears and shrinks to 0 when the editor empties.
			if(this.SendButton.Scale != 1 && e.NewTextValue != "")
			{
				await this.SendButton.ScaleTo(1, 250);
				if (!this.ScrolledAfterKeyInput && this.ChatViewModelInstance.ChatMessages.Count > 0)
				{
					this.ChatList.ScrollTo(this.ChatViewModelInstance.ChatMessages[this.ChatViewModelInstance.ChatMessages.Count - 1], position: ScrollToPosition.End, animated: false);
					this.ScrolledAfterKeyInput = true;
				}

			}
			else if(this.SendButton.Scale != 0 && e.NewTextValue == "")
			{
				await this.SendButton.ScaleTo(0, 250);

			}
				
		}
		private ObservableCollection<Conversation> PrepareGroupMembers(IList<GroupUserInfo> userInfos)
		{
			ObservableCollection<Conversation> Members = new ObservableCollection<Conversation>();
			ObservableCollection<Conversation> Conversations = DataHolder.Global.Instance.Conversations;
			foreach (GroupUserInfo userInfo in userInfos)
			{
				// Group members are matched to the user's existing conversations by DataID, and
				// members with no matching conversation are left out; for example, 5 members with
				// 3 matches give 3 entries.
				var MemberConversation = Conversations.FirstOrDefault(x => x.Oid == userInfo.DataID);
				if (MemberConversation != null)
					Members.Add(MemberConversation);
			}
			return Members;
		}
	}
}
