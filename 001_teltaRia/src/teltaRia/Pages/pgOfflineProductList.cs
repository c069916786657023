/*
 * A product picker page that lists rows from the local Product table and returns the one the user
 * taps. The query is filtered by the current company, by the SQL fragment passed to the
 * constructor, and by the search text. Handlers are attached in OnAppearing and detached in
 * OnDisappearing. RefreshItems reloads the list whenever the page appears, a search is submitted,
 * the search text is cleared or RefreshPage is called. It clears the list, shows the busy overlay,
 * awaits PopulateListAsync, then binds the rebuilt itmList. A tapped row is looked up by id,
 * stored in Application.Current.Properties["PRODUCTLIST"] and the page is popped.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Xamarin.Forms;
using Xamarin.Essentials;
using mobileNSCoreLib.Objects;
using Plugin.Geolocator;
using teltaRia.Core;
using teltaRia.Core.Helpers;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Core.UI;
using teltaRia.Resx;
using teltaRia.Templates.ListTemplates;
using SlideOverKit;
using TK.CustomMap;
using DLToolkit.Forms.Controls;

namespace teltaRia.Pages
{
    public class pgOfflineProductList : MenuContainerPage, mobileNSCoreLib.Paging.INSPage
    {
        /// <summary>
        /// Row layout for the list: a title label on the left, then a right-hand group with A1
        /// stretched and A2 aligned to the end.
        /// </summary>
        public class CustListItemTemplate : ViewCell
        {
            public CustListItemTemplate()
            {
                //global label
                var info = new Label { TextColor = Colors.DarkGray, FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Middle) };
                var dis = new Label { TextColor = Colors.LightGray, FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Small), HorizontalOptions = LayoutOptions.FillAndExpand, FontAttributes = FontAttributes.Bold };
                var time = new Label { FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Small), HorizontalOptions = LayoutOptions.End, HorizontalTextAlignment = TextAlignment.End };

                // Bindings resolve against each row's npRouteListItem. PopulateListAsync sets A1
                // and A2 to empty strings, so only the title shows text.
                info.SetBinding(Label.TextProperty, "Title");
                info.SetBinding(Label.FontAttributesProperty, "TitleFontAttribute");
                dis.SetBinding(Label.TextProperty, "A1");
                time.SetBinding(Label.TextProperty, "A2");

                var stackContent = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = {
                        info,
                        new StackLayout {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding = new Thickness(0, 0, 6, 0),
                            Children={dis,time}
                        }
                    }
                };
                var frame = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(6, 6, 6, 6),
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 12,
                    Children = { stackContent }
                };

                View = frame;
            }
            private void OnNotifyTap(object sender, EventArgs args)
            {
            }
        }

        //That_s the constant of the names of the icons
        private const string ic_search_light = "ic_action_light_search.png";
        /// <summary>
        /// TbSearch_Clicked swaps the toggle icon between this name and ic_search_light.
        /// </summary>
        private const string ic_search = "ic_action_search.png";
        private const string ic_more = "ic_action_more_vert.png";

        //and the controls of the page
        SearchBar searchBar;
        ListView lstCustomer;
        ToolbarItem tbSearch;
        StackLayout stackind;
        ActivityIndicator indicator;
        bool _all = false;
        /// <summary>
        /// Raw SQL appended directly after the company condition in the where clause. It must be
        /// empty or a valid continuation such as " and ...".
        /// </summary>
        string _criteria = "";

        //and the list that is used to populate the list
        List<npRouteListItem> itmList = new List<npRouteListItem>();

        public pgOfflineProductList(string criteria)
        {
            _criteria = criteria;
            ConstructUI();
        }

        private void ConstructUI()
        {
            if (AppVALVIVIO.IsDebugMode) ;

            // Records an open entry in the system log each time the page is built.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Startup, null, AppLocalization.LBL_CUSTOMERLIST, null, null);

            Title = AppLocalization.LBL_PRODUCTS;


            //We construct our content page here
            indicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };

            // SearchCommand runs when the user submits the search, so typing alone does not reload
            // the list.
            searchBar = new SearchBar
            {
                Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                IsVisible = true,
                SearchCommand = new Command(() =>
                {
                    RefreshItems();
                }),
            };

            if (Device.RuntimePlatform == Device.Android)
            {
                searchBar.HeightRequest = 40;
            }

            // With RecycleElement, cells are reused while scrolling. Because HasUnevenRows is
            // false, every row uses the fixed 66 height.
            lstCustomer = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(CustListItemTemplate)),
                HasUnevenRows = false,
                RowHeight = 66,
            };

            var stakdk = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { searchBar, lstCustomer }
            };

            // Busy overlay placed above the content. FromRgba with ints uses a 0–255 scale, so an
            // alpha of 10 is about 4% opaque black.
            stackind = new StackLayout { IsVisible = false, BackgroundColor = Color.FromRgba(0, 0, 0, 10), Children = { indicator } };


            // With AbsoluteLayoutFlags.All, the bounds are proportional. A width and height of 1.0
            // fill the parent, and since x = (parentWidth − width) × 1.0 = 0, the position
            // fraction has no effect.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1.0, 1.0, 1.0, 1.0));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(stakdk, new Rectangle(1.0, 1.0, 1.0, 1.0));
            AbsoluteLayout.SetLayoutFlags(stakdk, AbsoluteLayoutFlags.All);

            var absoluteLayout = new AbsoluteLayout();
            absoluteLayout.Children.Add(stakdk);
            // Added after stakdk, so the overlay is drawn on top of the search bar and list.
            absoluteLayout.Children.Add(stackind);

            // Composite layout as content
            Content = new RelativeLayout
            {
                Children =
                {
                    {
                        // Fills parent
                        absoluteLayout,
                        Constraint.RelativeToParent ((parent) => parent.X),
                        Constraint.RelativeToParent ((parent) => parent.Y),
                        Constraint.RelativeToParent ((parent) => parent.Width),
                        Constraint.RelativeToParent ((parent) => parent.Height)
                    }
                }
            };

            //...and the toolbaritems.  First the Search bar toogle button
            tbSearch = new ToolbarItem { Icon = ic_search_light, Priority = 3, Order = ToolbarItemOrder.Primary };
            // Its Clicked handler is attached in OnAppearing, not here.
            ToolbarItems.Add(tbSearch);

            //What is more is also related with iOS platform.  Please check the Platform specific variations and
            //search for google "visual studio code gotchas" to find more info / especially look for toolbar item placement or ordering
            if (Device.RuntimePlatform != Device.iOS)
            {
                // Secondary overflow item on non-iOS platforms. It has no Clicked handler.
                ToolbarItems.Add(new ToolbarItem { Icon = ic_more, Priority = 10, Order = ToolbarItemOrder.Secondary });
            }

            if (AppVALVIVIO.IsDebugMode) ;
        }



        #region Get Database Items // Fetch

        /// <summary>
        /// Folds Turkish capitals to ASCII and doubles apostrophes for the SQL literal. For
        /// example, "şeker" becomes "ŞEKER", then "SEKER", and "o'ne" becomes "O''NE".
        /// searchBar.Text must be non-null, and the caller checks this.
        /// </summary>
        private string GetSearchSqlText()
        {
            return searchBar.Text.ToUpper().Replace("İ", "I").Replace("Ş", "S").Replace("Ğ", "G")
                        .Replace("Ç", "C").Replace("Ü", "U").Replace("Ö", "O").Replace("'", "''");
        }

        /// <summary>
        /// Because of ConfigureAwait(false), the query may run off the UI thread. RefreshItems
        /// resumes on its own context before touching the list view.
        /// </summary>
        async Task PopulateListAsync()
        {
            //we make a little delay and get our list from database service
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
            var list = new List<npRouteListItem>();

            if (AppVALVIVIO.IsDebugMode) ;

            string w = "";
            // Both sides are folded to match. A Name of "Şeker" becomes "seker" through Replace,
            // then "SEKER" through UPPER, so the pattern '%SEKER%' matches. The Code column is
            // only upper-cased.
            if (!String.IsNullOrEmpty(searchBar.Text))
            {
                //using UPPER SQL Fnc. for case-insensitive comparison.
                w = String.Format(@" and (UPPER((Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Name, 'Ü', 'u'), 'ü', 'u'), 'Ğ', 'g'), 'ğ', 'g'), 'Ş', 's'), 'ş', 's'), 'ı', 'I'), 'İ', 'I'), 'Ö', 'o'), 'ö', 'o'), 'Ç', 'c'), 'ç', 'c'))) Like '%{0}%' or UPPER(Code) Like '%{0}%') ", GetSearchSqlText());
            }

            // The company comes from the "ACMP" property. If it is missing or not an NSCompany,
            // this throws, and RefreshItems catches the exception.
            var _comp = (int)(Application.Current.Properties["ACMP"] as NSCompany).OID;
            // Produces "select OID,Code, Name from Product where (Company is null or Company = N)
            // <criteria> <search>", so company-less products always pass the company test.
            string sql = String.Format(@"select OID,Code, Name from Product where (Company is null or Company = {0}) " + _criteria + " " + w, _comp);

            using (var dr = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                while (dr.Read())
                {
                    // Title holds "code,name", built from columns 1 and 2. OId holds column 0.
                    list.Add(new npRouteListItem
                    {
                        OId = Convert.ToInt32(dr.GetValueInt32(0)),
                        Title = dr.GetValueString(1) + "," + dr.GetValueString(2), // code,name
                        A1 = "",
                        A2= "",
                        A3= "",
                    });

                }
            }
            // Swapped in only after all rows are read, so a failed query leaves the previous list
            // in itmList.
            itmList = list;

                if (AppVALVIVIO.IsDebugMode) ;
        }

        /// <summary>
        /// Being async void, it catches everything itself; the catch block reports load errors
        /// through OnNotify and the system log.
        /// </summary>
        async void RefreshItems()
        {
            //...this is to prevent the unnecessary layout updates while the data is about to load
            lstCustomer.ItemsSource = null;


            if (AppVALVIVIO.IsDebugMode) ;

            //Start the activity Indicator..
            stackind.IsVisible = true;
            indicator.IsRunning = true;

            //populate the list through PopulateListAsync ...
            try
            {
                await PopulateListAsync();


                //Assign the prepared list to the listview's source
                lstCustomer.ItemsSource = itmList;

                    if (AppVALVIVIO.IsDebugMode) ;
            }
            catch (Exception ex)
            {
                // Shows the exception message to the user, while the log entry carries only the
                // localized labels.
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = $"{AppLocalization.LBL_ERRWHLPOP} - {ex.Message}" });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Startup, null, AppLocalization.LBL_CUSTOMERLIST + "=>" + AppLocalization.LBL_ERRWHLPOP, null, null);
            }

            //and deactivate the indicator.
            stackind.IsVisible = false;
            // Reached on both success and failure, so the overlay never stays visible after a load
            // attempt.
            indicator.IsRunning = false;

            if (AppVALVIVIO.IsDebugMode) System.Diagnostics.Debug.WriteLine("pgCustomers[RefreshItems]: Deactivated indicator");
        }

        #endregion


        #region Event Handlers

        private void TbSearch_Clicked(object sender, EventArgs e)
        {
            if (AppVALVIVIO.IsDebugMode) ;

            // The item is removed and re-added around the icon change so the toolbar is rebuilt
            // with the new icon.
            ToolbarItems.Remove(tbSearch);
            // Switches between the light and normal search icons on each click.
            tbSearch.Icon = Xamarin.Forms.ImageSource.FromFile(tbSearch.Icon == ic_search ? ic_search_light : ic_search) as FileImageSource;
            searchBar.IsVisible = !searchBar.IsVisible;
            // Focus follows the toggled visibility, opening or closing the keyboard with the
            // search bar.
            if (searchBar.IsVisible) { searchBar.Focus(); } else { searchBar.Unfocus(); }
            ToolbarItems.Add(tbSearch);
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Reloads only when non-empty text becomes empty. Clearing the search restores the
            // full list, while other edits wait for a submit.
            if (e.NewTextValue == string.Empty && e.OldTextValue != "")
            {
                RefreshItems();
            }
        }

        /// <summary>
        /// The result is handed back through application properties rather than a return value. The
        /// calling page reads "PRODUCTLIST" after this page is popped.
        /// </summary>
        private async void LstCustomer_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (AppVALVIVIO.IsDebugMode) ;

            if (lstCustomer.SelectedItem != null)
            {
                // OId is the Product OID read in PopulateListAsync. GetProduct loads the product
                // record by that id.
                int _itemId = (lstCustomer.SelectedItem as npRouteListItem).OId;

                // assign selected product
                npIDName _product=AppVALVIVIO.odService.GetProduct(_itemId);
                Application.Current.Properties["PRODUCTLIST"] = _product;

                // Popping closes the picker once the product is stored.
                await Navigation.PopAsync();
            }
        }
        #endregion

        #region Lifecicle
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (AppVALVIVIO.IsDebugMode) ;

            // Warns when local data needs a sync, but still loads the offline list.
            if (AppVALVIVIO.CheckSyncIsNeeded())
            {
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_UPDATEDATA });
            }

            // These subscriptions pair with the removals in OnDisappearing. Delegates compare
            // equal by target and method, so the new delegates there remove these, and handlers do
            // not pile up across repeated appearances.
            tbSearch.Clicked += new EventHandler(TbSearch_Clicked);
            searchBar.TextChanged += new EventHandler<TextChangedEventArgs>(SearchBar_TextChanged);

            //Event Handlers

            lstCustomer.ItemSelected += new EventHandler<SelectedItemChangedEventArgs>(LstCustomer_ItemSelected);

            //Refreshing the data items
            RefreshItems();

            if (AppVALVIVIO.IsDebugMode) ;

            // Forces a full collection right after starting the reload.
            GC.Collect(GC.MaxGeneration);
        }

        protected override void OnDisappearing()
        {
            if (AppVALVIVIO.IsDebugMode) ;

            tbSearch.Clicked -= new EventHandler(TbSearch_Clicked);
            searchBar.TextChanged -= new EventHandler<TextChangedEventArgs>(SearchBar_TextChanged);

            lstCustomer.ItemSelected -= new EventHandler<SelectedItemChangedEventArgs>(LstCustomer_ItemSelected);

            base.OnDisappearing();
        }
        /// <summary>
        /// Forwards notifications to the running NSApplication. The cast assumes
        /// Application.Current is of that type.
        /// </summary>
        public void OnNotify(NSNotify nSNotify)
        {
            (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(nSNotify);

        }

        /// <summary>
        /// Part of the INSPage contract. It lets outside code trigger the same reload as appearing.
        /// </summary>
        public void RefreshPage()
        {
            RefreshItems();
        }
        #endregion
    }
}
