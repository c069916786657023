// Stand-in for mobileNSCoreLib (the maker's core library, not served): a picker where several items of a list can be chosen.
using System.Collections.Generic;
using Xamarin.Forms;

namespace mobileNSCoreLib.UI
{
    public class MultiPickerView<T> : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList<T>), typeof(MultiPickerView<T>), null);
        public static readonly BindableProperty SelectedItemsProperty = BindableProperty.Create(nameof(SelectedItems), typeof(IList<T>), typeof(MultiPickerView<T>), null, BindingMode.TwoWay);

        public IList<T> ItemsSource
        {
            get { return (IList<T>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public IList<T> SelectedItems
        {
            get { return (IList<T>)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        // The person ticks or unticks the item at this index of ItemsSource (the device's "pick N I").
        public void ToggleItem(int index)
        {
            IList<T> items = ItemsSource;
            if (!IsEnabled || items == null || index < 0 || index >= items.Count)
            {
                return;
            }
            T item = items[index];
            IList<T> selected = SelectedItems;
            if (selected == null || selected.IsReadOnly)
            {
                selected = new List<T>(selected ?? new T[0]);
                Toggle(selected, item);
                SelectedItems = selected;
                return;
            }
            Toggle(selected, item);
            OnPropertyChanged(nameof(SelectedItems));
        }

        static void Toggle(IList<T> selected, T item)
        {
            if (!selected.Remove(item))
            {
                selected.Add(item);
            }
        }
    }
}
