using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using QualeTra.Models;
using Xamarin.Forms;

namespace QualeTra.DataHolder
{
    // What the chat keeps while the app runs: the logged-in account and its conversations; one for each running app.
    public class Global : INotifyPropertyChanged
    {
        private static readonly ConditionalWeakTable<object, Global> instances = new ConditionalWeakTable<object, Global>();
        private ObservableCollection<Conversation> _conversations = new ObservableCollection<Conversation>();

        public event PropertyChangedEventHandler PropertyChanged;

        public static Global Instance
        {
            get { return instances.GetValue(Application.Current ?? (object)typeof(Global), app => new Global()); }
        }

        public Account CurrentAccount { get; } = new Account();

        public ObservableCollection<Conversation> Conversations
        {
            get { return _conversations; }
            set
            {
                _conversations = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Conversations)));
            }
        }
    }
}
