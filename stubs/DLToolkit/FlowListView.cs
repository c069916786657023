// Stand-in for DLToolkit.Forms.Controls FlowListView (not served): a ListView whose rows hold FlowColumnCount items, each column a view from FlowColumnTemplate; headless.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace DLToolkit.Forms.Controls
{
    public class FlowListView : ListView
    {
        public static readonly BindableProperty FlowItemsSourceProperty = BindableProperty.Create(nameof(FlowItemsSource), typeof(IList), typeof(FlowListView), null, BindingMode.OneWay, (b, o, n) => ((FlowListView)b).FlowItemsSourceChanged((IList)o, (IList)n));
        public static readonly BindableProperty FlowColumnTemplateProperty = BindableProperty.Create(nameof(FlowColumnTemplate), typeof(DataTemplate), typeof(FlowListView), null, BindingMode.OneWay, (b, o, n) => ((FlowListView)b).BuildRows());
        public static readonly BindableProperty FlowColumnCountProperty = BindableProperty.Create(nameof(FlowColumnCount), typeof(int?), typeof(FlowListView), null, BindingMode.OneWay, (b, o, n) => ((FlowListView)b).BuildRows());
        public static readonly BindableProperty FlowItemTappedCommandProperty = BindableProperty.Create(nameof(FlowItemTappedCommand), typeof(ICommand), typeof(FlowListView), null);
        public static readonly BindableProperty FlowLastTappedItemProperty = BindableProperty.Create(nameof(FlowLastTappedItem), typeof(object), typeof(FlowListView), null, BindingMode.OneWayToSource);

        public event EventHandler<ItemTappedEventArgs> FlowItemTapped;

        public FlowListView()
        {
            SelectionMode = ListViewSelectionMode.None;
            ItemTemplate = new DataTemplate(() => new FlowRowCell(this));
        }

        public IList FlowItemsSource
        {
            get { return (IList)GetValue(FlowItemsSourceProperty); }
            set { SetValue(FlowItemsSourceProperty, value); }
        }

        public DataTemplate FlowColumnTemplate
        {
            get { return (DataTemplate)GetValue(FlowColumnTemplateProperty); }
            set { SetValue(FlowColumnTemplateProperty, value); }
        }

        public int? FlowColumnCount
        {
            get { return (int?)GetValue(FlowColumnCountProperty); }
            set { SetValue(FlowColumnCountProperty, value); }
        }

        public ICommand FlowItemTappedCommand
        {
            get { return (ICommand)GetValue(FlowItemTappedCommandProperty); }
            set { SetValue(FlowItemTappedCommandProperty, value); }
        }

        public object FlowLastTappedItem
        {
            get { return GetValue(FlowLastTappedItemProperty); }
            private set { SetValue(FlowLastTappedItemProperty, value); }
        }

        // The phone's side: a tap on one item's column view (also wired to a tap gesture on each column view).
        public void NotifyFlowItemTapped(object item)
        {
            FlowLastTappedItem = item;
            FlowItemTapped?.Invoke(this, new ItemTappedEventArgs(null, item));
            ICommand command = FlowItemTappedCommand;
            if (command != null && command.CanExecute(item))
            {
                command.Execute(item);
            }
        }

        void FlowItemsSourceChanged(IList oldValue, IList newValue)
        {
            if (oldValue is INotifyCollectionChanged)
            {
                ((INotifyCollectionChanged)oldValue).CollectionChanged -= FlowItemsCollectionChanged;
            }
            if (newValue is INotifyCollectionChanged)
            {
                ((INotifyCollectionChanged)newValue).CollectionChanged += FlowItemsCollectionChanged;
            }
            BuildRows();
        }

        void FlowItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            BuildRows();
        }

        void BuildRows()
        {
            if (FlowItemsSource == null)
            {
                ItemsSource = null;
                return;
            }
            int columns = Math.Max(1, FlowColumnCount ?? 1);
            List<object> items = FlowItemsSource.Cast<object>().ToList();
            List<List<object>> rows = new List<List<object>>();
            for (int i = 0; i < items.Count; i += columns)
            {
                rows.Add(items.Skip(i).Take(columns).ToList());
            }
            ItemsSource = rows;
        }

        internal View CreateColumnView(object item)
        {
            DataTemplate template = FlowColumnTemplate;
            if (template is DataTemplateSelector)
            {
                template = ((DataTemplateSelector)template).SelectTemplate(item, this);
            }
            object content = template == null ? null : template.CreateContent();
            View view = content as View ?? (content as ViewCell)?.View ?? new Label { Text = item == null ? null : item.ToString() };
            view.BindingContext = item;
            TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Tapped += (sender, e) => NotifyFlowItemTapped(item);
            view.GestureRecognizers.Add(tap);
            return view;
        }
    }

    class FlowRowCell : ViewCell
    {
        readonly FlowListView owner;

        public FlowRowCell(FlowListView owner)
        {
            this.owner = owner;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            StackLayout row = new StackLayout { Orientation = StackOrientation.Horizontal };
            IEnumerable items = BindingContext as IEnumerable;
            if (items != null)
            {
                foreach (object item in items)
                {
                    row.Children.Add(owner.CreateColumnView(item));
                }
            }
            View = row;
        }
    }

    public class FlowViewCell : ContentView
    {
    }
}
