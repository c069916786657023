using QualeTra.Converters;
using QualeTra.Helpers;
using QualeTra.Models;
using QualeTra.Views.TemplateSelector;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QualeTra.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MessageReadByPage : ContentPage
    {
        ObservableCollection<Message> _message = new ObservableCollection<Message>();
        public ObservableCollection<Message> Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
                OnPropertyChanged();
            }
        }

        ObservableCollection<Grouping<string, MessageReadInfo>> _messageReadInfos = new ObservableCollection<Grouping<string, MessageReadInfo>>();
        public ObservableCollection<Grouping<string, MessageReadInfo>> MessageReadInfos
        {
            get
            {
                return _messageReadInfos;
            }
            set
            {
                _messageReadInfos = value;
                OnPropertyChanged();
            }
        }

        public MessageReadByPage(Message Message, ObservableCollection<MessageReadInfo> MessageReadInfos)
        {
            InitializeComponent();

            BindingContext = this;

            this.Message.Add(Message);

            // The two filters are complementary, so every read info lands in exactly one group;
            // read ones form the first group.
            var readOnes = MessageReadInfos.Where(x => x.isRead);
            var unReadones = MessageReadInfos.Where(x => x.isRead == false);

            this.MessageReadInfos.Add(new Grouping<string, MessageReadInfo>("Okuyanlar ✓", readOnes));
            this.MessageReadInfos.Add(new Grouping<string, MessageReadInfo>("Okumayanlar ✗", unReadones));

            AdjustMessageDisplayHeight(Message.MessageType);
            // Scrolls without animation so the page opens already centred on this message, which
            // must be the same instance just added to Message.
            MessageDisplay.ScrollTo(Message, ScrollToPosition.Center, false);
        }

        /// <summary>
        /// Height is a fraction of DeviceHeight; with 800 that gives 120, 280 or 1040. A null,
        /// unknown or differently cased type falls to 1.3, taller than the device.
        /// </summary>
        void AdjustMessageDisplayHeight(string MessageType)
        {
            if (MessageType == "PersonalTextMessage" || MessageType == "GroupTextMessage")
            {
                MessageDisplay.HeightRequest = DeviceDisplayHelper.DeviceHeight * 0.15;
            }
            else if (MessageType == "PersonalFileMessage" || MessageType == "GroupFileMessage")
            {
                MessageDisplay.HeightRequest = DeviceDisplayHelper.DeviceHeight * 0.35;
            }
            else
            {
                MessageDisplay.HeightRequest = DeviceDisplayHelper.DeviceHeight * 1.3;
            }
        }
    }
}
