/*
 * Lets the user pick one lookup item from a list that a search bar can narrow, then writes the
 * chosen item's OID into a property of a data object. The constructor stores the full item list
 * and the target object, property and data, then builds the UI. OnAppearing attaches the search
 * and selection handlers and loads the list through RefreshItems, and OnDisappearing detaches
 * them. Selecting an item writes the value, keeps the item in the application properties under a
 * fixed key, and closes the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using teltaRia.Core.Objects;
using teltaRia.Core.UI;
using Plugin.Permissions.Abstractions;
using SlideOverKit;
using Xamarin.Forms;

namespace teltaRia.Pages.Popups
{
    public class ppCustomSearchList : MenuContainerPage, INSPage
    {
        SearchBar searchBar = null;
        ListView lstCustomer;
        StackLayout stackind;
        ActivityIndicator indicator = null;

        /// <summary>
        /// Full, unfiltered list passed in by the caller; every refresh filters from it, and
        /// nothing here changes it.
        /// </summary>
        List<npMDOLookup> itmList = null;
        List<npMDOLookup> searchedItems = new List<npMDOLookup>();

        /// <summary>
        /// These three are passed unchanged to npMDO.SetPropertyValue when an item is chosen;
        /// together they name the value being set.
        /// </summary>
        MDOData current = null;
        npMDO _mdo = null;
        npMDOProperty _property = null;

        public ppCustomSearchList(List<npMDOLookup> items,npMDO mdo,npMDOProperty property, MDOData currentData)
        {
            _mdo = mdo;
            _property = property;
            current = currentData;
            
            itmList = items;
            ConstructUI();
        }

        private void ConstructUI()
        {
            this.Title = teltaRia.Resx.AppLocalization.LBL_SEARCH;

            indicator = new ActivityIndicator();
            indicator.HorizontalOptions = LayoutOptions.CenterAndExpand;
            indicator.IsVisible = false;

            // Pressing search on the keyboard runs RefreshItems, which is what filters the list;
            // typing alone does not (see SearchBar_TextChanged).
            searchBar = new SearchBar
            {
                Placeholder =teltaRia.Resx.AppLocalization.LBL_SEARCHTOTEXT,
                IsVisible=true,
                SearchCommand = new Command(() => RefreshItems()),
            };
            if (Device.RuntimePlatform=="Android")
            {
                searchBar.HeightRequest = 40;
            }

            // RecycleElement reuses row cells as the list scrolls, so each row gets its content
            // only through the Name binding in CustomSearchItemTemplate; rows have a fixed height
            // of 66.
            lstCustomer = new ListView(ListViewCachingStrategy.RecycleElement);
            lstCustomer.ItemTemplate = new DataTemplate(typeof(CustomSearchItemTemplate));

            lstCustomer.HasUnevenRows = false;
            lstCustomer.RowHeight = 66;

            StackLayout sl = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { searchBar, lstCustomer }
            };

            // Overlay with a faint black background that holds the busy indicator; RefreshItems
            // shows it while loading.
            stackind = new StackLayout
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 10),
                Children = { indicator }
            };

            // Proportional bounds of (1,1,1,1) with AbsoluteLayoutFlags.All make both layers fill
            // the whole AbsoluteLayout; stackind is added after sl, so when visible it is drawn on
            // top of the list.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(sl, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(sl, AbsoluteLayoutFlags.All);

            AbsoluteLayout al = new AbsoluteLayout
            {
                Children = { sl, stackind }
            };

            RelativeLayout rl = new RelativeLayout();

            // The absolute layout is constrained to the parent's position and size, so it fills
            // the page.
            rl.Children.Add(al,
                          Constraint.RelativeToParent((parent) => { return parent.X; }),
                          Constraint.RelativeToParent((parent) => { return parent.Y; }),
                          Constraint.RelativeToParent((parent) => { return parent.Width; }),
                          Constraint.RelativeToParent((parent) => { return parent.Height; })
            );

            this.Content = rl;
        }
              
        private async Task PopulateListAsync()
        {
            // A short delay is awaited before searchedItems is filled; ConfigureAwait(false) means
            // the rest of the method need not resume on the calling context.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
            searchedItems.Clear();

            foreach (npMDOLookup itm in itmList)
            {
                // An empty search text keeps every item; otherwise an item is kept when its
                // upper-cased name contains the text as typed.
                if (string.IsNullOrEmpty(searchBar.Text) || (!string.IsNullOrEmpty(searchBar.Text) && itm.Name.ToUpper().Contains(searchBar.Text) ))
                {
                    searchedItems.Add(itm);
                }
            }
        }

      
        private async void RefreshItems()
        {
            // The list is emptied and the overlay shown before loading, and both are reset after
            // the try/catch, so the overlay is hidden even after an error.
            lstCustomer.ItemsSource = null;
            stackind.IsVisible = true;
            indicator.IsRunning = true;

            try
            {
                await PopulateListAsync();

                List<npMDOLookup> _src = null;

                // The filter upper-cases both the name and the search text, so matching ignores
                // case: text "ab" matches a name "Cab" because "CAB" contains "AB"; empty text
                // shows the whole list.
                if (!string.IsNullOrEmpty(searchBar.Text))
                { _src =  itmList.Where(x => x.Name.ToUpper().Contains(searchBar.Text.ToUpper())).ToList(); }
                else
                { _src = itmList; }

                lstCustomer.ItemsSource = _src;
            }
            catch (Exception ex)
            {
                // Any exception while loading is shown as an error notification with its message
                // appended, and the page stays open.
                this.OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = teltaRia.Resx.AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
            }

            stackind.IsVisible = false;
            indicator.IsRunning = false;
        }

        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only a change from some text to empty text, such as clearing the search bar, reloads
            // the full list; other text changes wait for the search command.
            if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty)
            {
                RefreshItems();
            }
        }

        private async void LstCustomer_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Events where nothing is selected are ignored.
            if (lstCustomer.SelectedItem != null)
            {
                // The chosen item is kept in the application properties under CUSSRCDAT, then its
                // OID is written into the target property, and only then is the page closed.
                Application.Current.Properties["CUSSRCDAT"] = (lstCustomer.SelectedItem as npMDOLookup);

                teltaRia.Core.Objects.npMDO.SetPropertyValue(_mdo,current, _property.OID, _property.Field.ToString(), (lstCustomer.SelectedItem as npMDOLookup).OID);
              
                await Navigation.PopAsync();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A warning is shown when the app reports that a sync is needed; the page still loads.
            if (teltaRia.AppVALVIVIO.CheckSyncIsNeeded())
            {
                this.OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = teltaRia.Resx.AppLocalization.WARN_UPDATEDATA });
            }

            // Handlers are attached on every appearance and detached in OnDisappearing, so they
            // are not attached twice when the page reappears.
            searchBar.TextChanged += SearchBar_TextChanged;
            lstCustomer.ItemSelected += LstCustomer_ItemSelected;

            if (searchBar.IsVisible)
            { searchBar.Focus(); }

            // Each appearance reloads the list using the current search text.
            RefreshItems();

            // Forces a full garbage collection of all generations after the page is set up.
            GC.Collect(GC.MaxGeneration);
        }

        protected override void OnDisappearing()
        {
            searchBar.TextChanged -= SearchBar_TextChanged;
            lstCustomer.ItemSelected -= LstCustomer_ItemSelected;
            base.OnDisappearing();
        }

        private async void TbMap_Clicked(object sender, EventArgs e)
        {
            // Opens the route map in Sfa mode on top of this page.
            pgRouteMap pg = new pgRouteMap(enumRouteListOpenMode.Sfa);
            await Navigation.PushAsync(pg);

        }

        /// <summary>
        /// Notifications are passed to the running application, which must be an NSApplication.
        /// </summary>
        public void OnNotify(NSNotify nSNotify)
        {
            (Xamarin.Forms.Application.Current as NSApplication).OnNotify(nSNotify);
        }

        public void RefreshPage()
        {
            // Reloads the list using the current search text.
            RefreshItems();
        }

        /// <summary>
        /// Row view for the list: a single label bound to the item's Name, inside two horizontal
        /// stacks that supply padding and spacing.
        /// </summary>
        public class CustomSearchItemTemplate : ViewCell
        {
            public CustomSearchItemTemplate()
            {
                Label lTitle = new Label()
                {
                    TextColor = Core.Helpers.Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small)
                }; lTitle.SetBinding(Label.TextProperty, "Name");

                StackLayout slText = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = { lTitle }
                };

                StackLayout sl = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(6, 6, 6, 6),
                    BackgroundColor = Color.Transparent,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 12,
                    Children = { slText }
                };

                this.View = sl;

            }
            void OnNotifyTap(object sender, EventArgs args)
            {
            }
        }
    }
}
