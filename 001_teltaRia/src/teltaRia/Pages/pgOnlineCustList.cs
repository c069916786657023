/*
 * Lets the user search customer accounts on the server and hands the chosen one back to the
 * previous page. OnAppearing attaches the event handlers and calls RefreshItems, and
 * OnDisappearing detaches them, so the handlers are live only while the page is shown.
 * RefreshItems shows the overlay indicator, awaits PopulateListAsync to rebuild itmList from one
 * of two REST calls, then binds itmList to the list. Picking a row stores an NSCurrAcc under the
 * application property "CST" and pops this page off the navigation stack.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

using System.Linq;
using System.Threading.Tasks;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.UI;
using teltaRia.Core.Data;
using teltaRia.Resx;
using teltaRia.Templates.ListTemplates;
using teltaRia.Core.Objects;
using Xamarin.Essentials;

namespace teltaRia.Pages
{
    public class pgOnlineCustList : SlideOverKit.MenuContainerPage, mobileNSCoreLib.Paging.INSPage
    {
        #region Definitions

        //----IMAGES
        private const string ic_search_light = "ic_action_light_search.png";
        private const string ic_search = "ic_action_search.png";
        private const string ic_more = "ic_action_more_vert.png";

        //---CONTROLS
        private SearchBar searchBar;
        private ListView lstCustomer;
        private ToolbarItem tbSearch;

        //---Other
        private StackLayout stackind;              //stack for indicator
        private ActivityIndicator indicator;     //indicator
        /// <summary>
        /// Passed as the last argument to GetCurrAccListRoute; only the three-argument constructor
        /// sets it, otherwise it stays false.
        /// </summary>
        bool _all = false;

        /// <summary>
        /// Replaced as a whole by PopulateListAsync on each search and then bound by RefreshItems;
        /// it is never changed in place.
        /// </summary>
        List<npRouteListItem> itmList = new List<npRouteListItem>();

        /// <summary>
        /// -1 means no route: the search then uses WMS_GetCurrAccList instead of the route-filtered
        /// call.
        /// </summary>
        private int _routeDefID = -1;
        #endregion

        #region Constructors
        public pgOnlineCustList()
        {
            _routeDefID = -1;
            ConstructUI();
        }

        public pgOnlineCustList(int routeDefID)
        {
            _routeDefID = routeDefID;
            ConstructUI();
        }

        public pgOnlineCustList(int routeDefID, bool all)
        {
            _all = all;
            _routeDefID = routeDefID;
            ConstructUI();
        }

        /// <summary>
        /// Constructs the user interface
        /// </summary>
        private void ConstructUI()
        {
            // Writes an Open entry to the system log each time the page is constructed.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Startup, null, AppLocalization.LBL_CUSTOMERLIST);

            Title = AppLocalization.LBL_CUSTOMERLIST;

            indicator = new ActivityIndicator() { HorizontalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };

            searchBar = new SearchBar()
            {
                Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                IsVisible = true,
                SearchCommand = new Command(() => { RefreshItems(); })
            };

            // On Android the search bar gets a fixed 40-unit height.
            if (Device.RuntimePlatform == "Android")
            {
                searchBar.HeightRequest = 40;
            }


            // Rows have a fixed height of 66 because HasUnevenRows is false, and RecycleElement
            // reuses template cells as rows scroll.
            lstCustomer = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(CustListItemTemplate)),
                HasUnevenRows = false,
                RowHeight = 66
            };



            StackLayout slstmenu = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { searchBar, lstCustomer }
            };

            // FromRgba with int arguments takes 0–255 values, so an alpha of 10 gives a faint tint
            // of about 4% opacity behind the spinner.
            StackLayout stackindicator = new StackLayout() { IsVisible = false, BackgroundColor = Color.FromRgba(0, 0, 0, 10), Children = { indicator } };
            stackind = stackindicator;

            // With the All flag, bounds (1,1,1,1) are proportional, so both the overlay and the
            // list fill the whole AbsoluteLayout. The overlay is added after the list, so it draws
            // on top of it.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(slstmenu, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(slstmenu, AbsoluteLayoutFlags.All);

            AbsoluteLayout absoluteLayout = new AbsoluteLayout()
            {
                Children = { slstmenu, stackind }
            };

            // The RelativeLayout stretches the AbsoluteLayout to the parent's position and size.
            var cstack = new RelativeLayout();

            cstack.Children.Add(
                absoluteLayout,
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

            Content = cstack;
            // Starts with the light icon. TbSearch_Clicked swaps it with the other icon on each
            // click.
            tbSearch = new ToolbarItem()
            {
                Icon = ic_search_light,
                Priority = 3,
                Order = ToolbarItemOrder.Primary,
            };
            ToolbarItems.Add(tbSearch);
            // The overflow item is added only on platforms other than iOS and is placed in the
            // secondary toolbar area.
            if (Device.RuntimePlatform != Device.iOS)
            {
                ToolbarItems.Add(new ToolbarItem()
                {
                    Icon = ic_more,
                    Priority = 10,
                    Order = ToolbarItemOrder.Secondary

                });
            }
        }
        #endregion

        #region Methods
        async Task PopulateListAsync()
        {
            // ConfigureAwait(false) lets the rest of this method, including the synchronous REST
            // calls, continue off the captured UI context. RefreshItems awaits without it, so
            // binding the list resumes on the caller's context.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            List<npRouteListItem> newList = new List<npRouteListItem>();
            // A server query needs at least two characters. With "a" the list comes back empty,
            // while "ab" is sent to the server.
            if (!string.IsNullOrEmpty(searchBar.Text) && searchBar.Text.Length > 1)
            {
                List<NSCodeNameObject> lstCat = null;

                if (_routeDefID == -1)
                {
                    // Without a route, customers are searched by text alone. With a route, the
                    // route ID and the _all flag are sent along.
                    lstCat = AppVALVIVIO.restServiceManager.WMS_GetCurrAccList(searchBar.Text);
                }
                else
                {
                    lstCat = AppVALVIVIO.restServiceManager.GetCurrAccListRoute(searchBar.Text, _routeDefID, _all);
                }

                if (lstCat != null)
                {
                    foreach (NSCodeNameObject n in lstCat)
                    {
                        // Duplicates are dropped by numeric OID, keeping the first one. Two rows
                        // with OID "15" give one item. A non-numeric OID makes Convert.ToInt32
                        // throw, and RefreshItems reports that error.
                        if (newList.Find(x => x.OId == Convert.ToInt32(n.OID)) == null)
                        {
                            newList.Add(new npRouteListItem()
                            {
                                OId = Convert.ToInt32(n.OID),
                                Title = n.Code + "," + n.Name,
                                A1 = n.A1,
                                A2 = n.A2,
                                A3 = n.A3,
                                A4 = n.A4,
                                A5 = n.A5,
                                A6 = n.A6,
                                A7 = n.A7,
                                A8 = n.A8,
                                A9 = n.A9,
                                A10 = n.A10,
                                A11 = n.A11,
                                A12 = n.A12,
                                A13 = n.A13,
                                A14 = n.A14,
                                A15 = n.A15
                            });
                        }
                    }
                }
            }
            // If there was no query or the server returned null, an empty list replaces the old
            // results.
            itmList = newList;
        }
        /// <summary>
        /// async void, so it is started without being awaited from the search command, the
        /// text-cleared handler, OnAppearing and RefreshPage.
        /// </summary>
        private async void RefreshItems()
        {
            // The old binding is cleared first, so the previous results vanish while the new
            // search runs.
            lstCustomer.ItemsSource = null;           //clear object binding

            stackind.IsVisible = true;                              //active indicator
            indicator.IsRunning = true;

            try
            {
                await PopulateListAsync();
                lstCustomer.ItemsSource = itmList;
            }
            catch (Exception ex)
            {
                // On any failure the user is notified and an error is logged. ItemsSource stays
                // null, so the list is shown empty.
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Startup, null,
                 AppLocalization.LBL_CUSTOMERLIST + "=>" + AppLocalization.LBL_ERRWHLPOP);
            }
            // These lines run after both the success path and the catch path, so the indicator is
            // hidden in both cases.
            stackind.IsVisible = false;
            indicator.IsRunning = false;
        }

        /// <summary>
        /// Tbs the search clicked.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event Arguments.</param>
        void TbSearch_Clicked(object sender, EventArgs e)
        {
            // The item is taken off the toolbar before its icon changes and added back at the end
            // of the method.
            this.ToolbarItems.Remove(tbSearch);
            // Toggles between the two search icons. The first click changes the starting light
            // icon to ic_search.
            tbSearch.Icon = ImageSource.FromFile((string)tbSearch.Icon == ic_search ? ic_search_light : ic_search) as FileImageSource;

            // The search bar starts visible, so the first click hides it and removes its focus,
            // and the next click shows and focuses it again.
            searchBar.IsVisible = !searchBar.IsVisible;
            if (searchBar.IsVisible)
            {
                searchBar.Focus();
            }
            else
            {
                searchBar.Unfocus();
            }
            this.ToolbarItems.Add(tbSearch);
        }

        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing does not query. The search runs only when submitted through SearchCommand, or
            // here when the text goes from something to empty, such as after the clear button.
            if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty)
            {
                RefreshItems();
            }
        }

        async void LstCustomer_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (lstCustomer.SelectedItem != null)
            {
                // The selected row is mapped into an NSCurrAcc with the fields shifted by one: row
                // A2–A10 become the tax, phone, fax, tax-office-ID, address and contact fields,
                // and A11–A15 become A1–A5. Row A1 is not copied, and Name receives the combined
                // "code,name" Title.
                int i = (lstCustomer.SelectedItem as npRouteListItem).OId;
                // Assigning to this key overwrites any customer stored earlier, for whichever page
                // reads "CST".
                Application.Current.Properties["CST"] =
                new NSCurrAcc()
                {
                    OID = i,
                    Name = (lstCustomer.SelectedItem as npRouteListItem).Title,
                    TaxNumber = (lstCustomer.SelectedItem as npRouteListItem).A2,
                    TaxOffice = (lstCustomer.SelectedItem as npRouteListItem).A3,
                    PhoneNumber = (lstCustomer.SelectedItem as npRouteListItem).A4,
                    MobilePhoneNumber = (lstCustomer.SelectedItem as npRouteListItem).A5,
                    FaxNumber = (lstCustomer.SelectedItem as npRouteListItem).A6,
                    TaxOfficeID = (lstCustomer.SelectedItem as npRouteListItem).A7,
                    Address1 = (lstCustomer.SelectedItem as npRouteListItem).A8,
                    Address2 = (lstCustomer.SelectedItem as npRouteListItem).A9,
                    ContactPerson = (lstCustomer.SelectedItem as npRouteListItem).A10,
                    A1 = (lstCustomer.SelectedItem as npRouteListItem).A11,
                    A2 = (lstCustomer.SelectedItem as npRouteListItem).A12,
                    A3 = (lstCustomer.SelectedItem as npRouteListItem).A13,
                    A4 = (lstCustomer.SelectedItem as npRouteListItem).A14,
                    A5 = (lstCustomer.SelectedItem as npRouteListItem).A15
                };

                // Leaves the page right after storing the customer, returning to the page below it
                // in the navigation stack.
                await Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Raises the appearing event.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Only warns that data needs syncing. The search still runs below.
            if (AppVALVIVIO.CheckSyncIsNeeded())
            {
                OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_UPDATEDATA });
            }

            //Add Events
            tbSearch.Clicked += TbSearch_Clicked;
            // These subscriptions are removed in OnDisappearing. Without that, each return to the
            // page would add another copy, and every event would fire its handler more than once.
            searchBar.TextChanged += SearchBar_TextChanged;
            lstCustomer.ItemSelected += LstCustomer_ItemSelected;
            if (searchBar.IsVisible)
            {
                searchBar.Focus();
            }
            // Searches again with the current text on every appearance, including when returning
            // from a pushed page.
            RefreshItems();
            // Forces a full garbage collection after each appearance.
            GC.Collect(GC.MaxGeneration);
        }

        /// <summary>
        /// Raises the disappearing event.
        /// </summary>
        protected override void OnDisappearing()
        {
            //Delete Events
            tbSearch.Clicked -= TbSearch_Clicked;
            searchBar.TextChanged -= SearchBar_TextChanged;
            lstCustomer.ItemSelected -= LstCustomer_ItemSelected;
            base.OnDisappearing();
        }
        async void TbMap_Clicked(object sender, EventArgs e)
        {
            // Opens the route map page in Sfa mode on top of this page.
            pgRouteMap _pg = new pgRouteMap(enumRouteListOpenMode.Sfa);
            await Navigation.PushAsync(_pg);
        }

        #endregion

        #region Listview item templates

        #region Templates
        /// <summary>
        /// CUST list item template.
        /// </summary>
        public class CustListItemTemplate : ViewCell
        {
            /// <summary>
            /// Constructs the UI
            /// </summary>
            public CustListItemTemplate()
            {
                // The title label binds Text to Title and its font attributes to
                // TitleFontAttribute on the bound item.
                Label LTitle = new Label()
                {
                    TextColor = Core.Helpers.Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium)
                };

                LTitle.SetBinding(Label.TextProperty, "Title");
                LTitle.SetBinding(Label.FontAttributesProperty, "TitleFontAttribute");

                // The second line shows A1 in bold on the left, filling the free width, and A2
                // right-aligned at the end.
                Label LA1 = new Label()
                {
                    TextColor = Core.Helpers.Colors.LightGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                LA1.SetBinding(Label.TextProperty, "A1");

                Label lA2 = new Label()
                {
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                    HorizontalOptions = LayoutOptions.End,
                    HorizontalTextAlignment = TextAlignment.End
                };
                lA2.SetBinding(Label.TextProperty, "A2");

                StackLayout slbody = new StackLayout()
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = {
                        LTitle,
                        new StackLayout()
                        {
                            Orientation= StackOrientation.Horizontal,
                            HorizontalOptions  = LayoutOptions.FillAndExpand,
                            Padding = new Thickness(0, 0, 6, 0),
                            Children ={LA1,lA2 }

                        }
                    }
                };

                // The outer horizontal stack adds 6 units of padding around the body and uses a
                // transparent background.
                var sl = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(6, 6, 6, 6),
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 12,
                    Children = {slbody
                   }
                };

                 View = sl;
            }
            void OnNotifyTap(object sender, EventArgs args)
            {
            }
        }
        #endregion
        #endregion
        #region INSPage
        /// <summary>
        /// Part of INSPage: forwards the notification to the running NSApplication, which handles
        /// showing it.
        /// </summary>
        public void OnNotify(NSNotify nSNotify)
        {
            (Application.Current as NSApplication).OnNotify(nSNotify);
        }

        /// <summary>
        /// Part of INSPage: reruns the search with the search bar's current text, as the search
        /// command does.
        /// </summary>
        public void RefreshPage()
        {
            RefreshItems();
        }

        #endregion
    }
}
