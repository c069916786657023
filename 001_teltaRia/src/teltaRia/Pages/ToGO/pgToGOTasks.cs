/*
 * Shows the signed-in user's ToGO duties in a list and opens a duty's detail page when a row is
 * tapped. Each time the page appears, RefreshItems shows a translucent overlay with a spinner,
 * fetches the duty list through the REST service manager, sorts it by creation time and binds it
 * to the ListView. Errors are shown to the user through the application's notify handler and
 * written to the system log. The ItemSelected handler is attached only while the page is visible.
 * ItemTemplate draws each row from properties of the bound list item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Xamarin.Forms;

namespace teltaRia.Pages.ToGO {

    public class pgToGOTasks : ContentPage, INSPage {

        /// <summary>
        /// Translucent overlay holding the spinner. It stacks above the list, so while it is
        /// visible it covers the list.
        /// </summary>
        private StackLayout stackind;
        private ActivityIndicator indicator;
        private ListView lst;

        /// <summary>
        /// Holds the last unsorted result from the service. It starts empty so RefreshItems can
        /// sort it even before any fetch has filled it.
        /// </summary>
        private List<NSToGoDutyList> itmList = new List<NSToGoDutyList>();

        public pgToGOTasks() {
            this.ConstructUI();
        }

        private void ConstructUI() {
            // Writes an Open entry to the system log once, when the page is built, not each time
            // it appears.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Task, null, AppLocalization.LBL_AVAILABLETASKS);
            base.Title = AppLocalization.LBL_AVAILABLETASKS;

            AbsoluteLayout alayout = new AbsoluteLayout();

            //Loading indicator
            indicator = new ActivityIndicator {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false
            };

            // RecycleElement reuses cells while scrolling. The fixed 76 row height matches the
            // height requested by the red bar in ItemTemplate.
            lst = new ListView(ListViewCachingStrategy.RecycleElement) {
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
                HasUnevenRows = false,
                RowHeight = 76
            };

            StackLayout sl = new StackLayout { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Children = { lst } };

            // An alpha of 10 out of 255 only lightly dims what lies underneath.
            stackind = new StackLayout { IsVisible = false, Children = { indicator }, BackgroundColor = Color.FromRgba(0, 0, 0, 10) };

            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1f, 1f, 1f, 1f)); // for relative, width and height must be between 0.0 and 1.0, since 1 = 100%
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(sl, new Rectangle(1f, 1f, 1f, 1f)); // for relative, width and height must be between 0.0 and 1.0, since 1 = 100%
            AbsoluteLayout.SetLayoutFlags(sl, AbsoluteLayoutFlags.All);

            alayout.Children.Add(sl);
            // Children added later are drawn on top, so the overlay must come after the list to
            // cover it.
            alayout.Children.Add(stackind);

            Content = alayout;
        }

        private async Task PopulateListAsync() {
            // ConfigureAwait(false) lets the service call after the delay run off the UI thread.
            // RefreshItems awaits this method without it, so RefreshItems resumes on the UI thread
            // before it touches the ListView.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
            // Replaces the field outright, so repeated refreshes never build up old items.
            itmList = AppVALVIVIO.restServiceManager.GetToGOMyDutyList();
        }

        /// <summary>
        /// Declared async void, so callers cannot await it. The catch block handles failures from
        /// the fetch and the sort, so the overlay is hidden on both the success path and the error
        /// path.
        /// </summary>
        public async void RefreshItems() {
            stackind.IsVisible = true;
            indicator.IsRunning = true;

            try {
                await PopulateListAsync();

                // Sorts by CreatedOn, oldest first, into a new list, so itmList keeps the order
                // the service returned. For example, items created at 10:05, 09:00 and 11:30
                // display as 09:00, 10:05, 11:30.
                var data = itmList.OrderBy(o => o.CreatedOn).ToList();

                lst.ItemsSource = data;
            }
            catch (Exception ex) {
                // On failure ItemsSource is left unchanged, so the list keeps whatever it showed
                // before.
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Task, null, "RefreshItems() =>" + ex.Message);
            }

            stackind.IsVisible = false;
            indicator.IsRunning = false;
        }

        public void OnNotify(NSNotify data)
        {
            var notify = Application.Current as NSApplication;
            notify.OnNotify(data);
        }

        public void RefreshPage()
        {
            this.RefreshItems();
        }

        /// <summary>
        /// The refresh is started but not awaited, so the handler below is attached while loading
        /// is still in progress.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            this.RefreshItems();
            // Attached here and detached in OnDisappearing, so each time the page is shown the
            // handler is attached once and is never registered twice.
            lst.ItemSelected += Lst_ItemSelected;
        }

        protected override void OnDisappearing()
        {
            lst.ItemSelected -= Lst_ItemSelected;
            base.OnDisappearing();
        }

        /// <summary>
        /// Loads the full duty for the tapped row and pushes its detail page. Any failure in the
        /// lookup or the navigation is reported and logged the same way as in RefreshItems, and the
        /// user stays on the list.
        /// </summary>
        private async void Lst_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // SelectedItem becomes null when the selection is cleared. That raises this event too,
            // and there is nothing to open.
            if (e.SelectedItem == null)
            {
                return;
            }
            try
            {
                // The list rows carry only summary fields, so the full duty is fetched again by
                // its OID before the detail page is built.
                NSToGoDuty data = AppVALVIVIO.restServiceManager.GetToGOMyDuty((e.SelectedItem as NSToGoDutyList).OID);

                await this.Navigation.PushAsync(new pgToGODuty(data));
            }
            catch (Exception exc)
            {
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + exc.Message });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Task, null, AppLocalization.LBL_TASK + "->Lst_ItemSelected() =>" + exc.Message);
            }
        }

        /// Duty list view cell
        public class ItemTemplate : ViewCell
        {
            /// <summary>
            /// Builds one row with three parts: a thin red bar on the left, then the description
            /// and target name, then the date and status icon pushed to the right end.
            /// </summary>
            public ItemTemplate()
            {
                Label lblDesc = new Label
                {
                    TextColor = Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    FontAttributes = FontAttributes.Bold
                };

                Label lblJobStatus = new Label
                {
                    TextColor = Color.FromHex("#FFA726"),
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };

                Label lblDate = new Label
                {
                    TextColor = Colors.LightGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Micro),
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };

                // Fixed 6-unit-wide red strip running the full height of the row.
                BoxView bxBack = new BoxView
                {
                    BackgroundColor = Color.Red,
                    WidthRequest = 6,
                    HeightRequest = 76,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                Image imgJobStatus = new Image()
                {
                    WidthRequest = 32,
                    HeightRequest = 32
                };

                // The bindings look up these property names on each bound NSToGoDutyList. A name
                // that does not match leaves that view empty and does not throw.
                lblDesc.SetBinding(Label.TextProperty, "Description");
                lblDate.SetBinding(Label.TextProperty, "FormattedDate");
                lblJobStatus.SetBinding(Label.TextProperty, "TargetName");
                imgJobStatus.SetBinding(Image.SourceProperty, "TaskStatusImage");

                StackLayout layout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(0, 0, 0, 0),
                    Spacing = 2,
                    Children =
                    {
                        bxBack,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding = new Thickness(6, 6, 0, 0),
                            Spacing = 2,
                            Children =
                            {
                                lblDesc,

                                new StackLayout
                                {
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    Orientation = StackOrientation.Vertical,
                                    Children =
                                    {

                                        new StackLayout
                                        {
                                            HorizontalOptions = LayoutOptions.FillAndExpand,
                                            Children = {
                                                lblJobStatus,
                                            }
                                        }
                                    }
                                },
                            }
                        },
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.End,
                            Padding = new Thickness(6, 6, 6, 0),
                            Children =
                            {
                                lblDate,
                                imgJobStatus
                            }
                        }
                    }
                };

                StackLayout stckWrapper = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Padding = new Thickness(0, 0, 0, 0),
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = { layout },
                };

                // The wrapper adds only transparent spacing around the row layout; the cell's
                // content is this single stack.
                View = stckWrapper;
            }
        }
    }
}
