/*
 * Shows a searchable list of customer accounts from the local database. When one is tapped, it
 * stores the full account in application properties and goes back. The constructors record the
 * caller's filter and build the UI once through ConstructUI. OnAppearing attaches the event
 * handlers and calls RefreshItems, which shows a loading overlay, awaits PopulateListAsync to
 * query rows into itmList, and then binds that list to the ListView. The query is limited to the
 * company stored under the ACMP property, plus the caller's criteria fragment and any typed search
 * text.
 */
using System;
using teltaRia.Core.Data;
using teltaRia.Templates.ListTemplates;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using SlideOverKit;
using Rg.Plugins.Popup.Extensions;
using teltaRia.Resx;
using teltaRia.Core.Helpers;
using mobileNSCoreLib.Paging;

namespace teltaRia.Pages
{
    public class pgOfflineCustList : MenuContainerPage, INSPage
    {
        const string ic_search_light = "ic_action_light_search.png";
        const string ic_search = "ic_action_search.png";
        const string ic_more = "ic_action_more_vert.png";
        SearchBar searchBar;
        ListView lstCustomer;
        ToolbarItem tbSearch;
        StackLayout stackind;
        ActivityIndicator indicator;

        /// <summary>
        /// Replaced with a new list on each load and then handed to the ListView as its
        /// ItemsSource.
        /// </summary>
        List<npRouteListItem> itmList = new List<npRouteListItem>();
        bool _all;
        int _routeDefID = -1;

        /// <summary>
        /// Criteria mode: the criteria string is pasted verbatim after the company filter in the
        /// SQL where clause. It must therefore be empty or a fragment that continues that clause.
        /// </summary>
        public pgOfflineCustList(string criteria)
        {
            _criteria = criteria;
            _routeDefID = -1;
            ConstructUI();
        }

        /// <summary>
        /// Same as the criteria constructor but sets _isslip. A selected customer is then stored
        /// under ACT_CURRACCSLIP instead of CST.
        /// </summary>
        public pgOfflineCustList(string criteria, bool isSlip)
        {
            _criteria = criteria;
            _routeDefID = -1;
            _isslip = true;
            ConstructUI();
        }

        /// <summary>
        /// Route constructors leave _criteria null, which string.Format renders as empty. The query
        /// then filters only by company and search text.
        /// </summary>
        public pgOfflineCustList(int routeDefID)
        {
            _routeDefID = routeDefID;
            ConstructUI();
        }

        public pgOfflineCustList(int routeDefID, bool all)
        {
            _all = all;
            _routeDefID = routeDefID;
            ConstructUI();
        }


        /// <summary>
        /// Called once from every constructor, so all controls exist before OnAppearing attaches
        /// handlers to them.
        /// </summary>
        void ConstructUI()
        {
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("Started->ConstructUI " + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss.ffff"));

            // Writes an Open entry to the system log each time a page instance is built.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Startup, null, AppLocalization.LBL_CUSTOMERLIST);
            this.Title = AppLocalization.LBL_CUSTOMERLIST;

            indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false
            };

            // The search runs only when the user submits the bar's text, not on every keystroke.
            searchBar = new SearchBar()
            {
                Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                IsVisible=true,
                SearchCommand = new Command(() => { RefreshItems();})
            };

            if (Device.RuntimePlatform == Device.Android)
            {
                searchBar.HeightRequest = 40;
            }

            // RecycleElement reuses row cells while scrolling. Every row is a CustListItemTemplate
            // with a fixed height of 66.
            lstCustomer = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(CustListItemTemplate)),
                HasUnevenRows = false,
                RowHeight = 66,
            };


            StackLayout mainstack = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { searchBar ,  lstCustomer}
            };

     
            // Loading overlay. Its alpha is 10 out of 255, so it lightly dims the list while
            // visible, and RefreshItems toggles it.
            stackind = new StackLayout
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 10),
                Children = { indicator }
            };

            // Proportional bounds of (1,1,1,1) with all flags make both the overlay and the main
            // stack fill the whole AbsoluteLayout. The overlay is added second, so it draws on
            // top.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(mainstack, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(mainstack, AbsoluteLayoutFlags.All);

            var absLayout = new AbsoluteLayout();
            absLayout.Children.Add(mainstack);
            absLayout.Children.Add(stackind);

            RelativeLayout rootLayout = new RelativeLayout();

            // Each constraint takes its value from the parent, so the AbsoluteLayout tracks the
            // page's full size.
            rootLayout.Children.Add(
                 absLayout,
               Constraint.RelativeToParent((parent) =>
               {
                   return parent.X;
               }),
               Constraint.RelativeToParent((parent) =>
               {
                   return parent.Y;
               }),
               Constraint.RelativeToParent((parent) =>
               {
                   return parent.Width;
               }),
               Constraint.RelativeToParent((parent) =>
               {
                   return parent.Height;
               })
            );

            this.Content = rootLayout;

            // Starts with the light icon while the search bar starts visible. TbSearch_Clicked
            // flips both together.
            tbSearch = new ToolbarItem
            {
                Icon = ic_search_light,
                Priority = 3,
                Order = ToolbarItemOrder.Primary
            };

            this.ToolbarItems.Add(tbSearch);

            // The overflow item is added on every platform except iOS.
            if (Device.RuntimePlatform != Device.iOS)
            {
                this.ToolbarItems.Add(new ToolbarItem()
                {
                    Icon = ic_more,
                    Priority = 10,
                    Order = ToolbarItemOrder.Secondary,
                });
            }

            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("Ended->ConstructUI " + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss.ffff"));
        }

        string _criteria;
        bool _isslip;
        /// <summary>
        /// Upper-cases the typed text and folds Turkish capitals to ASCII, so "şeker" becomes
        /// "SEKER". This matches the folded Name column in the SQL.
        /// </summary>
        string GetSearchSqlText()
        {
            return searchBar.Text.ToUpper()
                     .Replace("İ", "I").Replace("Ş", "S").Replace("Ğ", "G")
                     .Replace("Ç", "C").Replace("Ü", "U").Replace("Ö", "O");
        }
        /// <summary>
        /// Fills itmList from the CurrAcc table. Exceptions are not caught here; they reach
        /// RefreshItems.
        /// </summary>
        async Task PopulateListAsync()
        {
            // Yields to the UI loop for 10 ms before the query, which itself runs synchronously.
            await Task.Delay(TimeSpan.FromMilliseconds(10));
            {
                itmList = new List<npRouteListItem>();
            }

            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("Started->PopulateListAsync " + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss.ffff"));

            string searchtext = "";

            if (!string.IsNullOrEmpty(searchBar.Text))
            {
                    // The Name column has each Turkish letter replaced by its ASCII form and is
                    // then upper-cased, so "Şeker" compares as "SEKER". Code is only upper-cased.
                    // Single quotes in the search text are doubled to keep the SQL literal intact.
                    searchtext += string.Format(" and (UPPER((Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Name, 'Ü', 'u'), 'ü', 'u'), 'Ğ', 'g'), 'ğ', 'g'), 'Ş', 's'), 'ş', 's'), 'ı', 'I'), 'İ', 'I'), 'Ö', 'o'), 'ö', 'o'), 'Ç', 'c'), 'ç', 'c'))) Like '%{0}%' or UPPER(Code) Like '%{0}%') ",
                        GetSearchSqlText().Replace("'", "''"));
            }

            // If the ACMP property is missing, the dictionary indexer throws. A value of another
            // type makes the as-cast null, so reading OID throws. Either exception surfaces in
            // RefreshItems.
            string sql = string.Format("select OID,Code, Name from CurrAcc where Company = {0} {1}" +
                " {2}",
                (Xamarin.Forms.Application.Current.Properties["ACMP"] as teltaRia.Core.Objects.NSCompany).OID,
                _criteria,
                searchtext
                );
        
            itmList.Clear();

            using (mobileNSCoreLib.Db.IDbQuery result = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                while (result.Read())
                {
                    // Each row shows "Code,Name" as its title. A1 to A3 are empty, so the
                    // template's detail labels stay blank.
                    itmList.Add(new npRouteListItem
                    {
                        OId = Convert.ToInt32(result.GetValueInt32(0)),
                        Title = result.GetValueString(1) + "," + result.GetValueString(2),
                        A1 = "",
                        A2 = "",
                        A3 = "",
                    });
                }
            }

            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("Ended->PopulateListAsync " + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss.ffff"));
        }

        /// <summary>
        /// Runs as async void, so callers continue at once. Any failure is handled inside, and the
        /// overlay is hidden again on both the success and error paths.
        /// </summary>
        async void RefreshItems()
        {
            {
                // Clears the displayed rows before loading, so stale results are not shown while
                // the query runs.
                lstCustomer.ItemsSource = null;
            }

            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("Started->RefreshItems " + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss.ffff")); 

                stackind.IsVisible = true;

                indicator.IsRunning = true;

                try
                {
                    await PopulateListAsync();

                    if (AppVALVIVIO.IsDebugMode)
                        System.Diagnostics.Debug.WriteLine("2->listview" + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss.ffff"));

                    lstCustomer.ItemsSource = itmList;

                }
                catch (Exception ex)
                {
                    // Reports the failure to the user through the application's notifier and
                    // writes an Error entry to the system log. The list stays empty because
                    // ItemsSource was cleared.
                    OnNotify(new mobileNSCoreLib.Objects.NSNotify
                    {
                        Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                        Data = AppLocalization.LBL_ERRWHLPOP +
                               " - " + ex.Message,
                    });

                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Startup, null, AppLocalization.LBL_CUSTOMERLIST + "=>" + AppLocalization.LBL_ERRWHLPOP);
                }

                stackind.IsVisible = false;
                indicator.IsRunning = false;

            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("Ended->RefreshItems " + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss.ffff"));
        }

        /// <summary>
        /// Toggles the search bar's visibility and keyboard focus, and swaps the toolbar icon
        /// between ic_search and ic_search_light. The first click hides the bar and shows
        /// ic_search.
        /// </summary>
        void TbSearch_Clicked(object sender, System.EventArgs e)
        {
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("Started->TbSearch_Clicked " + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss.ffff"));

            // The item is taken out while its icon changes and then added back to ToolbarItems.
            this.ToolbarItems.Remove(tbSearch);

            tbSearch.Icon = ((tbSearch.Icon as FileImageSource).File == ic_search ? ImageSource.FromFile(ic_search_light) : ImageSource.FromFile(ic_search)) as FileImageSource;

            searchBar.IsVisible = !searchBar.IsVisible;

            if (searchBar.IsVisible) searchBar.Focus();
            else searchBar.Unfocus();

            this.ToolbarItems.Add(tbSearch);
        }

        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Reloads only when the text goes from non-empty to empty, such as when the bar is
            // cleared. This restores the unfiltered list without waiting for a submit.
            if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty)
            {
                RefreshItems();
            }
        }

        /// <summary>
        /// Fetches the full account for the tapped row's OId and stores it in application
        /// properties. It then pops this page.
        /// </summary>
        async void LstCustomer_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("Started->LstCustomer_ItemSelected " + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss.ffff"));

            // Selection also changes to null; that case does nothing.
            if (lstCustomer.SelectedItem != null)
            {
                int custoid = (lstCustomer.SelectedItem as npRouteListItem).OId;
                {
                    if (_isslip)
                    {
                        // The key depends on the mode: slip mode writes ACT_CURRACCSLIP, otherwise
                        // CST.
                        Xamarin.Forms.Application.Current.Properties["ACT_CURRACCSLIP"] = AppVALVIVIO.odService.GetCurrAcc(custoid);
                    }
                    else
                    {
                        Xamarin.Forms.Application.Current.Properties["CST"] = AppVALVIVIO.odService.GetCurrAcc(custoid);
                    }
                }

                await Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Reloads the list every time the page appears. It first warns when CheckSyncIsNeeded
        /// reports that local data needs syncing.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("Started->OnAppearing " + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss.ffff"));

            if (AppVALVIVIO.CheckSyncIsNeeded())
                this.OnNotify(new mobileNSCoreLib.Objects.NSNotify
                {
                    Type = mobileNSCoreLib.Objects.enumNotifyType.Warn,
                    Data = AppLocalization.WARN_UPDATEDATA
                });

            // Handlers are attached here and detached in OnDisappearing. They are active only
            // while the page is shown and are not added twice across repeated appearances.
            tbSearch.Clicked += TbSearch_Clicked;
            searchBar.TextChanged += SearchBar_TextChanged;
            lstCustomer.ItemSelected += LstCustomer_ItemSelected;

            RefreshItems();

            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("Ended->OnAppearing " + DateTime.Now.ToString("dd.MM.yyy HH:mm:ss.ffff"));

            // Forces a full collection of all generations after the load has been started.
            GC.Collect(GC.MaxGeneration);
        }

        protected override void OnDisappearing()
        {
            tbSearch.Clicked -= TbSearch_Clicked;
            searchBar.TextChanged -= SearchBar_TextChanged;
            lstCustomer.ItemSelected -= LstCustomer_ItemSelected;

            base.OnDisappearing();
        }

        /// <summary>
        /// Row cell that binds Title and TitleFontAttribute to the top label, and A1 and A2 to a
        /// horizontal row beneath it. A1 fills the width, and A2 is right-aligned.
        /// </summary>
        public class CustListItemTemplate : ViewCell
        {
            public CustListItemTemplate()
            {
                Label title = new Label
                {
                    TextColor = Colors.DarkGray,
                    FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Medium)
                };

                Label label1 = new Label
                {
                    TextColor = Colors.LightGray,
                    FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Small),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    FontAttributes = FontAttributes.Bold
                };

                Label label2 = new Label
                {
                    FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Small),
                    HorizontalOptions = LayoutOptions.End,
                    HorizontalTextAlignment = TextAlignment.End
                };

                title.SetBinding(Label.TextProperty, new Binding("Title"));
                title.SetBinding(Label.FontAttributesProperty, new Binding("TitleFontAttribute"));

                label1.SetBinding(Label.TextProperty, new Binding("A1"));
                label2.SetBinding(Label.TextProperty, new Binding("A2"));

                StackLayout _viewLayout = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children =
                    {
                        title,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding = new Thickness(0, 0, 6, 0),
                            Children =
                            {
                                label1, label2
                            }
                        }
                    }
                };

                // Outer stack adds 6 units of padding around the row content.
                this.View = new StackLayout
                {
                    Padding = new Thickness(6, 6, 6, 6),
                    BackgroundColor = Color.Transparent,
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 12,
                    Children = { _viewLayout }
                };
            }

            void OnNotifyTap(object sender, EventArgs args)
            {
            }
        }

        #region INSPage

        /// <summary>
        /// Forwards the notification to the running application. That application must be an
        /// NSApplication, or the as-cast yields null.
        /// </summary>
        public void OnNotify(mobileNSCoreLib.Objects.NSNotify nSNotify)
        {
            (Xamarin.Forms.Application.Current as mobileNSCoreLib.NSApplication).OnNotify(nSNotify);
        }

        /// <summary>
        /// Part of INSPage, letting outside code rerun the same load that OnAppearing triggers.
        /// </summary>
        public void RefreshPage()
        {
            RefreshItems();
        }

        #endregion
    }
}
