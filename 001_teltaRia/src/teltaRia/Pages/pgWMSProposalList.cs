/*
 * Shows the proposal slips of one account as a searchable list and, when a row is picked, stores
 * that slip's identifiers in Application.Current.Properties and returns to the previous page. The
 * constructor keeps the account id and builds the controls once. OnAppearing attaches the event
 * handlers and calls RefreshItems, which fetches rows through PopulateListAsync into itmList,
 * filters them by the search text and binds the result. OnDisappearing detaches the same handlers,
 * so they are attached only while the page is visible. A second small page shows the account held
 * under the "CST" application property.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using mobileNSCoreLib.UI;
using Acr.UserDialogs;
using System.Threading.Tasks;
using SlideOverKit;
using teltaRia.Core.Objects;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using mobileNSCoreLib.Location;
using teltaRia.Templates.ListTemplates;
using teltaRia.Resx;

namespace teltaRia.Pages
{
    public class pgWMSProposalList : MenuContainerPage, INSPage
    {
        /// <summary>
        /// Row template for the list, bound to the item's Title, TitleFontAttribute, A1 and A2
        /// properties.
        /// </summary>
        public class CustListItemTemplate : ViewCell
        {
            void OnNotifyTap(object sender, EventArgs args)
            {
            }

            public CustListItemTemplate()
            {

                var title = new Label { TextColor = Colors.DarkGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal) };

                var slabel = new Label { TextColor = Colors.LightGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.FillAndExpand };

                var slabel2 = new Label { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), HorizontalOptions = LayoutOptions.End, HorizontalTextAlignment = TextAlignment.End };


                title.SetBinding(Label.TextProperty, new Binding("Title", BindingMode.Default));
                title.SetBinding(Label.FontAttributesProperty, new Binding("TitleFontAttribute", BindingMode.Default));
                slabel.SetBinding(Label.TextProperty, new Binding("A1", BindingMode.Default));
                slabel2.SetBinding(Label.TextProperty, new Binding("A2", BindingMode.Default));

                // The title sits on top, with a row under it where slabel takes the free width and
                // slabel2 is pushed to the right edge.
                StackLayout slayout = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = {  title, new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(0, 0, 6, 0),
                    Children = { slabel, slabel2 }}  }
                };

                StackLayout layout = new StackLayout
                {
                    Padding = new Thickness(6),
                    Orientation = StackOrientation.Horizontal,
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 12,
                    Children = { slayout }

                };

                View = layout;
            }
        }

        const string ic_search_light = "ic_action_light_search.png";
        const string ic_search = "ic_action_search.png";
        const string ic_more = "ic_action_more_vert.png";

        SearchBar searchBar;

        ListView lstCustomer;
        List<npRouteListItem> itmList = new List<npRouteListItem>();

        ToolbarItem tbSearch;
        /// <summary>
        /// Set to -1 here, but the constructor always overwrites it before any fetch.
        /// </summary>
        Int32 _currAccOID = -1;

        int _type;
        StackLayout stackind;
        ActivityIndicator indicator;
        public pgWMSProposalList(Int32 currAccOID, int type)
        {
            _currAccOID = currAccOID;
            _type = type;
            this.ConstructUI();
        }

        void ConstructUI()
        {
            // Writes an "open" entry to the system log each time the page is built.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Startup, null, AppLocalization.LBL_SALESORDER, null, null);

            this.Title = AppLocalization.LBL_SALESORDER;

            this.indicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };

            // The bar starts visible, and submitting a search reloads and filters the list through
            // RefreshItems.
            this.searchBar = new SearchBar
            {
                Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                IsVisible = true,
                SearchCommand = new Command(() => { this.RefreshItems(); })
            };

            if (Device.RuntimePlatform == Device.Android)
            {
                this.searchBar.HeightRequest = 40;
            }


            // RecycleElement reuses row cells while scrolling, and because HasUnevenRows is false
            // every row is 66 units high.
            this.lstCustomer = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(CustListItemTemplate)),
                HasUnevenRows = false,
                RowHeight = 66
            };

            StackLayout tview = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { this.searchBar, this.lstCustomer }
            };

            // Overlay that holds the busy indicator. An alpha of 10 out of 255 gives only a faint
            // dark tint.
            this.stackind = new StackLayout { IsVisible = false, BackgroundColor = Color.FromRgba(0, 0, 0, 10), Children = { this.indicator } };

            AbsoluteLayout absLayout = new AbsoluteLayout();
            absLayout.Children.Add(tview);
            absLayout.Children.Add(this.stackind);

            // With AbsoluteLayoutFlags.All these values are proportional, so a width and height of
            // 1 fill the parent. Both children cover the whole area, and stackind, added second,
            // is drawn on top of the list.
            AbsoluteLayout.SetLayoutBounds(this.stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(this.stackind, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(tview, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(tview, AbsoluteLayoutFlags.All);

            RelativeLayout relativeLayout = new RelativeLayout();
            // Sizes the absolute layout to the parent's own bounds.
            relativeLayout.Children.Add(
                view: absLayout,
                xConstraint: Constraint.RelativeToParent((parent) =>
                {
                    return parent.X;
                }),
                yConstraint: Constraint.RelativeToParent((parent) =>
                {
                    return parent.Y;
                }),
                widthConstraint: Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width;
                }),
                heightConstraint: Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height;
                })
            );

            this.Content = relativeLayout;

            #region Tool Bar

            // The icon starts as the light variant. The Clicked handler is attached only in
            // OnAppearing.
            this.tbSearch = new ToolbarItem
            {
                Icon = ic_search_light,
                Priority = 3,
                Order = ToolbarItemOrder.Primary,
            };
            this.ToolbarItems.Add(tbSearch);
            if (Device.RuntimePlatform != Device.iOS)
                this.ToolbarItems.Add(new ToolbarItem
                {
                    Icon = ic_more,
                    Priority = 10,
                    Order = ToolbarItemOrder.Secondary,
                });

            #endregion
        }

        async Task PopulateListAsync()
        {
            // ConfigureAwait(false) lets the blocking REST call below run off the UI thread. The
            // awaiting RefreshItems then resumes on its own context before it touches the
            // controls.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            List<npRouteListItem> _items = new List<npRouteListItem>();

            List<NSCodeNameObject> _coll = null;

            _coll = AppVALVIVIO.restServiceManager.WMS_GetProposalSlipList(this._currAccOID);

            if (_coll != null)
            {
                foreach (NSCodeNameObject r in _coll)
                {
                    // The server's OID goes into A4 and ROid into OId; the row selection handler
                    // reads them back from these properties.
                    _items.Add(new npRouteListItem() { A4 = r.OID, Title = r.Name, A1 = r.A1, A2 = r.A2, A3 = r.A3, Code = r.Code, OId = r.ROid });
                }
            }

            // Replaces the whole cached list, so rows from an earlier fetch are not kept.
            this.itmList = _items;
        }

        async void RefreshItems()
        {
            // Clears the list first so old rows are not shown while the new fetch runs.
            this.lstCustomer.ItemsSource = null;

            this.stackind.IsVisible = true;
            this.indicator.IsRunning = true;

            try
            {
                await PopulateListAsync();

                // The search is case-insensitive because both sides are uppercased. It keeps rows
                // whose Code, Title or A1 contains the text, e.g. "ab" matches Code "XAB1".
                if (!string.IsNullOrEmpty(this.searchBar.Text))
                {

                    List<npRouteListItem> _list = new List<npRouteListItem>();

                    this.itmList.Where(x => x.Code.ToUpper().Contains(this.searchBar.Text.ToUpper()) || x.Title.ToUpper().Contains(this.searchBar.Text.ToUpper()) ||
                    x.A1.ToUpper().Contains(this.searchBar.Text.ToUpper())).ToList().ForEach(delegate (npRouteListItem


                t)
                    {
                        _list.Add(t);
                    });

                    this.lstCustomer.ItemsSource = _list;
                }
                else
                {
                    this.lstCustomer.ItemsSource = itmList;
                }
            }
            catch (Exception ex)
            {
                // Shows the error through the application's notifier, then logs it. The overlay is
                // still hidden below.
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Startup, null, AppLocalization.LBL_CUSTOMERLIST + "=>" + AppLocalization.LBL_ERRWHLPOP, null, null);
            }
            // Runs after both a successful load and a handled failure, so the indicator never
            // stays on.
            this.stackind.IsVisible = false;
            this.indicator.IsRunning = false;
        }

        void TbSearch_Clicked(object sender, EventArgs e)
        {
            // The item is taken off the toolbar while its icon and the search bar change, and it
            // is added back at the end of this method.
            this.ToolbarItems.Remove(tbSearch);

            // Swaps between the two search icon files: if the current icon is ic_search it becomes
            // the light one, otherwise it becomes ic_search.
            this.tbSearch.Icon = ImageSource.FromFile((string)this.tbSearch.Icon == ic_search ? ic_search_light : ic_search) as FileImageSource;

            this.searchBar.IsVisible = !this.searchBar.IsVisible;

            if (this.searchBar.IsVisible)
                this.searchBar.Focus();
            else
                this.searchBar.Unfocus();

            this.ToolbarItems.Add(tbSearch);
        }
        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Reloads only when the text goes from non-empty to empty, e.g. when the field is
            // cleared. Typing alone does not refresh; the search command does that.
            if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty)
                RefreshItems();
        }

        async void LstItem_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // SelectedItem can be null when the selection is cleared, so nothing is stored in that
            // case.
            if (lstCustomer.SelectedItem != null)
            {
                npRouteListItem _selItem = lstCustomer.SelectedItem as npRouteListItem;

                // These four keys pass the chosen slip to whatever page reads them after the pop
                // below.
                Application.Current.Properties["WMS_ORDEROID"] = _selItem.A4;
                Application.Current.Properties["WMS_ORDERNO"] = _selItem.Code;
                Application.Current.Properties["WMS_ROID"] = _selItem.OId;
                Application.Current.Properties["WMS_CURRACCNAME"] = _selItem.Title;

                // Returns to the previous page instead of opening a new one.
                await Navigation.PopAsync();
            }
        }
        #region Overrides
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The handlers are attached on every appearance and detached in OnDisappearing, so
            // they are never attached twice.
            this.tbSearch.Clicked += TbSearch_Clicked;
            this.searchBar.TextChanged += new System.EventHandler<Xamarin.Forms.TextChangedEventArgs>(this.SearchBar_TextChanged);
            this.lstCustomer.ItemSelected += new System.EventHandler<Xamarin.Forms.SelectedItemChangedEventArgs>(this.LstItem_ItemSelected);

            if (this.searchBar.IsVisible)
                this.searchBar.Focus();

            // The list is fetched again each time the page appears, e.g. when returning from
            // another page.
            RefreshItems();
            // Forces a full collection of all generations after the refresh starts.
            GC.Collect(GC.MaxGeneration);
        }

        protected override void OnDisappearing()
        {

            this.tbSearch.Clicked -= TbSearch_Clicked;
            // A new delegate for the same method and target compares equal, so this removes the
            // handler attached in OnAppearing.
            this.searchBar.TextChanged -= new System.EventHandler<Xamarin.Forms.TextChangedEventArgs>(this.SearchBar_TextChanged);
            this.lstCustomer.ItemSelected -= new System.EventHandler<Xamarin.Forms.SelectedItemChangedEventArgs>(this.LstItem_ItemSelected);
            base.OnDisappearing();
        }
        #endregion

        async void TbMap_Clicked(object sender, System.EventArgs e)
        {
            pgRouteMap _page = new pgRouteMap(enumRouteListOpenMode.Sfa);

            await Navigation.PushAsync(_page);
        }

        #region INSPage Interface

        /// <summary>
        /// Forwards the notification to the running application, cast to NSApplication.
        /// </summary>
        public void OnNotify(NSNotify nSNotify)
        {
            (Application.Current as NSApplication).OnNotify(nSNotify);
        }
        /// <summary>
        /// Reloads and filters the list using the current search text.
        /// </summary>
        public void RefreshPage()
        {
            RefreshItems();
        }

        #endregion


    }

    /// <summary>
    /// Information page for the account stored under the "CST" application property.
    /// </summary>
    public class ppCurrAccInfo : NSPage
    {
        public override void ConstructUI()
        {
            NSCurrAcc _obj = Application.Current.Properties["CST"] as NSCurrAcc;
            // The title joins code and name, e.g. Code "C01" and Name "Store" give "C01, Store".
            this.Title = _obj.Code + ", " + _obj.Name;
            this.Content = new cwInfo(_obj, this);

            // The base ConstructUI is called after this page's title and content are set.
            base.ConstructUI();
        }
    }
}
