using teltaRia.Core.Objects;
using SlideOverKit;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public class pgSlipItemSlideMenu : SlideMenuView
    {
        public SlipItemSlideType slideContentType;
        pgSlipItemDetail itemDetailView;
        pgProductFilter productFilterView;
        pgSlipItems itemPage;
        NSProductTransaction ptransaction;

        public bool IsBusy(SlipItemSlideType type)
        {
            return (type == SlipItemSlideType.Detail && itemDetailView.IsBusy);
        }

        public pgSlipItemSlideMenu(pgSlipItems page)
        {
            itemPage = page;
            IsFullScreen = true;
            WidthRequest = Application.Current.MainPage.Width * 70 / 100;
            MenuOrientations = MenuOrientation.BottomToTop;
            BackgroundColor = Color.White;
            BackgroundViewColor = Color.FromRgba(0,0,0,90);

            itemDetailView = new pgSlipItemDetail(page);
            productFilterView = new pgProductFilter();
            productFilterView.OnFilterChanged += (s, e) =>
            {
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
            ptransaction = pd;
            slideContentType = type;
            if (type == SlipItemSlideType.Detail)
            {
                this.itemDetailView.ChangeVATFlag();
                this.itemDetailView.SetBindingContext(pd);

                Content = this.itemDetailView;
            }
            else
            {
                Content = this.productFilterView;
            }
        }


    }
}
