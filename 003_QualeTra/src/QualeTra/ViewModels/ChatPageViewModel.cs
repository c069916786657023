using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using QualeTra.Helpers;
using QualeTra.Models;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace QualeTra.ViewModels
{
    // The open conversation: its messages, loaded from the newest back a batch at a time, and the message being typed.
    // One for each running app, until the chat page drops it (DestroyInstance).
    public class ChatPageViewModel : INotifyPropertyChanged
    {
        private static readonly ConditionalWeakTable<object, ChatPageViewModel> instances = new ConditionalWeakTable<object, ChatPageViewModel>();
        private ObservableCollection<Message> _chatMessages = new ObservableCollection<Message>();
        private string _newMessage;

        public ChatPageViewModel()
        {
            DownloadFileCommand = new Command(DownloadFile);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public static ChatPageViewModel Instance
        {
            get { return instances.GetValue(Key, key => new ChatPageViewModel()); }
        }

        private static object Key
        {
            get { return Application.Current ?? (object)typeof(ChatPageViewModel); }
        }

        // Messages a batch; the server pages by the same size.
        public int BATCH_SIZE
        {
            get { return 20; }
        }

        // The next batch to load (0 = the newest).
        public int BatchNumber { get; set; }
        public bool MessageBatchLoading { get; set; }
        public bool MessageBatchFinished { get; set; }
        public Conversation CurrConversation { get; set; }

        // Oldest first.
        public ObservableCollection<Message> ChatMessages
        {
            get { return _chatMessages; }
            set
            {
                _chatMessages = value;
                OnPropertyChanged();
            }
        }

        public string NewMessage
        {
            get { return _newMessage; }
            set
            {
                _newMessage = value;
                OnPropertyChanged();
            }
        }

        // Parameter: the file message; its file is saved on the phone and opened.
        public ICommand DownloadFileCommand { get; private set; }

        public void DestroyInstance()
        {
            ChatPageViewModel current;
            if (instances.TryGetValue(Key, out current) && current == this)
            {
                instances.Remove(Key);
            }
        }

        private async void DownloadFile(object parameter)
        {
            Message message = parameter as Message;
            if (message == null)
            {
                return;
            }
            try
            {
                string base64 = await ServiceHelper.Get<string>(URLHelper.GetBase64FileURL(message.MessageID));
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Path.GetFileName(message.FileName));
                File.WriteAllBytes(path, Convert.FromBase64String(base64));
                await Launcher.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(path) });
            }
            catch (Exception)
            {
                return;
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
