using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QualeTra.Helpers
{
    // A titled section of a grouped list (the list shows GroupKey as its header).
    public class Grouping<K, T> : ObservableCollection<T>
    {
        public Grouping(K key, IEnumerable<T> items) : base(items)
        {
            GroupKey = key;
        }

        public K GroupKey { get; private set; }
    }
}
