/*
 * Shows the optional campaigns returned by the slip's GetAvailableSetConditions, narrowed by a
 * search term, and opens an entry page for the one the user picks. The slip comes from the
 * application properties under "SLIP" when the UI is built. ConstructUI creates the controls,
 * OnAppearing hooks their events and loads the list through RefreshItems, and OnDisappearing
 * unhooks them. Before navigating, a selection is checked against the campaign's per-account and
 * per-slip repeat limits by counting distinct set GUIDs already on the slip.
 */
using System;
using System.Collections.Generic;
using teltaRia.Core.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Objects;
using teltaRia.Core.Helpers;
using mobileNSCoreLib.UI;
using teltaRia.Resx;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    /// <summary>
    /// Result of pgOptionalCampaignEntry.CalculateGiven: Fold is the multiplier applied to the
    /// matched level, Deserved is that level's MaxValue times Fold, MinQ is its MinValue and
    /// OCDeserved is MinValue times Fold; all stay 0 when no level is reached.
    /// </summary>
    public class DeservedContainer
    {
        public double Deserved { get; set; }
        public double Fold { get; set; }
        public double MinQ { get; set; }
        public double OCDeserved { get; set; }
    }

    public class pgOptionalCampaign : NSPage
    {
        public override void ConstructUI()
        {
            this.Title = AppLocalization.BTN_AVAILABLEOC;
            this.Icon = null;

            try
            {
                // A missing "SLIP" key throws and ends up in the catch below; a value of another
                // type leaves slip null.
                slip = Application.Current.Properties["SLIP"] as NSProductSlip;

                // Fixed 64-point rows, each drawn by ItemTemplate from the item's Code and Name.
                lstItems = new ListView()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    SeparatorVisibility = SeparatorVisibility.None,
                    HasUnevenRows = false,
                    RowHeight = 64,
                    ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
                    IsGroupingEnabled = false
                };

                // The list is queried when the search is submitted; clearing the text is handled
                // separately in SearchBar_TextChanged.
                searchBar = new SearchBar()
                {
                    Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                    IsVisible = true,
                    SearchCommand = new Command(() => { RefreshItems(); })
                };
            }
            catch (Exception e)
            {
                this.OnNotify(new NSNotify()
                {
                    Type = enumNotifyType.Error,
                    Data = e.Message
                });
            }



            StackLayout mainStackLayout = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            mainStackLayout.Children.Add(searchBar);
            mainStackLayout.Children.Add(lstItems);

            this.Content = (View)mainStackLayout;

            // The base call comes after Content is assigned.
            base.ConstructUI();
        }

        private NSProductSlip slip;
        private ListView lstItems;

        private SearchBar searchBar;
        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refreshes only when the text goes from non-empty to empty, so clearing the box
            // restores the full list without a submit, while typing itself never queries.
            if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty)
            {
                RefreshItems();
            }
        }
        /// <summary>
        /// Builds the search term to match the normalized name in RefreshItems: uppercase, Turkish
        /// capitals folded to ASCII, and single quotes doubled so the term stays inside the SQL
        /// string literal. Example: "çay'" becomes "ÇAY'" and then "CAY''".
        /// </summary>
        private string GetSearchSqlText()
        {
            return searchBar.Text
                .ToUpper()
                .Replace("İ", "I")
                .Replace("Ş", "S")
                .Replace("Ğ", "G")
                .Replace("Ç", "C")
                .Replace("Ü", "U")
                .Replace("Ö", "O")
                .Replace("'", "''");
        }
        /// <summary>
        /// Reloads the list, passing an extra SQL "and" clause to the slip when a search term is
        /// present.
        /// </summary>
        public void RefreshItems()
        {
            string condition = "";

            // d.Name has its Turkish letters replaced by ASCII before UPPER, so "Çay" becomes
            // "cay" and then "CAY", the same form GetSearchSqlText produces; d.Code is only
            // uppercased; either one containing the term is a match.
            if (!string.IsNullOrEmpty(searchBar.Text))
                condition += $" and (UPPER((Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(d.Name, 'Ü', 'u'), 'ü', 'u'), 'Ğ', 'g'), 'ğ', 'g'), 'Ş', 's'), 'ş', 's'), 'ı', 'I'), 'İ', 'I'), 'Ö', 'o'), 'ö', 'o'), 'Ç', 'c'), 'ç', 'c'))) Like '%{GetSearchSqlText()}%' or UPPER(d.Code) Like '%{GetSearchSqlText()}%') ";

            var dclist = slip.GetAvailableSetConditions(condition);
            lstItems.ItemsSource = dclist;
            // With no search term an empty result means no campaign applies, so the page closes
            // itself; with a term an empty list is simply shown.
            if (string.IsNullOrEmpty(searchBar.Text) && dclist.Count == 0)
            {
                Navigation.PopAsync();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Handlers are added on each appearance and removed in OnDisappearing so they never
            // stack when the page returns from the entry page; the reload then picks up items
            // added there.
            lstItems.ItemSelected += LstItems_ItemSelected;
            searchBar.TextChanged += SearchBar_TextChanged;
            RefreshItems();
        }
        protected override void OnDisappearing()
        {
            lstItems.ItemSelected -= LstItems_ItemSelected;
            searchBar.TextChanged -= SearchBar_TextChanged;
            GC.Collect(GC.MaxGeneration);
            base.OnDisappearing();
        }

        private void LstItems_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem != null)
            {
                // A MaxrepForCurrAcc of 0 or less skips the per-account limit.
                if ((e.SelectedItem as npOptionalCampaign).MaxrepForCurrAcc > 0)
                {
                    // Usage already recorded for this campaign, account and slip; the distinct
                    // sets on the slip are added below. Example: recorded 1, slip items with
                    // SetGuid A, A, B gives 1 + 2 = 3, which is refused when the limit is 3.
                    var countCurrAcc = ConditionHelper.GetCountOCCurrAccUsage((e.SelectedItem as npOptionalCampaign).OID, slip.CurrAcc.OID, slip.OID);

                    var TmpSets = new List<string>();
                    foreach (var MyItem in slip.Items)
                    {
                        if (MyItem.OptionalCampaign == (e.SelectedItem as npOptionalCampaign).OID
                            && MyItem.SetGuid != null)
                            {
                                // Distinctness is by the GUID's string form, so several items of
                                // one set count once.
                                if(TmpSets.IndexOf(MyItem.SetGuid.ToString()) == -1){
                                    TmpSets.Add(MyItem.SetGuid.ToString());
                                }
                            
                            }
                    }
                    
                    countCurrAcc = countCurrAcc + TmpSets.Count;

                    TmpSets.Clear();
                    TmpSets = null;
                    if (countCurrAcc >= (e.SelectedItem as npOptionalCampaign).MaxrepForCurrAcc)
                    {
                        OnNotify(new NSNotify()
                        {
                            Type = enumNotifyType.Warn,
                            Data = AppLocalization.WARN_CAMPCURRACCLIMIT
                        });
                        // Clearing the selection lets the same row be tapped again; the return
                        // skips navigation.
                        lstItems.SelectedItem = null;
                        return;
                    }
                }

                // The per-slip limit counts only distinct sets on this slip, not earlier usage.
                // Example: MaxRepForSlip 2 with sets A and B present refuses a third.
                if ((e.SelectedItem as npOptionalCampaign).MaxRepForSlip > 0)
                {
                    var TmpSets = new List<string>();
                    foreach (var MyItem in slip.Items)
                    {
                        if (MyItem.OptionalCampaign == (e.SelectedItem as npOptionalCampaign).OID
                            && MyItem.SetGuid != null)
                            {
                                if(TmpSets.IndexOf(MyItem.SetGuid.ToString()) == -1){
                                    TmpSets.Add(MyItem.SetGuid.ToString());
                                }
                            
                            }
                    }
                    if(TmpSets.Count >= (e.SelectedItem as npOptionalCampaign).MaxRepForSlip){
                            OnNotify(new NSNotify()
                        {
                            Type = enumNotifyType.Warn,
                            Data = AppLocalization.WARN_CAMPCURRACCLIMIT
                        });
                        lstItems.SelectedItem = null;
                        return;

                        }

                    TmpSets.Clear();
                    TmpSets = null;
                }
                // Reached only when neither limit is set or neither is reached.
                Navigation.PushAsync(new pgOptionalCampaignEntry((e.SelectedItem as npOptionalCampaign)));
            }
            // Resetting the selection raises ItemSelected again with null, which the check at the
            // top ignores.
            lstItems.SelectedItem = null;
        }

        /// <summary>
        /// Row layout: the code in a larger dark gray label above the name in a medium gray label.
        /// </summary>
        private class ItemTemplate : ViewCell
        {
            public ItemTemplate()
            {
                var lblCode = new Label()
                {
                    Margin = new Thickness(10, 0, 4, 0),
                    TextColor = Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Large),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                var lblName = new Label()
                {
                    Margin = new Thickness(10, 0, 4, 0),
                    TextColor = Colors.MediumGrey,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                lblCode.SetBinding(Label.TextProperty, "Code");
                lblName.SetBinding(Label.TextProperty, "Name");

                var stackLayout = new StackLayout()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };

                stackLayout.Children.Add(lblCode);
                stackLayout.Children.Add(lblName);

                View = stackLayout;
            }
        }

    }
}
