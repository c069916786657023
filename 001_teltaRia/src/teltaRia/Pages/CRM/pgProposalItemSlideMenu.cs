/*
 * A right-to-left, full-screen slide panel for a proposal items page switches its content between
 * an item detail view and a product filter view. Callers pass a content type and a transaction to
 * BeforeShow, which stores the transaction so that BeforeHide can turn off its edit mode when the
 * panel closes. A filter change clears the page's search text and reloads its items.
 */
using teltaRia.Core.Objects;
using SlideOverKit;
using Xamarin.Forms;

namespace teltaRia.Pages.CRM
{
    public class pgProposalItemSlideMenu : SlideMenuView
    {
        public SlipItemSlideType slideContentType;
        pgProposalItemDetail itemDetailView;
        pgProductFilter productFilterView;
        pgProposalItems itemPage;

        NSProductTransaction ptransaction;

        /// <summary>
        /// Only the item detail content reports a busy state, and any other type returns false.
        /// </summary>
        public bool IsBusy(SlipItemSlideType type)
        {
            if (type == SlipItemSlideType.ItemDetail)
            {
                return itemDetailView.IsBusy;
            }

            return false;
        }

        public pgProposalItemSlideMenu(pgProposalItems page)
        {
            itemPage = page;
            IsFullScreen = true;
            // The width is set once, to 70 percent of the main page width, so a 400-wide page
            // gives 280.
            WidthRequest = Application.Current.MainPage.Width * 70 / 100;
            MenuOrientations = MenuOrientation.RightToLeft;
            BackgroundColor = Color.White;
            BackgroundViewColor = Color.FromRgba(0, 0, 0, 90);

            itemDetailView = new pgProposalItemDetail(page);
            productFilterView = new pgProductFilter();
            productFilterView.OnFilterChanged += (s, e) =>
            {
                // The search text is cleared before the refresh runs.
                itemPage.searchBar.Text = "";
                itemPage.RefreshItems();
            };
        }

        public void BeforeHide()
        {

            if (ptransaction != null)
            {
                ptransaction.IsInEditMode = false;
            }
        }

        public void BeforeShow(SlipItemSlideType type, NSProductTransaction pd)
        {
            // The transaction is stored even for filter content, so BeforeHide acts on the last
            // one passed, which may be null.
            ptransaction = pd;
            slideContentType = type;


            if (type == SlipItemSlideType.ItemDetail)
            {

                itemDetailView.SetBindingContext(pd);
                Content = itemDetailView;
            }
            else
            {
                // Any type other than ItemDetail shows the filter view.
                Content = productFilterView;
            }
        }

    }
}
