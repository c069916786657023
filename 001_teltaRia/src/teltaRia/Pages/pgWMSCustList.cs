/*
 * Lets the user search accounts by typed text, shows the matches in a list, and on a tap stores
 * the chosen account in the application properties before returning to the previous page.
 * OnAppearing wires the toolbar, search bar and list handlers and runs RefreshItems, which the
 * search command, clearing the search text and RefreshPage also call. RefreshItems shows a loading
 * overlay, awaits PopulateListAsync to rebuild the shared itmList field from the search text, and
 * then binds that list to the ListView. OnDisappearing removes the handlers OnAppearing added, so
 * the two must stay paired.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using teltaRia.Templates.ListTemplates;
using Rg.Plugins.Popup.Services;
using SlideOverKit;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public class pgWMSCustList : MenuContainerPage, mobileNSCoreLib.Paging.INSPage
    {
        const string ic_search_light = "ic_action_light_search.png";
        const string ic_search = "ic_action_search.png";
        const string ic_more = "ic_action_more_vert.png";

        /// <summary>
        /// Rebuilt as a new instance by each PopulateListAsync call and then handed to the
        /// ListView, so the page and the list always share the most recent result set.
        /// </summary>
        List<npRouteListItem> itmList = new List<npRouteListItem>();

        SearchBar searchBar;
        ListView lstCustomer;
        ToolbarItem tbSearch;
        StackLayout stackind;
        ActivityIndicator indicator;
        /// <summary>
        /// Chooses where a selected account is stored: false writes the "CST" property, true writes
        /// "CST2".
        /// </summary>
        bool _isSecond = false;
        public pgWMSCustList()
        {
            ConstructUI();
        }

        /// <summary>
        /// Passing true makes a selection fill the "CST2" slot rather than "CST", so the page can
        /// be used to pick a second account.
        /// </summary>
        public pgWMSCustList(bool isSecond)
        {
            _isSecond = isSecond;
            ConstructUI();
        }

        void ConstructUI()
        {
            #region [SETTINGS]
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString(AppCore.DateTimeFormat) + "=>pgSFA_RouteCustomerListrequestlist=>Starting...");
            #endregion [SETTINGS]
            // Records a page-open system log entry as soon as the page is built, before any data
            // is loaded.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Startup, null, AppLocalization.LBL_CUSTOMERLIST);

            #region [pgSettup]
            Title = AppLocalization.LBL_CUSTOMERLIST;
            #endregion [pgSettup]


            #region [Indicator]
            indicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };
            #endregion [Indicator]

            // The search command (the keyboard search action) starts a refresh with whatever text
            // is in the bar at that moment.
            searchBar = new SearchBar
            {
                Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                IsVisible = true,
                SearchCommand = new Command(() =>
                {
                    RefreshItems();
                })
            };

            if (Device.RuntimePlatform == Device.Android) searchBar.HeightRequest = 40;

            #region [List view]
            // RecycleElement reuses row cells as the list scrolls, so CustListItemTemplate gets
            // every value through bindings rather than per-item setup.
            lstCustomer = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(CustListItemTemplate)),

            };
            #endregion [List view]

            var stackLayout = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { searchBar, lstCustomer }
            };


            #region [MainContent]

            // Loading overlay that RefreshItems shows while data is fetched; it starts hidden.
            stackind = new StackLayout() { IsVisible = false, BackgroundColor = Color.FromRgba(0, 0, 0, 10), Children = { indicator } };
            // With AbsoluteLayoutFlags.All the rectangle is proportional, so (1,1,1,1) makes the
            // overlay fill the whole AbsoluteLayout.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);


            AbsoluteLayout.SetLayoutBounds(stackLayout, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackLayout, AbsoluteLayoutFlags.All);

            // stackind is added after stackLayout, so while visible it is drawn over the search
            // bar and list.
            AbsoluteLayout absoluteLayout = new AbsoluteLayout
            {
                Children = { stackLayout, stackind }
            };

            // The RelativeLayout constraints size the AbsoluteLayout to the parent's width and
            // height.
            Content = new RelativeLayout
            {
                Children =
                {
                    {
                        absoluteLayout,
                        Constraint.RelativeToParent (parent =>
                        {
                            return parent.X;
                        }),
                        Constraint.RelativeToParent (parent =>
                        {
                            return parent.Y;
                        }),
                        Constraint.RelativeToParent (parent =>
                        {
                            return parent.Width;
                        }),
                        Constraint.RelativeToParent (parent =>
                        {
                            return parent.Height;
                        })
                    }
                }
            };
            #endregion [MainContent]

            #region[TOOLBAR]


            // Starts with the light search icon; TbSearch_Clicked swaps it between the two search
            // images.
            tbSearch = new ToolbarItem
            {
                Icon = ic_search_light,
                Priority = 3,
                Order = ToolbarItemOrder.Primary
            };
            ToolbarItems.Add(tbSearch);

            // The secondary "more" item is only added on platforms other than iOS.
            if (Device.RuntimePlatform != Device.iOS)
            {
                ToolbarItems.Add(new ToolbarItem
                {
                    Icon = ic_more,
                    Priority = 10,
                    Order = ToolbarItemOrder.Secondary
                });
            }

            #endregion [TOOLBAR]

            #region [SETTINGS]
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString(AppCore.DateTimeFormat) + "=>pgSFA_RouteCustomerListrequestlist=>End...");
            #endregion [SETTINGS]
        }

        /// <summary>
        /// Clears the results and queries accounts only when the search text has three or more
        /// characters. For example "ab" yields an empty list and "abc" calls
        /// WMS_GetCurrAccList("abc"); empty or null text also yields an empty list, which is how
        /// clearing the search empties the list.
        /// </summary>
        private async Task PopulateListAsync()
        {
            #region [SETTINGS]
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString(AppCore.DateTimeFormat) + "=>PopulateListAsync=>Starting...");
            #endregion [SETTINGS]
            // The short delay comes before the synchronous service call, and ConfigureAwait(false)
            // means the rest of the method need not resume on the calling context.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            itmList = new List<npRouteListItem>();

            if (!string.IsNullOrEmpty(searchBar.Text) && searchBar.Text.Length > 2)
            {
                List<NSCodeNameObject> repList = AppVALVIVIO.restServiceManager.WMS_GetCurrAccList(searchBar.Text);

                if (repList != null)
                    foreach (var k in repList)
                    {
                        // Each match becomes a row whose Title joins code and name with a comma,
                        // so code "C01" and name "North" show as "C01,North". A non-numeric OID
                        // makes Convert.ToInt32 throw, and the exception reaches the catch in
                        // RefreshItems.
                        itmList.Add(new npRouteListItem { OId = Convert.ToInt32(k.OID), Title = k.Code + "," + k.Name });
                    }

            }
            #region [SETTINGS]
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString(AppCore.DateTimeFormat) + "=>PopulateListAsync=>Ending...");
            #endregion [SETTINGS]
        }
        /// <summary>
        /// async void because it is started from event handlers and commands. Any exception while
        /// fetching or binding is reported to the user and logged instead of being thrown, and the
        /// overlay is hidden in both cases.
        /// </summary>
        private async void RefreshItems()
        {
            #region [SETTINGS]
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString(AppCore.DateTimeFormat) + "=>RefreshItems=>Starting...");
            #endregion [SETTINGS]


            stackind.IsVisible = true;

            indicator.IsRunning = true;

            try
            {

                await PopulateListAsync();

                #region [SETTINGS]
                if (AppVALVIVIO.IsDebugMode)
                    System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString(AppCore.DateTimeFormat) + "=>RefreshItems=>itemsource setting...");
                #endregion [SETTINGS]

                // Clearing ItemsSource first and then assigning the new list makes the ListView
                // drop the old rows before it binds the new result set.
                lstCustomer.ItemsSource = null;

                lstCustomer.ItemsSource = itmList;

            }
            catch (Exception ex)
            {
                OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Startup, null, AppLocalization.LBL_CUSTOMERLIST + "=>" + AppLocalization.LBL_ERRWHLPOP);
            }
            // These steps sit after the try/catch, so the overlay and spinner are turned off on
            // success and on error alike.
            stackind.IsVisible = false;

            indicator.IsRunning = false;
            #region [SETTINGS]
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString(AppCore.DateTimeFormat) + "=>RefreshItems=>Ending...");
            #endregion [SETTINGS]
        }

        /// <summary>
        /// Shows or hides the search bar and switches the toolbar icon to match. The search bar
        /// starts visible, so the first click hides it and changes the icon from the light image to
        /// the regular one.
        /// </summary>
        private void TbSearch_Clicked(object sender, EventArgs e)
        {
            #region [SETTINGS]
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString(AppCore.DateTimeFormat) + "=>TbSearch_Clicked=>Starting...");
            #endregion [SETTINGS]
            // The item is removed and added again around the icon change so the toolbar shows the
            // new icon.
            ToolbarItems.Remove(tbSearch);

            tbSearch.Icon = ImageSource.FromFile(((FileImageSource)tbSearch.Icon) == ic_search ? ic_search_light : ic_search) as FileImageSource;

            searchBar.IsVisible = !searchBar.IsVisible;

            if (searchBar.IsVisible)
            {
                searchBar.Focus();
            }
            else
            {
                searchBar.Unfocus();
            }

            ToolbarItems.Add(tbSearch);
        }

        /// <summary>
        /// Refreshes only when the text goes from non-empty to empty; ordinary typing does not
        /// start a query, and the refresh here always produces an empty list.
        /// </summary>
        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty)
            {
                RefreshItems();
            }
        }

        /// <summary>
        /// ItemSelected also fires when the selection is cleared, so the null check skips that
        /// case. For a real selection it calls WMS_GetCurrAcc with the row's OId, stores the result
        /// of odService.GetCurrAcc under the key chosen by _isSecond, then pops this page.
        /// </summary>
        private async void LstCustomer_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            #region [SETTINGS]
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString(AppCore.DateTimeFormat) + "=>LstCustomer_ItemSelected=>Starting...");
            #endregion [SETTINGS]

            if (lstCustomer.SelectedItem != null)
            {
                // Rows are always npRouteListItem objects built in PopulateListAsync, so the cast
                // gives the account id set there.
                int OID = (lstCustomer.SelectedItem as npRouteListItem).OId;
                if (_isSecond)
                {
                    AppVALVIVIO.restServiceManager.WMS_GetCurrAcc(OID);
                    Application.Current.Properties["CST2"] = AppVALVIVIO.odService.GetCurrAcc(OID);
                }
                else
                {
                    AppVALVIVIO.restServiceManager.WMS_GetCurrAcc(OID);
                    Application.Current.Properties["CST"] = AppVALVIVIO.odService.GetCurrAcc(OID);
                }

                await Navigation.PopAsync();

            }
        }
        #region [OVERRIDE METHODS]
        /// <summary>
        /// Runs each time the page appears, including on return from another page. It warns when a
        /// data sync is due, wires the handlers, and refreshes the list with the current search
        /// text, which is empty on first display.
        /// </summary>
        protected override void OnAppearing()
        {
            #region [SETTINGS]
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString(AppCore.DateTimeFormat) + "=>OnAppearing=>Starting...");
            #endregion [SETTINGS]
            base.OnAppearing();

            if (AppVALVIVIO.CheckSyncIsNeeded())
            {
                OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Info, Data = AppLocalization.WARN_UPDATEDATA });
            }

            // These subscriptions are undone in OnDisappearing; without that, every reappearance
            // would add another copy of each handler and run the actions several times.
            tbSearch.Clicked += TbSearch_Clicked;
            searchBar.TextChanged += SearchBar_TextChanged;
            lstCustomer.ItemSelected += LstCustomer_ItemSelected;

            RefreshItems();

            #region [SETTINGS]
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString(AppCore.DateTimeFormat) + "=>OnAppearing=>Ending...");
            #endregion [SETTINGS]
            // Forces a full garbage collection at the end of each appearance.
            GC.Collect(GC.MaxGeneration);
        }

        /// <summary>
        /// Detaches the same three handlers that OnAppearing attached.
        /// </summary>
        protected override void OnDisappearing()
        {
            tbSearch.Clicked -= TbSearch_Clicked;
            searchBar.TextChanged -= SearchBar_TextChanged;
            lstCustomer.ItemSelected -= LstCustomer_ItemSelected;

            base.OnDisappearing();


        }

        private async void TbMap_Clicked(object sender, EventArgs e)
        {
            pgRouteMap map = new pgRouteMap(enumRouteListOpenMode.Sfa);
            await Navigation.PushAsync(map);
        }

        #endregion [OVERRIDE METHODS]

        #region [INOTIFYIMPLIMENTATION]
        /// <summary>
        /// Passes notifications to the running application, which must be a
        /// mobileNSCoreLib.NSApplication, so errors and sync warnings from this page are shown
        /// through the app's shared notification handling.
        /// </summary>
        public void OnNotify(mobileNSCoreLib.Objects.NSNotify nSNotify)
        {
            ((Xamarin.Forms.Application.Current as mobileNSCoreLib.NSApplication)).OnNotify(nSNotify);
        }
        #endregion [INOTIFYIMPLIMENTATION]

        #region [PAGING]
        /// <summary>
        /// Entry point for the paging interface: repeats the search with the current search bar
        /// text.
        /// </summary>
        public void RefreshPage()
        {
            RefreshItems();
        }
        #endregion [PAGING]

        /// <summary>
        /// Row layout for the customer list: the bound Title on top, and below it a right-aligned
        /// balance label whose text and color both come from bindings.
        /// </summary>
        public class CustListItemTemplate : ViewCell
        {
            public CustListItemTemplate()
            {
                #region [MAINPARTS]
                var titleLbl = new Label { TextColor = Colors.DarkGray, FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Medium) };
                var subTitle2Lbl = new Label { TextColor = Colors.LightGray, FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Small), FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.FillAndExpand };
                var balanceLbl = new Label { FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Small), HorizontalOptions = LayoutOptions.End, HorizontalTextAlignment = TextAlignment.End };


                titleLbl.SetBinding(Label.TextProperty, "Title");
                titleLbl.SetBinding(Label.FontAttributesProperty, "TitleFontAttribute");
                subTitle2Lbl.SetBinding(Label.TextProperty, "FormattedDistance");
                balanceLbl.SetBinding(Label.TextColorProperty, "BalanceColor");
                balanceLbl.SetBinding(Label.TextProperty, "FormattedBalance");



                var nLayout = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2
                };

                nLayout.Children.Add(titleLbl);

                // Wraps the balance label in a full-width horizontal row with right padding, so
                // its End alignment pushes the balance to the right edge.
                nLayout.Children.Add(new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(0, 0, 6, 0),
                    Children = { balanceLbl }
                });

                StackLayout stackLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(6, 6, 6, 6),
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 12,
                    Children = { nLayout }
                };


                View = stackLayout;
                #endregion [MAINPARTS]
            }

            void OnNotifyTap(object sender, EventArgs args)
            {
            }

        }
    }
}
