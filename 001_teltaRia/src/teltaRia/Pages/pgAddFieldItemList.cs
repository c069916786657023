/*
 * A Xamarin.Forms page for picking one item of an additional field. It reads code and name pairs
 * from AddFieldItems, joined to AddFields by the field code, narrowed by a caller-supplied SQL
 * fragment and optional search text, and lists them. Choosing a row stores its code in
 * Application.Current.Properties under "ADDFIELD_" plus the field code, then pops the page. The
 * constructor clears that key and builds the UI. OnAppearing attaches the handlers and calls
 * RefreshItems, which awaits PopulateListAsync before binding the list; OnDisappearing detaches
 * the handlers.
 */
#region Imported Libraries

using DLToolkit.Forms.Controls;
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Routing;
using mobileNSCoreLib.UI;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Resx;
using teltaRia.Templates.ListTemplates;
using SlideOverKit;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
#endregion


namespace teltaRia.Pages
{
    public class pgAddFieldItemList : MenuContainerPage , INSPage {

        #region Definitions

        /// <summary>
        /// The toolbar search item starts with the light icon, and TbSearch_Clicked swaps it
        /// between the light icon and ic_search on each tap.
        /// </summary>
        private const string ic_search_light = "ic_action_light_search.png";
        private const string ic_search = "ic_action_search.png";
        private const string ic_more = "ic_action_more_vert.png";
        #endregion


        #region Events

        /// <summary>
        /// Forwards notices to the application object, which must be an NSApplication or the cast
        /// throws.
        /// </summary>
        public void OnNotify(NSNotify nSNotify)
        {
            ((NSApplication)Application.Current).OnNotify(nSNotify);
        }

        /// <summary>
        /// Reloads the list from the database, the same way a search submit does.
        /// </summary>
        public void RefreshPage()
        {
            RefreshItems();
        }


        private SearchBar searchBar;
        private ListView lstCustomer;
        private ToolbarItem tbSearch;
        private StackLayout stackind;
        private ActivityIndicator indicator;
        /// <summary>
        /// The field code is used both in the SQL filter and in the result key in
        /// Application.Current.Properties.
        /// </summary>
        private string addfieldCode;
        /// <summary>
        /// A raw SQL fragment appended directly after the field-code condition, so it must bring
        /// its own connective, such as " and ...", or be empty.
        /// </summary>
        private string _criteria;

        /// <summary>
        /// Replaced as a whole by PopulateListAsync and never modified in place.
        /// </summary>
        private System.Collections.Generic.List<npRouteListItem> itmList = new System.Collections.Generic.List<npRouteListItem>();


        #endregion
        public pgAddFieldItemList(string criteria,string addFieldCode)
        {
            addfieldCode = addFieldCode;            
            _criteria = criteria;

            // Resets the result key, so it stays null unless an item is selected on this page.
            Application.Current.Properties["ADDFIELD_" + addfieldCode] = null;            
            ConstructUI();
        }
        #region Methods

        private void  ConstructUI()
        {

            var isDebugMode = AppVALVIVIO.IsDebugMode;

            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Startup, null, AppLocalization.LBL_CUSTOMERLIST);
            Title = AppLocalization.LBL_CUSTOMERLIST;
           
            indicator = new ActivityIndicator() { HorizontalOptions = LayoutOptions.CenterAndExpand,IsVisible=false };
            searchBar = new SearchBar { Placeholder = AppLocalization.LBL_SEARCHTOTEXT,IsVisible = true };
            // Runs only when the search is submitted; typing alone does not query.
            this.searchBar.SearchCommand = new Command(() =>
            {
                this.RefreshItems();
            });
            if (Device.RuntimePlatform == "Android")
            {
                searchBar.HeightRequest = 40;
            }
            // RecycleElement reuses cells, and the fixed RowHeight of 66 holds because
            // HasUnevenRows is false.
            lstCustomer = new ListView(cachingStrategy: ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(CustListItemTemplate)),
                HasUnevenRows =false,
                RowHeight = 66,
                
            };
            StackLayout pageStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    searchBar,
                    lstCustomer
                }
            };
            // A loading overlay with a nearly transparent black background (alpha 10 of 255). It
            // is added after the page content, so it draws on top while visible.
            stackind = new StackLayout() { IsVisible = false, BackgroundColor = Color.FromRgba(0, 0, 0, 10), Children = { indicator } };


            // Proportional bounds of 1,1,1,1 with the All flags make the overlay fill the whole
            // absolute layout; the page stack on the next lines is sized the same way.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(pageStackLayout, new Rectangle(1,1,1,1));
            AbsoluteLayout.SetLayoutFlags(pageStackLayout, AbsoluteLayoutFlags.All);

            AbsoluteLayout pageLayout = new AbsoluteLayout
            {
                Children =
                {
                        pageStackLayout,
                        stackind
                }                
            };
            var layout = new RelativeLayout();
            // Each constraint follows the parent, so the absolute layout always matches the page's
            // size.
            layout.Children.Add(pageLayout,
                                            Constraint.RelativeToParent(parent => parent.X),
                                            Constraint.RelativeToParent(parent => parent.Y),
                                            Constraint.RelativeToParent(parent => parent.Width),
                                            Constraint.RelativeToParent(parent => parent.Height)
                                            );

            this.Content = layout;

            this.tbSearch = new ToolbarItem
            {
                Icon = ic_search_light,
                Priority = 3,
                Order = ToolbarItemOrder.Primary
            };
            this.ToolbarItems.Add(this.tbSearch);

            // The overflow item is added only off iOS and has no Clicked handler.
            if (Device.RuntimePlatform != Device.iOS)
            {
                this.ToolbarItems.Add(new ToolbarItem
                {
                    Icon = ic_more,
                    Priority = 10,
                    Order = ToolbarItemOrder.Secondary
                });
            }            

            isDebugMode = AppVALVIVIO.IsDebugMode;
        }

        /// <summary>
        /// Builds the search text in the same folded form used on the name column, then doubles
        /// single quotes so it fits in a SQL string literal. ToUpper depends on the current
        /// culture; the İ replacement covers Turkish casing of i. Example: "şeker'" becomes
        /// "ŞEKER'", then "SEKER''".
        /// </summary>
        private string GetSearchSqlText()
        {
            return this.searchBar.Text.ToUpper().Replace("İ", "I").Replace("Ş", "S").Replace("Ğ", "G").Replace("Ç", "C").Replace("Ü", "U").Replace("Ö", "O").Replace("'", "''");                               
        }

        private async Task PopulateListAsync()
        {
            // With ConfigureAwait(false), the query that follows normally runs on a thread-pool
            // thread rather than the UI thread.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            var newList = new System.Collections.Generic.List<npRouteListItem>();
            var isDebugMode = AppVALVIVIO.IsDebugMode;
            string sarch = "";
            if (!string.IsNullOrEmpty(searchBar.Text))
            {
                // Folds Turkish letters in t.Name to ASCII, uppercases the result, and matches it
                // with LIKE, while t.Code is only uppercased. Example: the name "Şeker" becomes
                // "seker", then "SEKER", which matches the search "şek" folded to "SEK".
                sarch += string.Format(" and (UPPER((Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(t.Name, 'Ü', 'u'), 'ü', 'u'), 'Ğ', 'g'), 'ğ', 'g'), 'Ş', 's'), 'ş', 's'), 'ı', 'I'), 'İ', 'I'), 'Ö', 'o'), 'ö', 'o'), 'Ç', 'c'), 'ç', 'c'))) Like '%{0}%' or UPPER(t.Code) Like '%{0}%') ", GetSearchSqlText());
            }

            // Quotes in the field code are doubled; _criteria and the search clause are appended
            // verbatim, in that order.
            string strsql = string.Format("select t.OID, t.Code, t.Name from AddFieldItems t, AddFields f where t.AdditionalField = f.OID and f.Code = '{0}' " + _criteria + " " + sarch, addfieldCode?.Replace("'", "''"));

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(strsql))
            {
                while (query.Read())
                {
                    // Title shows "Code,Name". A1 holds the code, which is what a selection
                    // stores.
                    newList.Add(new npRouteListItem() { OId = Convert.ToInt32(query.GetValueInt32(0)), Title = query.GetValueString(1) + "," + query.GetValueString(2) , A1 = query.GetValueString(1) , A2 = "" , A3="" });
                }
            }
            // Assigned only after every row is read, so a failure keeps the previous list.
            itmList = newList;

            isDebugMode = AppVALVIVIO.IsDebugMode;
        }

        /// <summary>
        /// The list is cleared and the overlay shown before loading. Exceptions from
        /// PopulateListAsync are caught here, and the overlay is hidden after both success and
        /// failure.
        /// </summary>
        private async void RefreshItems()
        {
            this.lstCustomer.ItemsSource = null;
            var isDebugMode = AppVALVIVIO.IsDebugMode;

            this.stackind.IsVisible = true;
            this.indicator.IsRunning = true;
            try
            {
                await PopulateListAsync();
                isDebugMode = AppVALVIVIO.IsDebugMode;
                // Runs after the await on the caller's context, which is the UI thread when called
                // from page events.
                lstCustomer.ItemsSource = this.itmList;
            }
            catch (Exception ex)
            {
                // Shows the localized error text with the exception message and also writes an
                // error entry to the system log.
                OnNotify(new NSNotify() { Type = enumNotifyType.ErrorOccured , Data=AppLocalization.LBL_ERRWHLPOP+ " - " + ex.Message });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Startup, null, AppLocalization.LBL_CUSTOMERLIST + "=>" + AppLocalization.LBL_ERRWHLPOP);


            }
            this.stackind.IsVisible = false;
            this.indicator.IsRunning = false;
            isDebugMode = AppVALVIVIO.IsDebugMode;

        }

        #endregion

        #region Handlers

        private void TbSearch_Clicked(object sender, EventArgs e)
        {
            var isDebugMode = AppVALVIVIO.IsDebugMode;

            // The item is removed and added back around the icon change, so the toolbar shows it
            // with the new icon.
            this.ToolbarItems.Remove(this.tbSearch);
            // Casting Icon to string yields its file name; if it is ic_search it switches to the
            // light icon, otherwise to ic_search.
            this.tbSearch.Icon = ImageSource.FromFile((string)this.tbSearch.Icon == ic_search ? ic_search_light : ic_search) as FileImageSource;
            // The search bar starts visible, so the first tap hides it and unfocuses it.
            this.searchBar.IsVisible = !this.searchBar.IsVisible;
            if (this.searchBar.IsVisible)
                this.searchBar.Focus();
            else
                this.searchBar.Unfocus();
            this.ToolbarItems.Add(this.tbSearch);
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refreshes only when the text goes from non-empty to empty, such as clearing the bar,
            // so the full list returns without a submit.
            if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty)
                this.RefreshItems();
        }


        private async void LstCustomer_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {

            var isDebugMode = AppVALVIVIO.IsDebugMode;

            // The null check skips selection-changed events that carry no item.
            if (lstCustomer.SelectedItem != null)
            {
                // Stores the code (A1) of the chosen row, then leaves the page.
                Application.Current.Properties["ADDFIELD_"+ addfieldCode] =(lstCustomer.SelectedItem as npRouteListItem).A1;
                await Navigation.PopAsync();
            }
        }


        #endregion

        #region Overrides

        protected override void OnAppearing()
        {
            base.OnAppearing();
            var isDebugMode = AppVALVIVIO.IsDebugMode;

            // Only a warning is shown when a sync is needed; the list still loads from local data.
            if (AppVALVIVIO.CheckSyncIsNeeded())
            {
                OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data=AppLocalization.WARN_UPDATEDATA });
            }

            // Handlers are attached on each appearance and detached in OnDisappearing, which keeps
            // one subscription each. The list also reloads every time the page reappears.
            this.tbSearch.Clicked += this.TbSearch_Clicked;
            this.searchBar.TextChanged += SearchBar_TextChanged;
            lstCustomer.ItemSelected += LstCustomer_ItemSelected;
            this.RefreshItems();
            isDebugMode = AppVALVIVIO.IsDebugMode;

            GC.Collect(GC.MaxGeneration);
        }

        protected override void OnDisappearing()
        {
            this.tbSearch.Clicked -= this.TbSearch_Clicked;
            this.searchBar.TextChanged -= SearchBar_TextChanged;
            lstCustomer.ItemSelected -= LstCustomer_ItemSelected;
            base.OnDisappearing();
        }


        #endregion


        #region templates 

        /// <summary>
        /// The cell binds Title, TitleFontAttribute, A1 and A2. Rows from PopulateListAsync set A2
        /// to "", so the right-hand label stays blank and the bold gray line shows the code.
        /// </summary>
        public class CustListItemTemplate : ViewCell
        {


            public CustListItemTemplate()
            {

                Label mainLabel = new Label()
                {
                    TextColor = Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal)
                };


                Label subLabel1 = new Label()
                {
                    TextColor = Colors.LightGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.FillAndExpand,

                };

                Label subLabel2 = new Label()
                {
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                    HorizontalOptions = LayoutOptions.End,
                    HorizontalTextAlignment = TextAlignment.End
                };


                mainLabel.SetBinding(Label.TextProperty, "Title");
                mainLabel.SetBinding(Label.FontAttributesProperty, "TitleFontAttribute");

                subLabel1.SetBinding(Label.TextProperty, "A1");
                subLabel2.SetBinding(Label.TextProperty, "A2");

                // Stacks the title over a row holding the code label, which fills the width, and
                // the right-aligned A2 label.
                StackLayout ptp1 = new StackLayout()
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,

                    Children = {
                                  mainLabel,
                                  new StackLayout()
                                        {
                                            Orientation = StackOrientation.Horizontal,
                                          HorizontalOptions = LayoutOptions.FillAndExpand,
                                          Padding = new Thickness(0, 0, 6, 0),
                                          Children = {
                                                             subLabel1,subLabel2
                                            }
                                        }
                        }
                };

                StackLayout pts = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(6, 6, 6, 6),
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 12,
                    Children = {
                                   ptp1
                    }
                };



                this.View = pts;


            }

            void OnNotifyTap(object sender, EventArgs args)
            {

            }

        }

        #endregion


    }
}
