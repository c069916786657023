// Stand-in for Xamarin.Forms (pages: Page, ContentPage, NavigationPage, MasterDetailPage, TabbedPage, toolbar items, dialogs): headless object model, no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public class Page : VisualElement
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page), null);
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(Page), null);
        public static readonly BindableProperty IsBusyProperty = BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(Page), false);
        public static Func<Page, DialogRequest, Task<string>> DialogHandler;

        readonly ElementCollection<ToolbarItem> toolbarItems;

        public event EventHandler Appearing;
        public event EventHandler Disappearing;
        public Page()
        {
            toolbarItems = new ElementCollection<ToolbarItem>(this);
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public ImageSource IconImageSource
        {
            get { return (ImageSource)GetValue(IconImageSourceProperty); }
            set { SetValue(IconImageSourceProperty, value); }
        }

        public FileImageSource Icon
        {
            get { return IconImageSource as FileImageSource; }
            set { IconImageSource = value; }
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public IList<ToolbarItem> ToolbarItems
        {
            get { return toolbarItems; }
        }

        public bool HasAppeared { get; private set; }

        internal virtual IEnumerable<Page> ShownChildren
        {
            get { return Enumerable.Empty<Page>(); }
        }

        internal override void PropagateBindingContext()
        {
            base.PropagateBindingContext();
            foreach (ToolbarItem item in toolbarItems)
            {
                SetInheritedBindingContext(item, BindingContext);
            }
        }

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        protected virtual bool OnBackButtonPressed()
        {
            Application application = Parent as Application;
            if (application != null && application.ModalStack.Contains(this))
            {
                application.PopModal();
                return true;
            }
            return false;
        }

        public void SendAppearing()
        {
            if (HasAppeared)
            {
                return;
            }
            HasAppeared = true;
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
            foreach (Page child in ShownChildren.ToList())
            {
                child.SendAppearing();
            }
        }

        public void SendDisappearing()
        {
            if (!HasAppeared)
            {
                return;
            }
            foreach (Page child in ShownChildren.ToList())
            {
                child.SendDisappearing();
            }
            HasAppeared = false;
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        public bool SendBackButtonPressed()
        {
            return OnBackButtonPressed();
        }

        public void ForceLayout()
        {
        }

        Task<string> Ask(DialogRequest request)
        {
            Func<Page, DialogRequest, Task<string>> handler = DialogHandler;
            return handler != null ? handler(this, request) : Task.FromResult(request.Cancel);
        }

        public Task DisplayAlert(string title, string message, string cancel)
        {
            return Ask(new DialogRequest(DialogKind.Alert, title, message, null, cancel, null, null));
        }

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            string answer = await Ask(new DialogRequest(DialogKind.Alert, title, message, accept, cancel, null, null));
            return answer != null && answer == accept;
        }

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            return Ask(new DialogRequest(DialogKind.ActionSheet, title, null, null, cancel, destruction, buttons));
        }
    }

    public class ContentPage : Page
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage), null, BindingMode.OneWay, (b, o, n) =>
        {
            ((Element)b).Release((Element)o);
            ((Element)b).Adopt((Element)n);
        });

        public View Content
        {
            get { return (View)GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        public override IEnumerable<Element> LogicalChildren
        {
            get
            {
                if (Content != null)
                {
                    yield return Content;
                }
            }
        }
    }

    public class NavigationPage : Page
    {
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.Create("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty HasBackButtonProperty = BindableProperty.Create("HasBackButton", typeof(bool), typeof(NavigationPage), true);
        public static readonly BindableProperty TitleViewProperty = BindableProperty.Create("TitleView", typeof(View), typeof(NavigationPage), null);
        internal static readonly BindableProperty CurrentPageProperty = BindableProperty.Create(nameof(CurrentPage), typeof(Page), typeof(NavigationPage), null);

        readonly List<Page> stack = new List<Page>();
        public NavigationPage()
        {
        }

        public NavigationPage(Page root)
        {
            stack.Add(root);
            Adopt(root);
            SetValue(CurrentPageProperty, root);
        }

        public Page CurrentPage
        {
            get { return (Page)GetValue(CurrentPageProperty); }
        }

        public IReadOnlyList<Page> NavigationStack
        {
            get { return stack.ToList(); }
        }

        public Color BarBackgroundColor { get; set; }
        public Color BarTextColor { get; set; }

        public static void SetHasNavigationBar(BindableObject page, bool value)
        {
            page.SetValue(HasNavigationBarProperty, value);
        }

        internal override IEnumerable<Page> ShownChildren
        {
            get
            {
                if (CurrentPage != null)
                {
                    yield return CurrentPage;
                }
            }
        }

        public override IEnumerable<Element> LogicalChildren
        {
            get { return stack.ToList(); }
        }

        void Show(Page page)
        {
            Page old = CurrentPage;
            if (HasAppeared && old != null && old != page)
            {
                old.SendDisappearing();
            }
            SetValue(CurrentPageProperty, page);
            if (HasAppeared && page != null)
            {
                page.SendAppearing();
            }
        }

        public Task PushAsync(Page page)
        {
            return PushAsync(page, true);
        }

        public Task PushAsync(Page page, bool animated)
        {
            if (stack.Contains(page))
            {
                throw new InvalidOperationException("Page must not already have a parent.");
            }
            stack.Add(page);
            Adopt(page);
            Show(page);
            return Task.CompletedTask;
        }

        public Task<Page> PopAsync()
        {
            return PopAsync(true);
        }

        public Task<Page> PopAsync(bool animated)
        {
            if (stack.Count <= 1)
            {
                return Task.FromResult<Page>(null);
            }
            Page popped = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);
            Show(stack[stack.Count - 1]);
            Release(popped);
            return Task.FromResult(popped);
        }

        public Task PopToRootAsync()
        {
            return PopToRootAsync(true);
        }

        public Task PopToRootAsync(bool animated)
        {
            if (stack.Count <= 1)
            {
                return Task.CompletedTask;
            }
            List<Page> removed = stack.Skip(1).ToList();
            stack.RemoveRange(1, stack.Count - 1);
            Show(stack[0]);
            foreach (Page page in removed)
            {
                Release(page);
            }
            return Task.CompletedTask;
        }

        public void InsertPageBefore(Page page, Page before)
        {
            int index = stack.IndexOf(before);
            if (index < 0)
            {
                throw new ArgumentException("before must be a child of the NavigationPage", nameof(before));
            }
            stack.Insert(index, page);
            Adopt(page);
        }

        public void RemovePage(Page page)
        {
            if (page == CurrentPage)
            {
                PopAsync(false);
                return;
            }
            if (stack.Remove(page))
            {
                Release(page);
            }
        }

        protected override bool OnBackButtonPressed()
        {
            if (CurrentPage != null && CurrentPage.SendBackButtonPressed())
            {
                return true;
            }
            if (stack.Count > 1)
            {
                PopAsync();
                return true;
            }
            return base.OnBackButtonPressed();
        }
    }

    public class MasterDetailPage : Page
    {
        public static readonly BindableProperty IsPresentedProperty = BindableProperty.Create(nameof(IsPresented), typeof(bool), typeof(MasterDetailPage), false, BindingMode.OneWay);

        Page master;
        Page detail;

        public Page Master
        {
            get { return master; }
            set { Replace(ref master, value); }
        }

        public Page Detail
        {
            get { return detail; }
            set { Replace(ref detail, value); }
        }

        public bool IsPresented
        {
            get { return (bool)GetValue(IsPresentedProperty); }
            set { SetValue(IsPresentedProperty, value); }
        }

        void Replace(ref Page field, Page value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            Page old = field;
            if (old == value)
            {
                return;
            }
            OnPropertyChanging(propertyName);
            if (HasAppeared && old != null)
            {
                old.SendDisappearing();
            }
            Release(old);
            field = value;
            Adopt(value);
            OnPropertyChanged(propertyName);
            if (HasAppeared && value != null)
            {
                value.SendAppearing();
            }
        }

        internal override IEnumerable<Page> ShownChildren
        {
            get { return new[] { master, detail }.Where(p => p != null); }
        }

        public override IEnumerable<Element> LogicalChildren
        {
            get { return ShownChildren; }
        }

        protected override bool OnBackButtonPressed()
        {
            if (IsPresented)
            {
                if (master != null && master.SendBackButtonPressed())
                {
                    return true;
                }
                IsPresented = false;
                return true;
            }
            if (detail != null && detail.SendBackButtonPressed())
            {
                return true;
            }
            return base.OnBackButtonPressed();
        }
    }

    public abstract class MultiPage<T> : Page where T : Page
    {
        readonly ElementCollection<T> children;
        T currentPage;

        public event EventHandler CurrentPageChanged;

        protected MultiPage()
        {
            children = new ElementCollection<T>(this);
            children.CollectionChanged += (s, e) =>
            {
                if (currentPage == null || !children.Contains(currentPage))
                {
                    CurrentPage = children.FirstOrDefault();
                }
            };
        }

        public IList<T> Children
        {
            get { return children; }
        }

        public T CurrentPage
        {
            get { return currentPage; }
            set
            {
                if (currentPage == value)
                {
                    return;
                }
                OnPropertyChanging();
                T old = currentPage;
                if (HasAppeared && old != null)
                {
                    old.SendDisappearing();
                }
                currentPage = value;
                OnPropertyChanged();
                OnCurrentPageChanged();
                if (HasAppeared && value != null)
                {
                    value.SendAppearing();
                }
            }
        }

        protected virtual void OnCurrentPageChanged()
        {
            CurrentPageChanged?.Invoke(this, EventArgs.Empty);
        }

        internal override IEnumerable<Page> ShownChildren
        {
            get
            {
                if (currentPage != null)
                {
                    yield return currentPage;
                }
            }
        }

        public override IEnumerable<Element> LogicalChildren
        {
            get { return children.ToList(); }
        }

        protected override bool OnBackButtonPressed()
        {
            if (currentPage != null && currentPage.SendBackButtonPressed())
            {
                return true;
            }
            return base.OnBackButtonPressed();
        }
    }

    public class TabbedPage : MultiPage<Page>
    {
    }

    public class MenuItem : Element
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(MenuItem), null);
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(MenuItem), null);
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(MenuItem), null);
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(MenuItem), null);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(MenuItem), true);

        public event EventHandler Clicked;

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public ImageSource IconImageSource
        {
            get { return (ImageSource)GetValue(IconImageSourceProperty); }
            set { SetValue(IconImageSourceProperty, value); }
        }

        public FileImageSource Icon
        {
            get { return IconImageSource as FileImageSource; }
            set { IconImageSource = value; }
        }

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public void Activate()
        {
            if (!IsEnabled)
            {
                return;
            }
            if (Command != null && Command.CanExecute(CommandParameter))
            {
                Command.Execute(CommandParameter);
            }
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ToolbarItem : MenuItem
    {
        public ToolbarItem()
        {
        }

        public ToolbarItem(string name, string icon, Action activated, ToolbarItemOrder order = ToolbarItemOrder.Default, int priority = 0)
        {
            Text = name;
            if (!string.IsNullOrEmpty(icon))
            {
                Icon = icon;
            }
            if (activated != null)
            {
                Clicked += (s, e) => activated();
            }
            Order = order;
            Priority = priority;
        }

        public ToolbarItemOrder Order { get; set; }
        public int Priority { get; set; }
    }
}
