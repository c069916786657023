/*
 * Lists tax offices that match a search term and hands the chosen one back to the page that opened
 * the list. The constructor keeps the caller and builds a search bar and a list, covered by a
 * translucent busy overlay. Every appearance, and every search submitted from the bar, runs
 * RefreshItems. RefreshItems shows the overlay, loads itmList from the shared OData service off
 * the UI context, binds it to the list and hides the overlay again. Selecting a row passes the
 * item to the caller when the caller is a pgNewPoint, then pops this page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using static teltaRia.Core.Data.ODataService;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using Xamarin.Forms;

namespace teltaRia.Pages.Popups
{
    public class ppTaxOfficeList : NSPage
    {
      
        private StackLayout stackind;
        private ActivityIndicator indicator;
        private SearchBar searchBar;
        private ListView lst;

        private List<npIDName> itmList = new List<npIDName>();
        /// <summary>
        /// The page that opened this list; only a pgNewPoint receives the selection.
        /// </summary>
        private INSPage _page;

        public ppTaxOfficeList(INSPage page)
        {
            _page = page;
            ConstructUITemp();
        }

        private void ConstructUITemp()
        {
            bool b = AppVALVIVIO.IsDebugMode;
            Title = AppLocalization.LBL_TAXOFFICE;

            indicator = new ActivityIndicator()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false
            };

            searchBar = new SearchBar()
            {
                Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                SearchCommand = new Command(() =>
                {
                    RefreshItems();
                })

            };
            if (Device.RuntimePlatform == "Android")
            {
                searchBar.HeightRequest = 40;
            }

            // Rows are recycled and all are 76 units high, because HasUnevenRows is false. Each
            // row is an ItemTemplate bound to one npIDName.
            lst = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
                HasUnevenRows = false,
                RowHeight = 76
            };


            var stackbot = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
               {
                   searchBar,
                   lst
               }
            };


            // Overlay shown while loading; its alpha of 10 out of 255 only slightly dims the list
            // beneath it.
            stackind = new StackLayout()
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 10),
                Children =
                {
                    indicator
                }
            };


            // Proportional bounds (1,1,1,1) with all flags set make the child fill the whole
            // AbsoluteLayout; the list stack below gets the same treatment.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(stackbot, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackbot, AbsoluteLayoutFlags.All);

            var gblstack = new AbsoluteLayout { };
            gblstack.Children.Add(stackbot);
            // The overlay is added after the list, so it is drawn on top of it.
            gblstack.Children.Add(stackind);

            this.Content = gblstack;
            b = AppVALVIVIO.IsDebugMode;
        }

        /// <summary>
        /// Builds the term for the tax office query. It returns empty when there is no text;
        /// otherwise it upper-cases the text and maps İ, Ş, Ğ, Ç, Ü and Ö to I, S, G, C, U and O.
        /// For example, "Çankaya" becomes "ÇANKAYA" and then "CANKAYA".
        /// </summary>
        private string GetSearchSqlText()
        {
            if (searchBar == null) { return ""; }
            if (string.IsNullOrEmpty(searchBar.Text)) { return ""; }
            return searchBar.Text.ToUpper()
                .Replace("İ", "I")
                .Replace("Ş", "S")
                .Replace("Ğ", "G")
                .Replace("Ç", "C")
                .Replace("Ü", "U")
                .Replace("Ö", "O");
        }


        private async Task PopulateListAsync()
        {
            // ConfigureAwait(false) on the short delay lets the rest of the method, including the
            // GetTaxOffices call, continue off the UI context.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
            string term = GetSearchSqlText();
            bool b = AppVALVIVIO.IsDebugMode;
            // Replaces itmList with a new list instead of filling the old one, so RefreshItems
            // must assign ItemsSource again after this returns.
            itmList = AppVALVIVIO.odService.GetTaxOffices(term);
            b = AppVALVIVIO.IsDebugMode;

        }

        /// <summary>
        /// Called without awaiting from the search command and from OnAppearing. Load failures are
        /// caught here and reported, so they do not escape to those callers.
        /// </summary>
        public async void RefreshItems()
        {
            bool b = AppVALVIVIO.IsDebugMode;
            stackind.IsVisible = true;
            indicator.IsRunning = true;

            try
            {
                // This await keeps the caller's context, so the ItemsSource assignment runs back
                // on the context RefreshItems was called from.
                await PopulateListAsync();
                lst.ItemsSource = itmList;
            }
            catch (Exception ex)
            {
                // A failed load shows an errorShow notification with the exception message and
                // writes an error entry to the system log. The list keeps its previous items.
                OnNotify(new NSNotify() { Type = enumNotifyType.errorShow, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
                AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, enumMNo.NewPoint, null, "TaxOfficeList->RefreshItems() =>" + ex.Message);
            }
            // Reached after a success or a caught failure, so the overlay is hidden in both cases.
            stackind.IsVisible = false;
            indicator.IsRunning = false;
            b = AppVALVIVIO.IsDebugMode;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The list reloads on every appearance. The selection handler is attached only while
            // the page is visible, so repeated appearances do not stack handlers.
            RefreshItems();
            lst.ItemSelected += Lst_ItemSelected;

        }

        protected override void OnDisappearing()
        {
            lst.ItemSelected -= Lst_ItemSelected;
            base.OnDisappearing();
        }

        private async void Lst_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // ItemSelected also fires with null when a selection is cleared; that case is ignored.
            if (e.SelectedItem == null) { return; }
            if (_page is pgNewPoint)
            {
                (_page as pgNewPoint).PushTaxOfficeSelection(e.SelectedItem as npIDName);
                // Closes through the page's own Navigation stack, since this is an NSPage and not
                // a PopupPage.
                await Navigation.PopAsync();
            }
        }


        /// <summary>
        /// Row view for one item: Name in bold dark gray on the first line, and ExName below it,
        /// smaller, light gray and right-aligned.
        /// </summary>
        public class ItemTemplate : ViewCell
        {
            public ItemTemplate()
            {
                var name = new Label { TextColor = Colors.DarkGray, FontSize = FontSizeHelper.GetFontSize(), FontAttributes = FontAttributes.Bold };
                var extext = new Label { TextColor = Colors.LightGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.FillAndExpand };


                // Both bindings resolve against the row's binding context, which is the npIDName
                // item from itmList.
                name.SetBinding(Label.TextProperty, "Name");
                extext.SetBinding(Label.TextProperty, "ExName");


                var itmStk = new StackLayout()
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children =
                    {
                                new StackLayout()
                                {
                                    Orientation = StackOrientation.Horizontal,
                                    HorizontalOptions=LayoutOptions.FillAndExpand,
                                    Padding = new Thickness(6,6,0,0),
                                    Spacing = 2,
                                    Children =
                                    {
                                        name
                                    }
                        },
                         new StackLayout()
                                {
                                    Orientation = StackOrientation.Horizontal,
                                    HorizontalOptions=LayoutOptions.End,
                                    Padding = new Thickness(6,6,6,0),
                                    Children =
                                    {
                                        extext
                                    }
                        }
                    }
                };

                this.View = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    Padding = new Thickness(0, 0, 0, 0),
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children =
                    {
                        itmStk
                    }
                };
            }

        }
    }

  
}
