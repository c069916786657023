/*
 * Shows a list of pending slips fetched from the WMS REST service and lets the user mark a
 * selected slip as delivered. When the page appears, RefreshItems shows a busy overlay, loads the
 * slips, sorts them by Oid and binds them to the ListView, then hides the overlay. Selecting a row
 * opens an action sheet. After a confirmed delivery, the slip's Oid is pushed to the service and
 * the list is reloaded. The itmList field carries the fetched data from PopulateListAsync to
 * RefreshItems, so the fetch must finish before it is read.
 */
using mobileNSCoreLib;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Linq;
using teltaRia.Core.Objects;
using mobileNSCoreLib.Objects;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using mobileNSCoreLib.UI;
using teltaRia.Core.UI;
using Acr.UserDialogs;

namespace teltaRia.Pages.WMS
{
    public class pgECSlips : ContentPage, mobileNSCoreLib.Paging.INSPage
    {
        /// <summary>
        /// Overlay layer that holds the activity indicator; it is shown only while RefreshItems is
        /// loading.
        /// </summary>
        StackLayout stackind;
        ActivityIndicator indicator;

        ListView lst;
        /// <summary>
        /// Filled by PopulateListAsync and read by RefreshItems right after it.
        /// </summary>
        List<raECSlip> itmList = new List<raECSlip>();

        public pgECSlips()
        {
            ConstructUI();
        }

        void ConstructUI()
        {
            // Records a system log entry that this page was opened.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Task, null, teltaRia.Resx.AppLocalization.LBL_AVAILABLETASKS);

            Title = teltaRia.Resx.AppLocalization.LBL_PENDINGDISPATCHES;

            indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false
            };

            // RecycleElement reuses cells as rows scroll, so each cell shows only what its
            // bindings supply; the fixed 76 row height matches the BoxView height in ItemTemplate.
            lst = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
                HasUnevenRows = false,
                RowHeight=76
            };

            StackLayout s = new StackLayout() { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Children = { lst } };

            // The int overload of FromRgba uses a 0–255 scale, so an alpha of 10 gives black at
            // about 4% opacity, a faint tint behind the spinner.
            stackind = new StackLayout { IsVisible = false, BackgroundColor = Color.FromRgba(0, 0, 0, 10), Children = { indicator } };

            // With AbsoluteLayoutFlags.All these bounds are proportional, so a size of 1,1 makes
            // the overlay cover the whole page.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(s, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(s, AbsoluteLayoutFlags.All);

            // Children added later are drawn on top, so stackind sits over the list and covers it
            // while visible.
            AbsoluteLayout al = new AbsoluteLayout() { Children = { s, stackind } };

            Content = al;
        }

        async Task PopulateListAsync()
        {
            // ConfigureAwait(false) lets the following service call continue off the UI thread.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            itmList = AppVALVIVIO.restServiceManager.WMS_GetECSlips();
        }

        /// <summary>
        /// Runs for each page appearance, each RefreshPage call and each confirmed delivery. The
        /// overlay is hidden after the try/catch, so it is cleared on both success and failure.
        /// </summary>
        public async void RefreshItems()
        {
            stackind.IsVisible = true;
            indicator.IsRunning = true;

            try
            {
                // This await captures the caller's context, so the lines after it run back on the
                // UI context.
                await PopulateListAsync();

                List<raECSlip> NewSource = null;
                // Sorts ascending by Oid, so rows keep a stable order across refreshes; for
                // example, Oids 7, 3 and 5 are shown as 3, 5, 7.
                NewSource = itmList.OrderBy(o => o.Oid).ToList();

                lst.ItemsSource = NewSource;

            }
            catch (Exception sg)
            {
                // Shows a localized error with the exception message and also writes it to the
                // system log; the list keeps its previous ItemsSource.
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = $"{teltaRia.Resx.AppLocalization.LBL_ERRWHLPOP} - {sg.Message}" });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Task, null, $"RefreshItems() =>{sg.Message}");
            }

            stackind.IsVisible = false;
            indicator.IsRunning = false;
        }

        public void OnNotify(mobileNSCoreLib.Objects.NSNotify data)
        {
            (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(data);
        }

        /// <summary>
        /// Lets the paging framework request a reload through INSPage.
        /// </summary>
        public void RefreshPage()
        {
            RefreshItems();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            RefreshItems();
            // The handler is attached here and detached in OnDisappearing, so each reappearance
            // leaves exactly one subscription.
            lst.ItemSelected += Lst_ItemSelected;
        }

        protected override void OnDisappearing()
        {
            lst.ItemSelected -= Lst_ItemSelected;
            base.OnDisappearing();
        }

        private void Lst_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {

            // Setting SelectedItem to null at the end of this handler raises ItemSelected again
            // with a null item; this return ignores that second call.
            if (e.SelectedItem == null) return;

            ActionSheetConfig config = new ActionSheetConfig();
            config.SetTitle(null);
            config.SetCancel(teltaRia.Resx.AppLocalization.BTN_CANCEL.ToUpper());

            config.Add("TESLİM ET", async () =>
            {
                // The delivery is pushed only after the user confirms in this alert.
                if (await DisplayAlert(teltaRia.Resx.AppLocalization.LBL_WARN, "TESLİM EDİLDİ OLARAK İŞARETLENECEK?", teltaRia.Resx.AppLocalization.BTN_YES, teltaRia.Resx.AppLocalization.BTN_NO))
                {
                    try
                    {
                        // The slip comes from the event args captured by this lambda, so clearing
                        // lst.SelectedItem below does not change which Oid is sent.
                        AppVALVIVIO.restServiceManager.PushECOrderStateDelivered((e.SelectedItem as raECSlip).Oid);
                    }
                    catch (Exception sg)
                    {
                        OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = $"Durum Atanamadı!{sg.Message}" });
                    }

                    // Reloads even if the push failed, so the list reflects the service's current
                    // state.
                    RefreshItems();
                }
               
            });

            config.Add("İADE AL", () =>
            {

            });

            // ActionSheet shows the dialog and returns at once; the chosen action runs later as a
            // callback.
            Acr.UserDialogs.UserDialogs.Instance.ActionSheet(config);

            // Clears the highlight so that tapping the same row again raises ItemSelected.
            lst.SelectedItem = null;
        }

        /// <summary>
        /// Cell layout for one slip. It has a red strip on the left and a middle column with Name
        /// above a row of FormattedGrandTotal, Neighbourhood and a green badge showing TelNo. A
        /// right column shows SlipNo above an image.
        /// </summary>
        public class ItemTemplate : ViewCell
        {
            public ItemTemplate()
            {
                Label lblCity = new Label() { TextColor = Colors.DarkGray, FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(NSFontSize.S), FontAttributes = FontAttributes.Bold };

                Label lblUser = new Label() { TextColor = Color.FromHex("#FFA726"), FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(NSFontSize.S), HorizontalOptions = LayoutOptions.FillAndExpand };
                Label lblSlip = new Label() { TextColor = Colors.LightGray, FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(NSFontSize.XS), FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.FillAndExpand };
                Label lblGrandTotal = new Label() { TextColor = Colors.DarkGray, FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(NSFontSize.XL), FontAttributes = FontAttributes.Bold };

                BoxView boxColor = new BoxView() { BackgroundColor = Color.Red, WidthRequest = 6, HeightRequest = 76, VerticalOptions = LayoutOptions.FillAndExpand };

                Label lblColor = new Label() { TextColor = Color.White, FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(NSFontSize.S), FontAttributes = FontAttributes.Bold, };
                Frame frame = new Frame() { CornerRadius = 6, Padding = new Thickness(6), BackgroundColor = Color.Green, Content = new StackLayout() { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand, Children = { lblColor } }, HorizontalOptions = LayoutOptions.End, WidthRequest = 90 };

                Image img = new Image { WidthRequest = 32, HeightRequest = 32 };


                #region BIND

                // The binding paths are resolved by name against each row's BindingContext at
                // runtime, so a misspelled path leaves the label empty instead of failing.
                lblCity.SetBinding(Label.TextProperty, "Name");
                lblSlip.SetBinding(Label.TextProperty, "SlipNo");
                lblUser.SetBinding(Label.TextProperty, "Neighbourhood");
                lblColor.SetBinding(Label.TextProperty, "TelNo");
                lblGrandTotal.SetBinding(Label.TextProperty, "FormattedGrandTotal");
                #endregion

                var cellWrapper = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = {
                        boxColor,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Vertical,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding=new Thickness(6,6,0,0),
                            Spacing=2,
                            Children = {
                                lblCity,
                                new StackLayout
                                {
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    Orientation = StackOrientation.Horizontal,
                                    Children = {
                                        lblGrandTotal,
                                        new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Children = { lblUser } },
                                        frame,
                                    }
                                },
                            }
                        },

                        new StackLayout
                            {
                                Orientation = StackOrientation.Vertical,
                                HorizontalOptions = LayoutOptions.End,
                                 Padding=new Thickness(6,6,6,0),
                                Children =
                                {
                                   lblSlip,
                                   img
                                }
                            },

                    }
                };

                StackLayout stack = new StackLayout { Padding = new Thickness(0, 0, 0, 0), Orientation = StackOrientation.Horizontal, BackgroundColor = Color.Transparent, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center, Spacing = 2, Children = { cellWrapper } };

                View = stack;
            }
        }
    }
}
