/*
 * Edits an existing group or starts a new one, depending on which constructor builds the page. The
 * group constructor fills in the name, description and member list, and listens for member lists
 * sent back from AdjustGroupMembersPage. The parameterless constructor hides the member list; its
 * continue button checks the name and passes the name, description and picked photo on to
 * AdjustGroupMembersPage. A picked photo is kept in GroupPhoto and used both by the update request
 * and by that hand-off. Updating and leaving call the service, then change the matching entry in
 * Global.Instance.Conversations.
 */
using Acr.UserDialogs;
using QualeTra.DataHolder;
using QualeTra.Helpers;
using QualeTra.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QualeTra.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GroupInfoPage : ContentPage
    {
        /// <summary>
        /// Set only by the group constructor and null in new-group mode; the update, leave and
        /// add-members handlers read its Oid.
        /// </summary>
        private Conversation EditedConversation;

        bool _newGroup;
        /// <summary>
        /// Raises change notification because the page is its own BindingContext, so bindings on
        /// the page see the mode.
        /// </summary>
        public bool NewGroup 
        {
            set 
            {
                _newGroup = value;
                OnPropertyChanged("NewGroup");
            }
            get 
            {
                return _newGroup;
            }
        }

        /// <summary>
        /// GroupPhoto stays null until a photo is picked, and is then sent as-is; IsPhotoChanged
        /// decides whether the update re-encodes the cached avatar.
        /// </summary>
        bool IsPhotoChanged = false;
        FileResult GroupPhoto = null;

        ObservableCollection<Conversation> _groupMembers;
        /// <summary>
        /// Replaced as a whole, not merged, when a new list arrives, and the setter notifies
        /// bindings of the new reference.
        /// </summary>
        public ObservableCollection<Conversation> GroupMembers 
        {
            set 
            {
                _groupMembers = value;
                OnPropertyChanged("GroupMembers");
            }
            get 
            {
                return _groupMembers;
            }
        }

        public GroupInfoPage(Conversation Group,string GroupDescription,ObservableCollection<Conversation> GroupMembers)
        {
            InitializeComponent();
            BindingContext = this;
            EditedConversation = Group;

            ContinueNewGroupBtn.IsVisible = false;
            NewGroup = false;

            txtGroupName.Text = Group.FullName;
            txtGroupDescription.Text = GroupDescription;
            UpdateStack.IsVisible = true;

            this.GroupMembers = GroupMembers;

            Title = $"{Group.FullName} grup bilgileri";

            // The message payload becomes the page's member collection, so edits made on
            // AdjustGroupMembersPage show here when the user returns.
            MessagingCenter.Subscribe<AdjustGroupMembersPage,ObservableCollection<Conversation>>(this, "GroupMembersUpdated", (sender, args) => 
            {
                this.GroupMembers = args;
            });

            // A null or whitespace avatar keeps the default image; otherwise the Base64 text is
            // decoded each time the image source asks for a stream.
            if (!String.IsNullOrWhiteSpace(Group.Base64Avatar)) 
            {
                GroupImage.Source = ImageSource.FromStream(() => 
                {
                    return new MemoryStream(System.Convert.FromBase64String(Group.Base64Avatar));
                });
            }
        }
        /// <summary>
        /// New-group mode, with no edited conversation and the member list hidden.
        /// </summary>
        public GroupInfoPage()
        {
            InitializeComponent();
            BindingContext = this;
            GroupMemberList.IsVisible = false;
            NewGroup = true;

            Title = "Yeni grup";
        }

        private void ImageButton_Clicked(object sender, EventArgs e)
        {
            PickGroupPhoto();
        }

        private async void PickGroupPhoto()
        {
            PermissionManager PM = new PermissionManager();

            // The camera permission check must pass before the picker opens; a refusal shows an
            // alert and leaves the current photo.
            if (!await PM.CheckCameraPermission()) 
            {
                await DisplayAlert("HATA", "Kameraya ulaşmak için izninize ihtiyacımız var", "Tamam");
                return;
            }

            var Photo = await MediaPicker.PickPhotoAsync();

            // If the user cancels the picker, the previous photo and the IsPhotoChanged flag stay
            // as they were.
            if (Photo == null) return;

            IsPhotoChanged = true;

            // The stream is opened once, and the image source lambda returns that same stream.
            var FileStream = await Photo.OpenReadAsync();

            GroupImage.Source = ImageSource.FromStream(() => FileStream);

            GroupPhoto = Photo;
        }

        private void AddMembersBtn_Clicked(object sender, EventArgs e)
        {
            // Hands over the group and its current member collection; changes come back through
            // the GroupMembersUpdated message.
            Navigation.PushAsync(new AdjustGroupMembersPage(EditedConversation,GroupMembers));
        }

        private void Button_Clicked(object sender, EventArgs e)
        {
            if (GroupNameIsValid())
            {
                string GroupName = txtGroupName.Text;
                string GroupDescription = txtGroupDescription.Text;

                // The photo may be null here if none was picked.
                Navigation.PushAsync(new AdjustGroupMembersPage(GroupPhoto,GroupName, GroupDescription));
            }
            else 
            {
                UserDialogs.Instance.AlertAsync(new AlertConfig 
                {
                    Title ="Geçersiz grup ismi",
                    Message = "Geçerli bir grup ismi girin",
                    OkText = "Tamam"
                });
            }
        }

        bool GroupNameIsValid() 
        {
            // Empty, null or whitespace-only names such as "  " are rejected; the description is
            // not checked.
            return !String.IsNullOrWhiteSpace(txtGroupName.Text);
        }

        private async void UpdateGroupBtn_Clicked(object sender, EventArgs e)
        {
            string GroupName = "", GroupDescription = "";

            if (GroupNameIsValid())
            {
                GroupName = txtGroupName.Text;
                GroupDescription = txtGroupDescription.Text;
            }
            else
            {
                await UserDialogs.Instance.AlertAsync(new AlertConfig
                {
                    Title = "Geçersiz grup ismi",
                    Message = "Geçerli bir grup ismi girin",
                    OkText = "Tamam"
                });
                return;
            }

            // The account Oid, group Oid, name and description go into the URL, and the photo
            // (possibly null) is sent as the body.
            bool GroupUpdated =  await ServiceHelper.Post<bool>(URLHelper.UpdateGroupURL(Global.Instance.CurrentAccount.Oid.ToString(), EditedConversation.Oid,GroupName,GroupDescription),GroupPhoto);
            
            if (GroupUpdated) 
            {
                // Only the first conversation with the same Oid is changed; the description is not
                // kept locally.
                foreach (Conversation conversation in Global.Instance.Conversations)
                {
                    if (conversation.Oid == EditedConversation.Oid)
                    {
                        conversation.FullName = GroupName;

                        if (IsPhotoChanged) 
                        {
                            conversation.Base64Avatar = await FileResultToBase64Converter.Convert(GroupPhoto);
                        }

                        Title = $"{GroupName} grup bilgileri";
                        break;
                    }
                }
            }


            // Shown after every request, with the text chosen by the result.
            UserDialogs.Instance.Alert(new AlertConfig 
            {
                Title = GroupUpdated ? "Başarılı" : "Hata",
                Message = GroupUpdated ? "Grup güncellendi" : "Bir hatadan dolayı grup güncellenemedi",
                OkText = "Tamam"
            });
        }

        private async void QuitGroupBtn_Clicked(object sender, EventArgs e)
        {
            if (!await UserDialogs.Instance.ConfirmAsync("Gruptan çıkmak istediğinize emin misiniz", "Gruptan Çıkılıyor", "Çık", "İptal")) return;

            string MyOid = Global.Instance.CurrentAccount.Oid.ToString();

            // The request is started before the local removal and awaited afterwards, so both
            // happen while the post is in flight.
            Task<bool> QuitFromGroup = ServiceHelper.Post<bool>(URLHelper.RemoveUsersFromGroupURL(MyOid, Convert.ToInt32(EditedConversation.Oid)),new string[] { MyOid });

            // The local conversation is removed whatever the server later answers.
            Conversation GroupConversation = Global.Instance.Conversations.FirstOrDefault(x => x.Oid == EditedConversation.Oid);

            if (GroupConversation != null) 
            {
                Global.Instance.Conversations.Remove(GroupConversation);
            }

            bool _QuitFromGroup = await QuitFromGroup;

            UserDialogs.Instance.Alert(new AlertConfig 
            {
                Title = _QuitFromGroup ? "Başarılı" : "Hata",
                Message = _QuitFromGroup ? "Gruptan Çıktınız" : "Bir hatadan dolayı gruptan çıkamadınız",
                OkText = "Tamam"
            });

            if (_QuitFromGroup) 
            {
                // Returns to the root page only after a successful leave; after a failure the user
                // stays on this page.
                await Navigation.PopToRootAsync();
            }
        }
    }
}
