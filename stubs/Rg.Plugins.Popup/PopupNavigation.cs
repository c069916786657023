// Stand-in for Rg.Plugins.Popup (not served): the popup stack above the application's page and modal stacks.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Contracts
{
    public interface IPopupNavigation
    {
        IReadOnlyList<PopupPage> PopupStack { get; }
        Task PushAsync(PopupPage page, bool animate = true);
        Task PopAsync(bool animate = true);
        Task PopAllAsync(bool animate = true);
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        static readonly IPopupNavigation instance = new PopupNavigationImpl();

        public static IPopupNavigation Instance
        {
            get { return instance; }
        }

        // The phone's back key while a popup is on top: the popup may keep itself (OnBackButtonPressed true), else it closes.
        // Returns false when no popup is shown (the back key then goes to the pages).
        public static bool SendBackButtonPressed()
        {
            PopupNavigationImpl navigation = (PopupNavigationImpl)instance;
            PopupPage top = navigation.PopupStack.LastOrDefault();
            if (top == null)
            {
                return false;
            }
            if (!top.SendBackButtonPressed())
            {
                navigation.RemoveAsync(top).Wait();
            }
            return true;
        }
    }

    sealed class PopupNavigationImpl : IPopupNavigation
    {
        readonly List<PopupPage> stack = new List<PopupPage>();

        public IReadOnlyList<PopupPage> PopupStack
        {
            get
            {
                lock (stack)
                {
                    return stack.ToList();
                }
            }
        }

        // The page the popup opens over (its parent, so that its Navigation reaches the NavigationPage below).
        static Page ShownPage()
        {
            Application application = Application.Current;
            if (application == null)
            {
                return null;
            }
            Page page = application.ModalStack.LastOrDefault() ?? application.MainPage;
            while (true)
            {
                if (page is MasterDetailPage && ((MasterDetailPage)page).Detail != null)
                {
                    page = ((MasterDetailPage)page).Detail;
                }
                else if (page is NavigationPage && ((NavigationPage)page).CurrentPage != null)
                {
                    page = ((NavigationPage)page).CurrentPage;
                }
                else if (page is MultiPage<Page> && ((MultiPage<Page>)page).CurrentPage != null)
                {
                    page = ((MultiPage<Page>)page).CurrentPage;
                }
                else
                {
                    return page;
                }
            }
        }

        public async Task PushAsync(PopupPage page, bool animate = true)
        {
            await Task.CompletedTask;
            lock (stack)
            {
                if (stack.Contains(page))
                {
                    throw new System.InvalidOperationException("The page has been pushed already. Pop or remove the page before to push it again");
                }
                stack.Add(page);
            }
            if (page.Parent == null)
            {
                page.Parent = ShownPage();
            }
            page.SendAppearing();
        }

        public async Task PopAsync(bool animate = true)
        {
            PopupPage top = PopupStack.LastOrDefault();
            if (top == null)
            {
                throw new System.IndexOutOfRangeException("No Page in PopupStack");
            }
            await RemoveAsync(top);
        }

        public async Task PopAllAsync(bool animate = true)
        {
            List<PopupPage> pages = PopupStack.ToList();
            if (pages.Count == 0)
            {
                throw new System.IndexOutOfRangeException("No Page in PopupStack");
            }
            for (int i = pages.Count - 1; i >= 0; i--)
            {
                await RemoveAsync(pages[i]);
            }
        }

        internal Task RemoveAsync(PopupPage page)
        {
            lock (stack)
            {
                if (!stack.Remove(page))
                {
                    return Task.CompletedTask;
                }
            }
            page.SendDisappearing();
            page.Parent = null;
            return Task.CompletedTask;
        }
    }
}
