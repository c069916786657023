/*
 * Shows a full-screen panel that slides up from the bottom over the slip item page, holding either
 * the detail editor for one product transaction or the product filter. BeforeShow picks the
 * content and remembers the transaction. BeforeHide turns that transaction's edit mode off. Any
 * filter change clears the page's search text and reloads its items.
 */
using teltaRia.Core;
using teltaRia.Core.Objects;
using SlideOverKit;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public class pgWMSSlipItemSlideMenu : SlideMenuView
    {
        public SlipItemSlideType slideContentType;
        private pgWMSSlipItemDetail itemDetailView;
        private pgProductFilter productFilterView;
        private pgWMSSlipItems itemPage;
        private NSProductTransaction ptransaction;

        public bool IsBusy(SlipItemSlideType type)
        {
            // Only Detail content can report busy. For any other type the && stops early, so the
            // detail view's IsBusy is never read.
            var x = type == SlipItemSlideType.Detail && itemDetailView.IsBusy;
            return x;
        }

        public pgWMSSlipItemSlideMenu(pgWMSSlipItems page) : base()
        {
            itemPage = page;
            this.IsFullScreen = true;
            // The width is computed once, at construction: a 400-wide main page gives 400 * 70 /
            // 100 = 280.
            WidthRequest = Application.Current.MainPage.Width * 70 / 100;
            MenuOrientations = MenuOrientation.BottomToTop;
            BackgroundColor = Color.White;
            BackgroundViewColor = Color.FromRgba(0, 0, 0, 90);
            itemDetailView = new pgWMSSlipItemDetail(page);
            productFilterView = new pgProductFilter();

            productFilterView.OnFilterChanged += (s, e) =>
            {
                this.itemPage.searchBar.Text = "";
                this.itemPage.RefreshItems();
            };
        }

        public void BeforeHide()
        {
            // The null check covers hiding before any BeforeShow call has stored a transaction.
            if(ptransaction!=null)
                this.ptransaction.IsInEditMode = false;
        }

        public void BeforeShow(SlipItemSlideType type, NSProductTransaction pd)
        {
            ptransaction = pd;
            this.slideContentType = type;
            if (type == SlipItemSlideType.Detail)
            {
                itemDetailView.SetBindingContext(pd);
                Content = itemDetailView;
            }
            else
                Content = productFilterView;
        }
    }
}
