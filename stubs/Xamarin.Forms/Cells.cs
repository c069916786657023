// Stand-in for Xamarin.Forms (cells, templates, ListView, CollectionView, CarouselView): headless object model, no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Xamarin.Forms
{
    public abstract class Cell : Element
    {
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(Cell), true);
        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public double Height { get; set; } = -1;

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        public void SendAppearing()
        {
            OnAppearing();
        }

        public void SendDisappearing()
        {
            OnDisappearing();
        }
    }

    public class ViewCell : Cell
    {
        View view;

        public View View
        {
            get { return view; }
            set
            {
                Release(view);
                view = value;
                Adopt(view);
                OnPropertyChanged();
            }
        }

        public override IEnumerable<Element> LogicalChildren
        {
            get
            {
                if (view != null)
                {
                    yield return view;
                }
            }
        }
    }

    public class TextCell : Cell
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TextCell), null);
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
    }

    public class DataTemplate
    {
        readonly Func<object> loadTemplate;

        public DataTemplate()
        {
        }

        public DataTemplate(Type type)
        {
            loadTemplate = () => Activator.CreateInstance(type);
        }

        public DataTemplate(Func<object> loadTemplate)
        {
            this.loadTemplate = loadTemplate;
        }

        public object CreateContent()
        {
            return loadTemplate != null ? loadTemplate() : null;
        }

        internal object CreateContent(object item, BindableObject container)
        {
            DataTemplate template = this;
            DataTemplateSelector selector = this as DataTemplateSelector;
            if (selector != null)
            {
                template = selector.SelectTemplate(item, container);
            }
            return template == null ? null : template.CreateContent();
        }
    }

    public abstract class DataTemplateSelector : DataTemplate
    {
        public DataTemplate SelectTemplate(object item, BindableObject container)
        {
            DataTemplate template = OnSelectTemplate(item, container);
            while (template is DataTemplateSelector)
            {
                template = ((DataTemplateSelector)template).OnSelectTemplate(item, container);
            }
            return template;
        }

        protected abstract DataTemplate OnSelectTemplate(object item, BindableObject container);
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem)
        {
            SelectedItem = selectedItem;
        }

        public object SelectedItem { get; private set; }
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item)
        {
            Group = group;
            Item = item;
        }

        public object Group { get; private set; }
        public object Item { get; private set; }
    }

    public sealed class ItemVisibilityEventArgs : EventArgs
    {
        public ItemVisibilityEventArgs(object item, int itemIndex)
        {
            Item = item;
            ItemIndex = itemIndex;
        }

        public object Item { get; private set; }
        public int ItemIndex { get; private set; }
    }

    public abstract class ItemsView<TVisual> : View where TVisual : BindableObject
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ItemsView<TVisual>), null, BindingMode.OneWay, (b, o, n) => ((ItemsView<TVisual>)b).ItemsSourceChanged((IEnumerable)o, (IEnumerable)n));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ItemsView<TVisual>), null, BindingMode.OneWay, (b, o, n) => ((ItemsView<TVisual>)b).ItemsChanged());

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        void ItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged)
            {
                ((INotifyCollectionChanged)oldValue).CollectionChanged -= SourceCollectionChanged;
            }
            if (newValue is INotifyCollectionChanged)
            {
                ((INotifyCollectionChanged)newValue).CollectionChanged += SourceCollectionChanged;
            }
            ItemsChanged();
        }

        void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ItemsChanged();
        }

        internal abstract void ItemsChanged();
    }

    public class ListView : ItemsView<Cell>
    {
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ListView), null, BindingMode.OneWayToSource, (b, o, n) => ((ListView)b).SelectedItemSet(n));
        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(ListView), false, BindingMode.TwoWay);
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(object), typeof(ListView), null, BindingMode.OneWay, (b, o, n) => ((ListView)b).DecorationChanged(o, n));
        public static readonly BindableProperty FooterProperty = BindableProperty.Create(nameof(Footer), typeof(object), typeof(ListView), null, BindingMode.OneWay, (b, o, n) => ((ListView)b).DecorationChanged(o, n));

        readonly List<object> rows = new List<object>();
        readonly List<bool> groupRows = new List<bool>();
        readonly List<object> rowGroups = new List<object>();
        readonly List<INotifyCollectionChanged> observedGroups = new List<INotifyCollectionChanged>();
        readonly Dictionary<int, Cell> cells = new Dictionary<int, Cell>();
        bool isGroupingEnabled;
        DataTemplate groupHeaderTemplate;
        BindingBase groupDisplayBinding;

        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
        public event EventHandler<ItemTappedEventArgs> ItemTapped;
        public event EventHandler<ItemVisibilityEventArgs> ItemAppearing;
        public ListView() : this(ListViewCachingStrategy.RetainElement)
        {
        }

        public ListView(ListViewCachingStrategy cachingStrategy)
        {
            CachingStrategy = cachingStrategy;
        }

        public ListView(ListViewCachingStrategy caching, bool legacyNamedArgument = false) : this(caching)
        {
        }

        public ListViewCachingStrategy CachingStrategy { get; set; }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public bool IsRefreshing
        {
            get { return (bool)GetValue(IsRefreshingProperty); }
            set { SetValue(IsRefreshingProperty, value); }
        }

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public object Footer
        {
            get { return GetValue(FooterProperty); }
            set { SetValue(FooterProperty, value); }
        }

        public bool IsGroupingEnabled
        {
            get { return isGroupingEnabled; }
            set
            {
                isGroupingEnabled = value;
                ItemsChanged();
            }
        }

        public DataTemplate GroupHeaderTemplate
        {
            get { return groupHeaderTemplate; }
            set
            {
                groupHeaderTemplate = value;
                ItemsChanged();
            }
        }

        public BindingBase GroupDisplayBinding
        {
            get { return groupDisplayBinding; }
            set
            {
                groupDisplayBinding = value;
                ItemsChanged();
            }
        }

        public bool HasUnevenRows { get; set; }
        public int RowHeight { get; set; } = -1;
        public Color SeparatorColor { get; set; }
        public SeparatorVisibility SeparatorVisibility { get; set; }
        public ListViewSelectionMode SelectionMode { get; set; } = ListViewSelectionMode.Single;
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
        public IReadOnlyList<object> Rows
        {
            get { return rows; }
        }

        public bool IsGroupHeader(int row)
        {
            return groupRows[row];
        }

        public string GroupDisplayText(int row)
        {
            Binding binding = groupDisplayBinding as Binding;
            object text = binding != null ? binding.Evaluate(rows[row]) : null;
            return text == null ? null : text.ToString();
        }

        public Cell GetCell(int row)
        {
            Cell cell;
            if (cells.TryGetValue(row, out cell))
            {
                return cell;
            }
            object item = rows[row];
            DataTemplate template = groupRows[row] ? groupHeaderTemplate : ItemTemplate;
            object content = template != null ? template.CreateContent(item, this) : null;
            cell = content as Cell;
            if (cell == null && content is View)
            {
                cell = new ViewCell { View = (View)content };
            }
            if (cell == null)
            {
                cell = new TextCell { Text = groupRows[row] ? GroupDisplayText(row) : (item == null ? null : item.ToString()) };
            }
            cell.BindingContext = item;
            cell.Parent = this;
            cells[row] = cell;
            cell.SendAppearing();
            if (!groupRows[row])
            {
                ItemAppearing?.Invoke(this, new ItemVisibilityEventArgs(item, ItemIndex(row)));
            }
            return cell;
        }

        int ItemIndex(int row)
        {
            int index = 0;
            for (int i = 0; i < row; i++)
            {
                if (!groupRows[i])
                {
                    index++;
                }
            }
            return index;
        }

        public override IEnumerable<Element> LogicalChildren
        {
            get
            {
                if (Header is Element)
                {
                    yield return (Element)Header;
                }
                foreach (KeyValuePair<int, Cell> pair in cells.OrderBy(p => p.Key))
                {
                    yield return pair.Value;
                }
                if (Footer is Element)
                {
                    yield return (Element)Footer;
                }
            }
        }

        void DecorationChanged(object oldValue, object newValue)
        {
            Release(oldValue as Element);
            Adopt(newValue as Element);
        }

        internal override void ItemsChanged()
        {
            foreach (KeyValuePair<int, Cell> pair in cells)
            {
                pair.Value.SendDisappearing();
                pair.Value.DetachBindings();
            }
            cells.Clear();
            rows.Clear();
            groupRows.Clear();
            rowGroups.Clear();
            foreach (INotifyCollectionChanged group in observedGroups)
            {
                group.CollectionChanged -= GroupChanged;
            }
            observedGroups.Clear();
            if (ItemsSource == null)
            {
                return;
            }
            foreach (object item in ItemsSource.Cast<object>().ToList())
            {
                if (isGroupingEnabled && item is IEnumerable && !(item is string))
                {
                    rows.Add(item);
                    groupRows.Add(true);
                    rowGroups.Add(item);
                    if (item is INotifyCollectionChanged)
                    {
                        ((INotifyCollectionChanged)item).CollectionChanged += GroupChanged;
                        observedGroups.Add((INotifyCollectionChanged)item);
                    }
                    foreach (object child in ((IEnumerable)item).Cast<object>().ToList())
                    {
                        rows.Add(child);
                        groupRows.Add(false);
                        rowGroups.Add(item);
                    }
                }
                else
                {
                    rows.Add(item);
                    groupRows.Add(false);
                    rowGroups.Add(null);
                }
            }
        }

        void GroupChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ItemsChanged();
        }

        void SelectedItemSet(object item)
        {
            ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(item));
        }

        public void NotifyRowTapped(int row)
        {
            if (row < 0 || row >= rows.Count || groupRows[row] || !IsEnabled)
            {
                return;
            }
            Cell cell = GetCell(row);
            // as the Android list adapter of Xamarin.Forms: in a grouped list every item row takes a tap
            if (!cell.IsEnabled && !isGroupingEnabled)
            {
                return;
            }
            object item = rows[row];
            if (SelectionMode != ListViewSelectionMode.None)
            {
                SetValueFromRenderer(SelectedItemProperty, item);
            }
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(rowGroups[row], item));
        }

        public void NotifyRowTapped(object item)
        {
            NotifyRowTapped(rows.IndexOf(item));
        }

        public void BeginRefresh()
        {
            IsRefreshing = true;
        }

        public void EndRefresh()
        {
            IsRefreshing = false;
        }

        public void ScrollTo(object item, ScrollToPosition position, bool animated)
        {
        }
    }

    public class ItemsViewScrolledEventArgs : EventArgs
    {
        public double HorizontalDelta { get; set; }
        public double VerticalDelta { get; set; }
        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }
        public int FirstVisibleItemIndex { get; set; }
        public int CenterItemIndex { get; set; }
        public int LastVisibleItemIndex { get; set; }
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(IReadOnlyList<object> previousSelection, IReadOnlyList<object> currentSelection)
        {
            PreviousSelection = previousSelection;
            CurrentSelection = currentSelection;
        }

        public IReadOnlyList<object> PreviousSelection { get; private set; }
        public IReadOnlyList<object> CurrentSelection { get; private set; }
    }

    public abstract class ItemsView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ItemsView), null, BindingMode.OneWay, (b, o, n) => ((ItemsView)b).ItemsSourceChanged((IEnumerable)o, (IEnumerable)n));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ItemsView), null, BindingMode.OneWay, (b, o, n) => ((ItemsView)b).ItemsChanged());

        readonly List<object> items = new List<object>();
        readonly Dictionary<int, View> views = new Dictionary<int, View>();

        public event EventHandler<ItemsViewScrolledEventArgs> Scrolled;

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public IReadOnlyList<object> Items
        {
            get { return items; }
        }

        public View GetItemView(int index)
        {
            View view;
            if (views.TryGetValue(index, out view))
            {
                return view;
            }
            object item = items[index];
            object content = ItemTemplate != null ? ItemTemplate.CreateContent(item, this) : null;
            view = content as View ?? (content is ViewCell ? ((ViewCell)content).View : null) ?? new Label { Text = item == null ? null : item.ToString() };
            view.BindingContext = item;
            view.Parent = this;
            views[index] = view;
            return view;
        }

        public override IEnumerable<Element> LogicalChildren
        {
            get { return views.OrderBy(p => p.Key).Select(p => (Element)p.Value); }
        }

        public void SendScrolled(ItemsViewScrolledEventArgs e)
        {
            Scrolled?.Invoke(this, e);
        }

        void ItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged)
            {
                ((INotifyCollectionChanged)oldValue).CollectionChanged -= SourceCollectionChanged;
            }
            if (newValue is INotifyCollectionChanged)
            {
                ((INotifyCollectionChanged)newValue).CollectionChanged += SourceCollectionChanged;
            }
            ItemsChanged();
        }

        void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ItemsChanged();
        }

        void ItemsChanged()
        {
            foreach (View view in views.Values)
            {
                view.DetachBindings();
            }
            views.Clear();
            items.Clear();
            if (ItemsSource != null)
            {
                items.AddRange(ItemsSource.Cast<object>());
            }
        }
    }

    public class SelectableItemsView : ItemsView
    {
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SelectableItemsView), null, BindingMode.TwoWay, (b, o, n) => ((SelectableItemsView)b).SelectedItemSet(o, n));
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public SelectionMode SelectionMode { get; set; }

        void SelectedItemSet(object oldValue, object newValue)
        {
            object[] previous = oldValue == null ? new object[0] : new[] { oldValue };
            object[] current = newValue == null ? new object[0] : new[] { newValue };
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(previous, current));
        }
    }

    public class CollectionView : SelectableItemsView
    {
        public object EmptyView { get; set; }
    }

    public class CarouselView : ItemsView
    {
    }
}
