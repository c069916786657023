using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using teltaRia.Resx;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Db;

namespace teltaRia.Pages
{
    public class pgConditionList : ContentPage, INSPage
    {
        #region constructor & contructui

        private const string ic_search_light = "ic_action_light_search.png";
        private const string ic_search = "ic_action_search.png";

        private StackLayout stackind;
        private ActivityIndicator indicator;
        private ToolbarItem tbSearch;
        private SearchBar searchBar;
        private ListView lst;

        private NSCurrAcc currentAccount;

        public pgConditionList(NSCurrAcc currAcc)
        {
            currentAccount = currAcc;
            ConstructUI();
        }

        public void ConstructUI()
        {
#if (DEBUG_MODE)
            Console.WriteLine(AppLocalization.LBL_SSFALOG + " | " + AppLocalization.LBL_ENTERINGRTN + ": " + System.Reflection.MethodInfo.GetCurrentMethod().Name);
#endif
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Reports, null, AppLocalization.LBL_AVAILABLECONDITIONS);
            Title = AppLocalization.LBL_AVAILABLECONDITIONS;

            indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false,
            };

            searchBar = new SearchBar
            {
                Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                IsVisible = false // not default
            };

            lst = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
            };

            var lstsl = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = { searchBar, lst },
            };

            stackind = new StackLayout
            {
                BackgroundColor = Color.FromRgba(0, 0, 0, 10),
                IsVisible = false,
                Children = { indicator },
            };

            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1f, 1f, 1f, 1f));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(lstsl, new Rectangle(1f, 1f, 1f, 1f));
            AbsoluteLayout.SetLayoutFlags(lstsl, AbsoluteLayoutFlags.All);

            Content = new AbsoluteLayout { Children = { lstsl, stackind } };

            tbSearch = new ToolbarItem
            {
                Icon = ic_search_light,
                Priority = 3,
                Order = ToolbarItemOrder.Primary,
            };

            ToolbarItems.Add(tbSearch);

#if (DEBUG_MODE)
            Console.WriteLine(AppLocalization.LBL_SSFALOG + " | " + AppLocalization.LBL_EXITINGRTN + ": " + System.Reflection.MethodInfo.GetCurrentMethod().Name);
#endif
        }

        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            string text = searchBar.Text;
            lst.ItemsSource = data.Where(x => string.IsNullOrEmpty(text) || x.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        private async Task PopulateListAsync()
        {
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

#if (DEBUG_MODE)
            Console.WriteLine(AppLocalization.LBL_SSFALOG + " | " + AppLocalization.LBL_ENTERINGRTN + ": " + System.Reflection.MethodInfo.GetCurrentMethod().Name);
#endif
            string strQuery = string.Format("select d.Code, d.Name from Discount d " +
                " where (d.Company is null or d.Company = {0}) and d.StartDate <= '{1}' and d.EndDate >= '{1}' and d.IsSet = 0" +
                "    and (d.IsAllCurrAccs = 1 or d.OID in (select Discount from DisCur c where c.Discount = d.OID and c.CurrAcc = {3} )) " +
                " order by d.ObjectRecordType, d.DiscountPriority, d.Priority",
                (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID, String.Format("{0:yyyy-MM-dd}", DateTime.Today),
                (Xamarin.Forms.Application.Current.Properties["ABCH"] as NSBranch).OID, currentAccount.OID);

            var items = new List<ListData>();
            using (var dr = AppVALVIVIO.dbService.database.CreateQuery(strQuery))
            {
                while (dr.Read())
                {
                    items.Add(new ListData
                    {
                        Name = Convert.ToString(dr.GetValueString(0)) + "," + Convert.ToString(dr.GetValueString(1)),
                    });
                }
            }
            data = items;

#if (DEBUG_MODE)
            Console.WriteLine(AppLocalization.LBL_SSFALOG + " | " + AppLocalization.LBL_EXITINGRTN + ": " + System.Reflection.MethodInfo.GetCurrentMethod().Name);
#endif
        }

        class ListData
        {
            public string Name { get; set; }
        }

        public class ItemTemplate : ViewCell
        {
            public ItemTemplate()
            {
                Label lblname = new Label();
                lblname.SetBinding(Label.TextProperty, "Name");

                View = lblname;
            }
        }

        private List<ListData> data = new List<ListData>();

        public async void RefreshItems()
        {
#if (DEBUG_MODE)
            Console.WriteLine(AppLocalization.LBL_SSFALOG + " | " + AppLocalization.LBL_ENTERINGRTN + ": " + System.Reflection.MethodInfo.GetCurrentMethod().Name);
#endif
            stackind.IsVisible = true;
            indicator.IsRunning = true;

            try
            {
                await PopulateListAsync();

#if (DEBUG_MODE)
                Console.WriteLine(AppLocalization.LBL_SSFALOG + " | " + AppLocalization.LBL_ENTERINGRTN + ": " + System.Reflection.MethodInfo.GetCurrentMethod().Name);
#endif
                ApplyFilter();

            }
            catch (Exception ex)
            {
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Reports, null, AppLocalization.LBL_AVAILABLECONDITIONS + "=>" + AppLocalization.LBL_ERRWHLPOP);
            }

            stackind.IsVisible = false;
            indicator.IsRunning = false;

#if (DEBUG_MODE)
            Console.WriteLine(AppLocalization.LBL_SSFALOG + " | " + AppLocalization.LBL_EXITINGRTN + ": " + System.Reflection.MethodInfo.GetCurrentMethod().Name);
#endif
        }

        void TbSearch_Clicked(object sender, EventArgs e)
        {
#if (DEBUG_MODE)
            Console.WriteLine(AppLocalization.LBL_SSFALOG + " | " + AppLocalization.LBL_ENTERINGRTN + ": " + System.Reflection.MethodInfo.GetCurrentMethod().Name);
#endif
            ToolbarItems.Remove(tbSearch);
            tbSearch.Icon = ImageSource.FromFile((string)tbSearch.Icon == ic_search ? ic_search_light : ic_search) as FileImageSource;
            searchBar.IsVisible = !searchBar.IsVisible;
            ToolbarItems.Add(tbSearch);
        }

        #endregion constructor & contructui

        #region page overrides

        protected override void OnAppearing()
        {
            base.OnAppearing();

#if (DEBUG_MODE)
            Console.WriteLine(AppLocalization.LBL_SSFALOG + " | " + AppLocalization.LBL_ENTERINGRTN + ": " + System.Reflection.MethodInfo.GetCurrentMethod().Name);
#endif
            tbSearch.Clicked += TbSearch_Clicked;

            searchBar.TextChanged += SearchBar_TextChanged;

            RefreshItems();

#if (DEBUG_MODE)
            Console.WriteLine(AppLocalization.LBL_SSFALOG + " | " + AppLocalization.LBL_EXITINGRTN + ": " + System.Reflection.MethodInfo.GetCurrentMethod().Name);
#endif
        }

        protected override void OnDisappearing()
        {
            tbSearch.Clicked -= TbSearch_Clicked;

            searchBar.TextChanged -= SearchBar_TextChanged;

            base.OnDisappearing();
        }

        #endregion page overrides

        #region interface INSPage

        public void OnNotify(NSNotify data) { (Application.Current as NSApplication).OnNotify(data); }
        public void RefreshPage() { }

        #endregion interface INSPage
    }
}
