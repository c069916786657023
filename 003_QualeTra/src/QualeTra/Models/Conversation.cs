using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QualeTra.Models
{
    // A conversation of the list: another user (Oid = the user's Oid) or a group (Oid = the group's id).
    public class Conversation : INotifyPropertyChanged
    {
        private string _fullName;
        private string _base64Avatar;
        private Message _lastMessage;
        private int _unreadMessageQuantity;
        private bool _isOnline;
        private bool _visible = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Oid { get; set; }

        // Set by the app: which of the two lists it came from.
        public bool PersonalConversation { get; set; }

        public string FullName
        {
            get { return _fullName; }
            set
            {
                _fullName = value;
                OnPropertyChanged();
            }
        }

        // The pages show the avatar through a binding on Oid (ConvBase64ToImageSourceConverter): it changes with the avatar.
        public string Base64Avatar
        {
            get { return _base64Avatar; }
            set
            {
                _base64Avatar = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(Oid));
            }
        }

        public Message LastMessage
        {
            get { return _lastMessage; }
            set
            {
                _lastMessage = value;
                OnPropertyChanged();
            }
        }

        public int UnreadMessageQuantity
        {
            get { return _unreadMessageQuantity; }
            set
            {
                _unreadMessageQuantity = value;
                OnPropertyChanged();
            }
        }

        public bool IsOnline
        {
            get { return _isOnline; }
            set
            {
                _isOnline = value;
                OnPropertyChanged();
            }
        }

        // False while a search of the group members page does not match it.
        public bool Visible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                OnPropertyChanged();
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
