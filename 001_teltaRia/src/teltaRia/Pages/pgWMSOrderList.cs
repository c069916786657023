/*
 * Shows a searchable list of order slips for one account and type, and hands the chosen slip's
 * identifiers back to the caller. The constructor builds the UI. OnAppearing subscribes the event
 * handlers and calls RefreshItems, and OnDisappearing unsubscribes them. RefreshItems shows a
 * loading overlay and awaits PopulateListAsync, which replaces itmList with rows mapped from
 * WMS_GetOrderSlipList. It then binds either the whole list or a text-filtered copy to the
 * ListView. Picking a row writes four values into Application.Current.Properties and pops the
 * page, so those values are the only result this page returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using SlideOverKit;
using Xamarin.Essentials;
using Xamarin.Forms;
using Rg.Plugins.Popup.Extensions;
using mobileNSCoreLib;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.UI;
using teltaRia.Resx;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Templates.ListTemplates;

namespace teltaRia.Pages
{
    public class pgWMSOrderList : MenuContainerPage, INSPage
    {
        /// <summary>
        /// Row layout: Title sits on top, with its font attributes bound per item, and A1 and A2
        /// share a second line. A1 is bold and stretches, and A2 is pushed to the right edge. Rows
        /// are fixed at 66 units because the ListView sets RowHeight and HasUnevenRows is false.
        /// </summary>
        public class CustListItemTemplate : ViewCell
        {
            public CustListItemTemplate()
            {
                Label labelType = new Label
                {
                    TextColor = Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                };
                labelType.SetBinding(Label.TextProperty, "Title");
                labelType.SetBinding(Label.FontAttributesProperty, "TitleFontAttribute");

                Label labelName = new Label
                {
                    TextColor = Colors.LightGray,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                    FontAttributes = FontAttributes.Bold,
                };
                labelName.SetBinding(Label.TextProperty, "A1");

                Label labelPhone = new Label
                {
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                    HorizontalOptions = LayoutOptions.End,
                    HorizontalTextAlignment = TextAlignment.End,
                };
                labelPhone.SetBinding(Label.TextProperty, "A2");

                StackLayout displayFrame = new StackLayout()
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = {
                        labelType,
                        new StackLayout{
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding = new Thickness(0, 0, 6, 0),
                            Children = {
                                labelName,
                                labelPhone,
                            }
                        }
                    }
                };
                // The tap on the text area goes to this cell's OnNotifyTap, which is separate from
                // the ListView's ItemSelected event that the page subscribes to.
                displayFrame.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(() => { OnNotifyTap(this, EventArgs.Empty); })
                });

                StackLayout frameDetailIndicator = new StackLayout()
                {
                    Padding = new Thickness(6, 6, 6, 6),
                    Orientation = StackOrientation.Horizontal,
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 12,
                    Children = {
                        displayFrame
                    }
                };
                View = frameDetailIndicator;
            }
            void OnNotifyTap(object sender, EventArgs args)
            {
            }
        }

        #region " Fields "
        private const string ic_search_light = "ic_action_light_search.png";
        private const string ic_search = "ic_action_search.png";
        private const string ic_more = "ic_action_more_vert.png";
        private SearchBar searchBar;
        private ListView lstCustomer;
        /// <summary>
        /// Holds the complete result of the last fetch. PopulateListAsync swaps in a new list
        /// rather than adding to this one, and filtering always works on a copy, so searching never
        /// shrinks it.
        /// </summary>
        private List<npRouteListItem> itmList = new List<npRouteListItem>();

        private ToolbarItem tbSearch;
        private StackLayout stackind;
        private ActivityIndicator indicator;
        /// <summary>
        /// The constructor always overwrites the -1 default, and the value is passed unchanged to
        /// the order-slip query on every refresh.
        /// </summary>
        int _currAccOID = -1;

        #endregion
        int _type;
        public pgWMSOrderList(int currAccOID, int type)
        {
            _currAccOID = currAccOID;
            // The type is not interpreted here and is only forwarded to WMS_GetOrderSlipList
            // together with the account OID.
            _type = type;    
            ConstructUI();
        }

        void ConstructUI()
        {
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Startup, null, AppLocalization.LBL_SALESORDER);
            Title = AppLocalization.LBL_SALESORDER;

            indicator = new ActivityIndicator()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false,
            };
            searchBar = new SearchBar()
            {
                Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                IsVisible = true,
                SearchCommand = new Command(() =>
                {
                    RefreshItems();
                }),
            };
            if (Device.RuntimePlatform == Device.Android) searchBar.HeightRequest = 40;

            lstCustomer = new ListView(ListViewCachingStrategy.RecycleElement) { ItemTemplate = new DataTemplate(typeof(CustListItemTemplate)), HasUnevenRows = false };
            lstCustomer.RowHeight = 66;
            StackLayout stkDetailContainer = new StackLayout() { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };

            stkDetailContainer.Children.Add(searchBar);
            stkDetailContainer.Children.Add(lstCustomer);

            // A loading overlay: a black background at alpha 10 of 255, so nearly transparent,
            // holding the spinner. It is added after stkDetailContainer in the AbsoluteLayout, so
            // it draws on top of the list while it is visible.
            stackind = new StackLayout()
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 10),
                Children = {
                    indicator,
                }
            };
            // With AbsoluteLayoutFlags.All the rectangle is proportional: a width and height of 1
            // fill the parent. An x and y of 1 then resolve to (parentWidth - width) * 1 = 0, so
            // both children cover the whole layout.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(stkDetailContainer, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stkDetailContainer, AbsoluteLayoutFlags.All);
            AbsoluteLayout stkLayout1st = new AbsoluteLayout()
            {
                Children = {
                    stkDetailContainer,
                    stackind,
                }
            };
            RelativeLayout layouted1st = new RelativeLayout();
            layouted1st.Children.Add(
                  stkLayout1st,
                  Constraint.RelativeToParent((parent) => { return parent.X; }),
                  Constraint.RelativeToParent((parent) => { return parent.Y; }),
                  widthConstraint: Constraint.RelativeToParent((parent) => { return parent.Width; }),
                  heightConstraint: Constraint.RelativeToParent((parent) => { return parent.Height; })
            );

            Content = layouted1st;

            tbSearch = new ToolbarItem { Icon = ic_search_light, Priority = 3, Order = ToolbarItemOrder.Primary };
            ToolbarItems.Add(tbSearch);
            if (Device.RuntimePlatform != Device.iOS) ToolbarItems.Add(new ToolbarItem { Icon = ic_more, Priority = 10, Order = ToolbarItemOrder.Secondary });
        }
        private async Task PopulateListAsync()
        {
            // ConfigureAwait(false) lets everything after this delay, including the synchronous
            // service call, run off the UI thread. RefreshItems' own await has no ConfigureAwait,
            // so it resumes on the UI thread before touching any views.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
            List<npRouteListItem> _items = new List<npRouteListItem>();
            List<NSCodeNameObject> obj = null;
            obj = AppVALVIVIO.restServiceManager.WMS_GetOrderSlipList(_currAccOID, _type);
            // A null result leaves _items empty, so itmList becomes an empty list rather than
            // keeping the old rows.
            if (obj != null)
            {
                foreach (var itm in obj)
                {
                    // Field mapping: A4 takes the slip OID and OId takes ROid. Title joins Code
                    // and A3, so Code "S1" with A3 "X" gives "S1 - X".
                    _items.Add(new npRouteListItem
                    {
                        A4 = itm.OID,
                        Title = itm.Code + " - " + itm.A3,
                        A1 = itm.A1,
                        A2 = itm.A2,
                        A3 = itm.A3,
                        Code = itm.Code,
                        OId = itm.ROid
                    });
                }
            }
            itmList = _items;
        }

        private async void RefreshItems()
        {
            // Clearing the source first empties the list while loading. It also lets the ListView
            // pick up a new list even when itmList is the same reference.
            lstCustomer.ItemsSource = null;

            indicator.IsRunning = stackind.IsVisible = true;
            try
            {
                await PopulateListAsync();

                // Matching is case-insensitive through ToUpper on both sides and checks Code,
                // Title and A1. For example, the text "ab" matches Code "XAB1".
                if (!string.IsNullOrEmpty(searchBar.Text))
                {
                    var _list = new List<npRouteListItem>();
                    itmList.Where(x => x.Code.ToUpper().Contains(searchBar.Text.ToUpper())
                    || x.Title.ToUpper().Contains(searchBar.Text.ToUpper())
                    || x.A1.ToUpper().Contains(searchBar.Text.ToUpper()))
                    .ToList().ForEach(t => _list.Add(t));

                    lstCustomer.ItemsSource = _list;
                }
                else
                {
                    lstCustomer.ItemsSource = itmList;
                }
            }
            catch (Exception ex)
            {
                // Load or filter failures become an error notification plus a system log entry.
                // Execution then falls through, so the overlay is still hidden.
                this.OnNotify(new NSNotify
                {
                    Type = enumNotifyType.Error,
                    Data =AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message
                });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Startup, null, AppLocalization.LBL_CUSTOMERLIST + "=>" + AppLocalization.LBL_ERRWHLPOP);
            }
            // Reached after both success and the catch block, so the spinner always stops once a
            // refresh ends.
            indicator.IsRunning = stackind.IsVisible = false;
        }

        #region " Events "

        private void TbSearch_Clicked(object sender, EventArgs e)
        {
            ToolbarItems.Remove(tbSearch);
            // The search bar starts visible with the light icon. Each click flips the icon between
            // the two files and toggles the bar, focusing it when it is shown.
            tbSearch.Icon = ((string)tbSearch.Icon == ic_search ? ic_search_light : ic_search);
            searchBar.IsVisible = !searchBar.IsVisible;
            if (searchBar.IsVisible) { searchBar.Focus(); } else searchBar.Unfocus();
            ToolbarItems.Add(tbSearch);
        }
        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Reloads only when the text goes from non-empty to empty, as when the bar is cleared.
            // Typing alone does not filter; filtering runs on the search command.
            if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty) RefreshItems();
        }
        private async void LstItem_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // ItemSelected also fires when the selection is cleared, and the null check ignores
            // that case.
            if (lstCustomer.SelectedItem != null)
            {
                var _prm = lstCustomer.SelectedItem as npRouteListItem;
                // The selection is handed back through the shared Application.Current.Properties
                // dictionary under four WMS_ keys instead of a return value, and the page then
                // pops itself.
                Application.Current.Properties["WMS_ORDEROID"] = (_prm as npRouteListItem).A4;
                Application.Current.Properties["WMS_ORDERNO"] = (_prm as npRouteListItem).Code;
                Application.Current.Properties["WMS_ROID"] = (_prm as npRouteListItem).OId;
                Application.Current.Properties["WMS_CURRACCNAME"] = (_prm as npRouteListItem).A3;
                await Navigation.PopAsync();
            }
        }
        #endregion

        #region " Methods "

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Handlers are attached here and detached in OnDisappearing, so repeated appearances
            // do not stack duplicate subscriptions.
            tbSearch.Clicked += TbSearch_Clicked;
            searchBar.TextChanged += SearchBar_TextChanged;
            lstCustomer.ItemSelected += LstItem_ItemSelected;
            if (searchBar.IsVisible) { searchBar.Focus(); }

            // The list is fetched again every time the page appears, including when returning from
            // another page.
            RefreshItems();

            // Forces a blocking collection of all generations each time the page appears.
            GC.Collect(GC.MaxGeneration);
        }

        protected override void OnDisappearing()
        {
            tbSearch.Clicked -= TbSearch_Clicked;
            searchBar.TextChanged -= SearchBar_TextChanged;
            lstCustomer.ItemSelected -= LstItem_ItemSelected;
            base.OnDisappearing();
        }
        private async void TbMap_Clicked(object sender, EventArgs e)
        {
            // Opens the route map in Sfa mode on top of this page.
            var mypg = new pgRouteMap(enumRouteListOpenMode.Sfa);
            await this.Navigation.PushAsync(mypg);
            return;
        }

        /// <summary>
        /// Forwards notifications to the application object, cast to NSApplication, which presents
        /// them.
        /// </summary>
        public void OnNotify(NSNotify nSNotify)
        {
            (Application.Current as NSApplication).OnNotify(nSNotify);
        }

        /// <summary>
        /// Public entry point from INSPage that reruns the same load-and-filter path as the search
        /// command.
        /// </summary>
        public void RefreshPage()
        {
            RefreshItems();
        }
        #endregion
    }
}
