// Stand-in for Xamarin.Forms (INavigation: navigation stack of the nearest NavigationPage and the application's modal stack): headless object model, no rendering.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        void InsertPageBefore(Page page, Page before);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        Task<Page> PopModalAsync();
        Task<Page> PopModalAsync(bool animated);
        Task PopToRootAsync();
        Task PopToRootAsync(bool animated);
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task PushModalAsync(Page page);
        Task PushModalAsync(Page page, bool animated);
        void RemovePage(Page page);
    }

    sealed class NavigationProxy : INavigation
    {
        readonly Element owner;

        public NavigationProxy(Element owner)
        {
            this.owner = owner;
        }

        NavigationPage FindNavigationPage()
        {
            Element element = owner;
            while (element != null)
            {
                if (element is NavigationPage)
                {
                    return (NavigationPage)element;
                }
                element = element.Parent;
            }
            return null;
        }

        NavigationPage Required()
        {
            NavigationPage navigationPage = FindNavigationPage();
            if (navigationPage == null)
            {
                throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
            }
            return navigationPage;
        }

        Application App
        {
            get
            {
                Element element = owner;
                while (element != null && !(element is Application))
                {
                    element = element.Parent;
                }
                return element as Application ?? Application.Current;
            }
        }

        public IReadOnlyList<Page> NavigationStack
        {
            get
            {
                NavigationPage navigationPage = FindNavigationPage();
                if (navigationPage != null)
                {
                    return navigationPage.NavigationStack;
                }
                Page page = owner.FindPage();
                return page == null ? new Page[0] : new[] { page };
            }
        }

        public IReadOnlyList<Page> ModalStack
        {
            get { return App == null ? new Page[0] : App.ModalStack; }
        }

        public void InsertPageBefore(Page page, Page before)
        {
            Required().InsertPageBefore(page, before);
        }

        public Task<Page> PopAsync()
        {
            return Required().PopAsync(true);
        }

        public Task<Page> PopAsync(bool animated)
        {
            return Required().PopAsync(animated);
        }

        public Task<Page> PopModalAsync()
        {
            return Task.FromResult(App.PopModal());
        }

        public Task<Page> PopModalAsync(bool animated)
        {
            return Task.FromResult(App.PopModal());
        }

        public Task PopToRootAsync()
        {
            return Required().PopToRootAsync(true);
        }

        public Task PopToRootAsync(bool animated)
        {
            return Required().PopToRootAsync(animated);
        }

        public Task PushAsync(Page page)
        {
            return Required().PushAsync(page, true);
        }

        public Task PushAsync(Page page, bool animated)
        {
            return Required().PushAsync(page, animated);
        }

        public Task PushModalAsync(Page page)
        {
            App.PushModal(page);
            return Task.CompletedTask;
        }

        public Task PushModalAsync(Page page, bool animated)
        {
            App.PushModal(page);
            return Task.CompletedTask;
        }

        public void RemovePage(Page page)
        {
            Required().RemovePage(page);
        }
    }
}
