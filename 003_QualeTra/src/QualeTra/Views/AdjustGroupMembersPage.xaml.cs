/*
 * Lets the user choose group members from their personal conversations, either for a new group or
 * for editing an existing one. The page keeps two sections in MemberConversations: members at
 * index 0 and non-members at index 1. Tapping a row moves it between them, and the search bar
 * hides non-matching rows and lifts matches to the top. A new group is created on the server and
 * then its members are posted. An edit compares the current members with a snapshot taken at
 * construction and posts only the removals and additions.
 */
using QualeTra.DataHolder;
using QualeTra.Helpers;
using QualeTra.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QualeTra.Views
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AdjustGroupMembersPage : ContentPage
    {

        /// <summary>
        /// Bound list with two sections: index 0 holds members and index 1 non-members, so
        /// (int)MemberSection can index it directly.
        /// </summary>
        private ObservableCollection<Grouping<string, Conversation>> _memberConversations = new ObservableCollection<Grouping<string, Conversation>>();
        public ObservableCollection<Grouping<string, Conversation>> MemberConversations
        {
            get { return _memberConversations; }
            set
            {
                _memberConversations = value;
                OnPropertyChanged(nameof(MemberConversations));
            }
        }

        /// <summary>
        /// Its numeric values 0 and 1 are used as indexes into MemberConversations, so their order
        /// must match the order in which the constructors add the sections.
        /// </summary>
        private enum MemberSection
        {
            Members,
            NonMembers
        }

        /// <summary>
        /// Group details collected before this page; only OpenGroup_Clicked reads them.
        /// </summary>
        private FileResult NewGroupPhoto;
        private string NewGroupName;
        private string NewGroupDescription;
        /// <summary>
        /// Set only by the edit constructor. EditedConversation.Oid is the group ID, and
        /// MembersBeforeEdit is the baseline that UpdateGroup_Clicked diffs against and restores on
        /// failure.
        /// </summary>
        private Conversation EditedConversation;
        private List<Conversation> MembersBeforeEdit;
        private List<Conversation> NonMembersBeforeEdit;

        private bool _newGroup;
        /// <summary>
        /// Bound flag for the page's mode: true from the creation constructor, false from the edit
        /// constructor.
        /// </summary>
        public bool NewGroup
        {
            get { return _newGroup; }
            set
            {
                _newGroup = value;
                OnPropertyChanged(nameof(NewGroup));
            }
        }


        /// <summary>
        /// Creation mode: the member section starts empty, so every personal conversation begins as
        /// a non-member.
        /// </summary>
        public AdjustGroupMembersPage(FileResult GroupPhoto, string GroupName, string GroupDescription)
        {
            InitializeComponent();

            BindingContext = this;

            Title = "Grup Üyeleri";

            NewGroupPhoto = GroupPhoto;
            NewGroupName = GroupName;
            NewGroupDescription = GroupDescription;


            //Prepare Member Conversations
            MemberConversations = new ObservableCollection<Grouping<string, Conversation>>();
            MemberConversations.Add(new Grouping<string, Conversation>("Üyeler", new List<Conversation>()));

            List<Conversation> nonMemberConversations = PrepareNonMembers();

            MemberConversations.Add(new Grouping<string, Conversation>("Üye olmayanlar", nonMemberConversations));

            // The list frame takes 55% of the device height, e.g. 440 units on an 800-unit-tall
            // display.
            MainFrame.HeightRequest = DeviceDisplayHelper.DeviceHeight * 0.55;

            NewGroup = true;
        }

        /// <summary>
        /// Edit mode: the given collection becomes the member section after the current account is
        /// removed from it, so the caller's collection is changed as well.
        /// </summary>
        public AdjustGroupMembersPage(Conversation EditedConversation, ObservableCollection<Conversation> MemberConversations)
        {
            InitializeComponent();

            BindingContext = this;

            this.EditedConversation = EditedConversation;

            //Prepare Member Conversations
            RemoveMyselfFromMembers(MemberConversations);
            // Added to the collection made by the field initializer, so index 0 is members here as
            // in the other constructor.
            this.MemberConversations.Add(new Grouping<string, Conversation>("Üyeler", MemberConversations));


            // Must run after the member section exists, because SortOutMembersInList reads
            // MemberConversations[0] to drop current members from the candidates.
            List<Conversation> nonMemberConversations = PrepareNonMembers();

            this.MemberConversations.Add(new Grouping<string, Conversation>("Üye olmayanlar", nonMemberConversations));

            // Snapshot of references taken after RemoveMyselfFromMembers, so the current account
            // never shows up as removed when diffing.
            MembersBeforeEdit = new List<Conversation>(MemberConversations);
            NonMembersBeforeEdit = nonMemberConversations;

            Title = EditedConversation.FullName + " Üyeleri";

            MainFrame.HeightRequest = DeviceDisplayHelper.DeviceHeight * 0.55;

            NewGroup = false;
        }


        private void RemoveMyselfFromMembers(IList<Conversation> Members)
        {
            // The account's own conversation is found by comparing each Oid with the current
            // account's Oid as a string.
            var MyConversation = Members.FirstOrDefault(x => x.Oid == Global.Instance.CurrentAccount.Oid.ToString());
            Members.Remove(MyConversation);
        }


        /// <summary>
        /// Searching sets Visible on Conversation objects, and the non-member ones are the same
        /// objects held in Global.Instance.Conversations. Both sections are therefore made visible
        /// again when leaving the page.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            //reset search parameters if a search key has been filled
            ResetSearchParameters(MemberSection.Members);
            ResetSearchParameters(MemberSection.NonMembers);
        }


        private void ResetSearchParameters(MemberSection Section)
        {
            foreach (var conversation in MemberConversations[(int)Section])
            {
                if (conversation.Visible == false)
                {
                    conversation.Visible = true;
                }
            }
        }


        private async void OpenGroup_Clicked(object sender, EventArgs e)
        {
            // A group needs at least one member besides the current account; with none, the user
            // is told so and nothing is sent.
            if (MemberConversations[0].Count < 1)
            {
                await Acr.UserDialogs.UserDialogs.Instance.AlertAsync(new Acr.UserDialogs.AlertConfig()
                {
                    Title = "Grubun üyesi yok",
                    Message = "Gruba kimseyi üye yapmadınız",
                    OkText = "Tamam"
                });
                return;
            }


            string ConvertTask = "";

            Task<string> ConvertToBase64Task = null;
            string MyOid = Global.Instance.CurrentAccount.Oid.ToString();
            // The create request is started without awaiting, so the photo's Base64 conversion and
            // member ID extraction can run meanwhile; its result is the new group's ID.
            var StringContentTask = ServiceHelper.Post<int>(
                url: URLHelper.CreateGroupURL(
                    ID: MyOid,
                    GroupName: NewGroupName,
                    GroupDescription: NewGroupDescription
                    ),
                Photo: NewGroupPhoto);
            if (NewGroupPhoto != null)
                ConvertToBase64Task = FileResultToBase64Converter.Convert(NewGroupPhoto);


            var MemberOids = ExtractMemberOids(MemberConversations[0]);

            // Members can only be added once the group ID is known, so this await orders the two
            // requests.
            var GroupID = await StringContentTask;

            if (await ServiceHelper.Post<bool>(
                url: URLHelper.AddUsersToGroupURL(
                    OwnerID: MyOid,
                    GroupID: GroupID.ToString()
                    ),
                objectToSend: MemberOids
                ))
            {

                Acr.UserDialogs.UserDialogs.Instance.Alert(new Acr.UserDialogs.AlertConfig()
                {
                    Title = "Başarılı",
                    Message = "Grup Başarıyla açıldı",
                    OkText = "Tamam"
                });

                // The Base64 avatar is awaited only on success; without a photo, ConvertTask stays
                // an empty string.
                if (ConvertToBase64Task != null)
                    ConvertTask = await ConvertToBase64Task;

                // The new group is stored locally as a non-personal conversation, so
                // PrepareNonMembers never offers it as a member candidate.
                Global.Instance.Conversations.Add(new Conversation
                {
                    Oid = GroupID.ToString(),
                    FullName = NewGroupName,
                    Base64Avatar = ConvertTask,
                    PersonalConversation = false
                });


                await Navigation.PopToRootAsync();
            }
            else
            {
                Acr.UserDialogs.UserDialogs.Instance.Alert(new Acr.UserDialogs.AlertConfig()
                {
                    Title = "Hata",
                    Message = "Grup açılırken bir hata oldu, Daha sonra tekrar deneyiniz.",
                    OkText = "Tamam"
                });

            }
        }


        private async void UpdateGroup_Clicked(object sender, EventArgs e)
        {
            // Both diffs compare by Oid against MembersBeforeEdit. For example, a snapshot of {A,
            // B} and current members {B, C} give removed [A] and added [C].
            IList<string> RemovedIDs = PrepareRemovedUserIDs();
            IList<string> AddedIDs = PrepareAddedUserIDs();

            string MyOid = Global.Instance.CurrentAccount.Oid.ToString();
            Task<bool> RemoveUserTask = null;
            Task<bool> AddUserTask = null;

            bool isSuccessfull = false;
            // Each request is sent only when its list is non-empty, and both run at the same time
            // when both are needed.
            if (RemovedIDs.Count > 0)
            {
                // The remove URL takes the group ID as an int parsed from the Oid, while the add
                // URL takes the Oid string; Convert.ToInt32 throws if the Oid is not numeric.
                string RemoveUserUrl = URLHelper.RemoveUsersFromGroupURL(
                    OwnerID: MyOid,
                    GroupID: Convert.ToInt32(EditedConversation.Oid)
                    );
                RemoveUserTask = ServiceHelper.Post<bool>(
                    url: RemoveUserUrl,
                    objectToSend: RemovedIDs.ToArray()
                    );
            }
            if (AddedIDs.Count > 0)
            {
                string AddUserUrl = URLHelper.AddUsersToGroupURL(
                    OwnerID: MyOid,
                    GroupID: EditedConversation.Oid
                    );
                AddUserTask = ServiceHelper.Post<bool>(
                    url: AddUserUrl,
                    objectToSend: AddedIDs.ToArray()
                    );
            }

            // With both requests, the add result is awaited first. The remove result decides
            // success only if adding succeeded; otherwise isSuccessfull stays false.
            if (RemoveUserTask != null && AddUserTask != null)
            {
                if (await AddUserTask)
                    isSuccessfull = await RemoveUserTask;
            }
            else if (RemoveUserTask != null)
                isSuccessfull = await RemoveUserTask;
            else if (AddUserTask != null)
                isSuccessfull = await AddUserTask;

            // With no changes, no request is made and no alert is shown.
            if (RemoveUserTask != null || AddUserTask != null)
            {
                Acr.UserDialogs.UserDialogs.Instance.Alert(new Acr.UserDialogs.AlertConfig()
                {
                    Title = (isSuccessfull) ? "Başarılı" : "Hata",
                    Message = (isSuccessfull) ? "Grup işlemleri başarıyla güncellendi" : "Grup işlemleri bir hatadan dolayı güncellenemedi",
                    OkText = "Tamam"
                });
                if (isSuccessfull)
                {
                    // On success, the current members become the new baseline so a later update
                    // diffs from here, and subscribers to GroupMembersUpdated receive the member
                    // section.
                    MembersBeforeEdit = new List<Conversation>(MemberConversations[0]);
                    MessagingCenter.Send(this, "GroupMembersUpdated", (ObservableCollection<Conversation>)MemberConversations[0]);
                }
                else
                {
                    // On failure, both sections are rebuilt from the lists kept at construction,
                    // bringing the shown members back to MembersBeforeEdit.
                    MemberConversations.Clear();
                    MemberConversations.Add(new Grouping<string, Conversation>("Üyeler", MembersBeforeEdit));
                    MemberConversations.Add(new Grouping<string, Conversation>("Üye olmayanlar", NonMembersBeforeEdit));
                }
            }
        }


        /// <summary>
        /// Removed means present in the snapshot but absent from section 0; each snapshot entry is
        /// searched for in the current members.
        /// </summary>
        private IList<string> PrepareRemovedUserIDs()
        {
            IList<string> RemovedUserIDs = new List<string>();
            foreach (var conversation in MembersBeforeEdit)
            {
                var IsRemoved = MemberConversations[0].FirstOrDefault(x => x.Oid == conversation.Oid);
                if (IsRemoved == null)
                    RemovedUserIDs.Add(conversation.Oid);
            }
            return RemovedUserIDs;
        }

        /// <summary>
        /// Added means present in section 0 but not in the snapshot, matched by Oid rather than by
        /// reference.
        /// </summary>
        private IList<string> PrepareAddedUserIDs()
        {
            IList<string> AddedUserIDs = new List<string>();
            foreach (var conversation in MemberConversations[0])
            {
                var IsAdded = MembersBeforeEdit.FirstOrDefault(x => x.Oid == conversation.Oid);
                if (IsAdded == null)
                    AddedUserIDs.Add(conversation.Oid);
            }
            return AddedUserIDs;
        }


        /// <summary>
        /// Drops from the candidate list each conversation whose Oid is already in the member
        /// section; with an empty member section it removes nothing.
        /// </summary>
        private void SortOutMembersInList(IList<Conversation> NonMemberConv)
        {
            foreach (var conversation in MemberConversations[0])
            {
                var Conversation = NonMemberConv.FirstOrDefault(x => x.Oid == conversation.Oid);
                if (Conversation != null)
                    NonMemberConv.Remove(Conversation);
            }
        }


        private List<Conversation> PrepareNonMembers()
        {
            List<Conversation> nonMemberConversations = new List<Conversation>();

            // Only personal conversations are candidates, so groups are never offered as members
            // of a group.
            foreach (Conversation conversation in Global.Instance.Conversations)
            {
                if (conversation.PersonalConversation)
                    nonMemberConversations.Add(conversation);
            }

            SortOutMembersInList(nonMemberConversations);

            return nonMemberConversations;
        }

        private void MemberList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem at the end raises this event again with null, which this guard
            // ignores; clearing also lets the same row be tapped again.
            if (e.SelectedItem == null)
                return;

            Conversation SelectedConversation = (Conversation)e.SelectedItem;

            // Toggles the tapped conversation between sections. It is appended to the end of the
            // target section and, if visible, lifted above any hidden rows there.
            if (IsMember(SelectedConversation))
            {
                MemberConversations[0].Remove(SelectedConversation);
                MemberConversations[1].Add(SelectedConversation);
                if (SelectedConversation.Visible)
                    CarryConversationToTop(SelectedConversation, MemberSection.NonMembers);
            }
            else
            {
                MemberConversations[1].Remove(SelectedConversation);
                MemberConversations[0].Add(SelectedConversation);
                if (SelectedConversation.Visible)
                    CarryConversationToTop(SelectedConversation, MemberSection.Members);
            }

            ((ListView)sender).SelectedItem = null;
        }


        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (e.NewTextValue == null) return;

            // Indexes of matching rows are collected per section first and lifted afterwards.
            // Lifting a match only swaps it with hidden rows above it, all at lower indexes, so
            // the collected indexes of later matches stay valid.
            List<int> MemberMatches = new List<int>();
            List<int> NonMemberMatches = new List<int>();

            for (int i = 0; i < MemberConversations.Count; i++)
            {
                foreach (var conversation in MemberConversations[i])
                {
                    // Empty text shows every row and lifts nothing.
                    if (e.NewTextValue == "")
                    {
                        conversation.Visible = true;
                        continue;
                    }
                    else if (!conversation.FullName.ToLowerInvariant().Contains(e.NewTextValue.ToLowerInvariant()))
                    {
                        if (conversation.Visible == true)
                            conversation.Visible = false;
                        continue;
                    }
                    if (conversation.Visible == false)
                        conversation.Visible = true;

                    if (i == 0)
                        MemberMatches.Add(MemberConversations[i].IndexOf(conversation));
                    else
                        NonMemberMatches.Add(MemberConversations[i].IndexOf(conversation));
                }
            }

            // For example, members [Kim, Jan, Dana] searched for "an" hide Kim and collect indexes
            // 1 and 2. Lifting Jan gives [Jan, Kim, Dana], then lifting index 2 gives [Jan, Dana,
            // Kim].
            foreach (var SelectedIndex in MemberMatches)
            {
                CarryConversationToTop(
                    conversation: MemberConversations[0][SelectedIndex],
                    Section: MemberSection.Members);
            }
            foreach (var SelectedIndex in NonMemberMatches)
            {
                CarryConversationToTop(
                    conversation: MemberConversations[1][SelectedIndex],
                    Section: MemberSection.NonMembers);
            }
        }


        /// <summary>
        /// Swaps the row upward one place at a time while the row above it is hidden, and stops at
        /// the first visible row, so visible rows keep their relative order. A row not in the
        /// section gives index -1 and the loop does nothing.
        /// </summary>
        private void CarryConversationToTop(Conversation conversation, MemberSection Section)
        {
            int SectionNo = (int)Section;
            int current = MemberConversations[SectionNo].IndexOf(conversation);

            for (int i = current - 1; i >= 0; i--)
            {
                if (MemberConversations[SectionNo][i].Visible == true)
                    return;
                var temp = MemberConversations[SectionNo][i];
                MemberConversations[SectionNo][i] = MemberConversations[SectionNo][current];
                MemberConversations[SectionNo][current] = temp;
                current = i;
            }
        }


        /// <summary>
        /// Membership is decided by Oid in section 0, not by reference.
        /// </summary>
        private bool IsMember(Conversation conversation)
        {
            foreach (Conversation member in MemberConversations[0])
            {
                if (member.Oid == conversation.Oid)
                    return true;
            }
            return false;
        }



        /// <summary>
        /// Copies the Oids in list order into an array sized to the count. The parameter shadows
        /// the property, so only the list passed in is read.
        /// </summary>
        private string[] ExtractMemberOids(IList<Conversation> MemberConversations)
        {
            string[] Oids = new string[MemberConversations.Count];
            int i = 0;
            foreach (Conversation conversation in MemberConversations)
            {
                Oids[i] = conversation.Oid;
                i++;
            }
            return Oids;
        }
    }
}
