/*
 * Shows a list of slips fetched from the WMS REST service and opens a detail page for the one the
 * user taps. Each time the page appears, RefreshItems shows a busy overlay, PopulateListAsync
 * loads a fresh list into itmList on a background thread, and the result becomes the ListView's
 * ItemsSource. The selection handler is attached in OnAppearing and detached in OnDisappearing, so
 * only one handler is active while the page is visible. ItemTemplate draws each row by binding
 * labels to slip properties by name.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Activities;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;

using teltaRia.Core;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;

using System;
using System.Collections.Generic;

using Xamarin.Forms;

namespace teltaRia.Pages.WMS
{
    public class pgECSReadlips : ContentPage, INSPage
    {
        /// <summary>
        /// Overlay layer that holds the spinner; it is shown only while a load is running.
        /// </summary>
        StackLayout stackind;
        ActivityIndicator indicator;
        ListView lst = null;

        /// <summary>
        /// Each refresh replaces this with a new list rather than changing it in place, so the
        /// ListView shows a snapshot that does not update by itself.
        /// </summary>
        List<raECSlip> itmList = new List<raECSlip>();

        public pgECSReadlips()
        {
            ConstructUI();
        }

        void ConstructUI()
        {
            if (AppVALVIVIO.IsDebugMode) { }

            // Writes an open entry to the system log each time the page is built.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Task, null, AppLocalization.LBL_AVAILABLETASKS);
            Title = AppLocalization.LBL_PENDINGDISPATCHES;
            indicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };

            // RecycleElement reuses row cells while scrolling, so rows must get all their content
            // from bindings. The fixed 92 row height must leave room for the 76-high status bar
            // plus padding.
            lst = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
                HasUnevenRows = false,
                RowHeight = 92,
            };

            var sl = new StackLayout { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Children = { lst } };

            // The int overload of FromRgba takes 0–255 values, so an alpha of 10 is about 4%
            // black, a faint veil over the list.
            stackind = new StackLayout { IsVisible = false, BackgroundColor = Color.FromRgba(0, 0, 0, 10), Children = { indicator } };

            // With AbsoluteLayoutFlags.All, x and y are proportional to the free space. A
            // full-size child therefore sits at 0: for example (400 − 400) × 1 = 0. Both layers
            // fill the page.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1f, 1f, 1f, 1f));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(sl, new Rectangle(1f, 1f, 1f, 1f));
            AbsoluteLayout.SetLayoutFlags(sl, AbsoluteLayoutFlags.All);

            // The overlay is added after the list, so it is drawn on top and covers the list while
            // loading.
            Content = new AbsoluteLayout { Children = { sl, stackind } };

            if (AppVALVIVIO.IsDebugMode) { }
        }

        /// <summary>
        /// Fetches the slips into itmList. Errors go back to the caller, which catches them.
        /// </summary>
        async System.Threading.Tasks.Task PopulateListAsync()
        {
            // ConfigureAwait(false) lets the rest of this method run on a pool thread, so the
            // service call below does not block the UI.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
            if (AppVALVIVIO.IsDebugMode) { }

            itmList = AppVALVIVIO.restServiceManager.WMS_GetECReadSlips();

            if (AppVALVIVIO.IsDebugMode) { }
        }

        /// <summary>
        /// Starts a load without being awaited (async void). Every exception is caught here,
        /// because an escaped one could not be observed by the caller.
        /// </summary>
        public async void RefreshItems()
        {
            if (AppVALVIVIO.IsDebugMode) { }

            // The overlay is shown before the first await, so it appears at once.
            stackind.IsVisible = true;
            indicator.IsRunning = true;

            try
            {
                await PopulateListAsync();

                if (AppVALVIVIO.IsDebugMode) { }

                if (AppVALVIVIO.IsDebugMode) { }

                // Continuation after the await above runs on the UI context captured by this
                // method, which makes setting ItemsSource here valid.
                lst.ItemsSource = itmList;
            }
            catch (Exception e)
            {
                // Reports the failure to the user through the application's notify channel and
                // logs it. The list keeps whatever ItemsSource it had before.
                OnNotify(new NSNotify { Type = enumNotifyType.ModalAlert, Data = AppLocalization.LBL_ERRWHLPOP + " - " + e.Message });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Task, null, "RefreshItems() =>" + e.Message);
            }

            // Runs after both success and failure, so the overlay is always hidden once loading
            // ends.
            stackind.IsVisible = false;
            indicator.IsRunning = false;
            if (AppVALVIVIO.IsDebugMode) { }
        }

        /// <summary>
        /// Forwards the notification to the running NSApplication.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Application.Current as NSApplication).OnNotify(data);
        }

        public void RefreshPage() {
            RefreshItems();
        }

        /// <summary>
        /// Reloads the list each time the page becomes visible, including when the user returns
        /// from the detail page.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            RefreshItems();
            // This pairs with the unsubscribe in OnDisappearing. Without it, repeated appearances
            // would stack handlers and push several pages per tap.
            lst.ItemSelected += Lst_ItemSelected;
        }

        private void Lst_ItemSelected(object sender, SelectedItemChangedEventArgs e) {

            // Clearing SelectedItem below raises ItemSelected again with null; this return stops
            // that second event.
            if (e.SelectedItem == null)
                return;

            ((Application.Current.Properties["AMP"] as NSMasterPage).Navigation).PushAsync(new pgWMSECOrderRead((e.SelectedItem as raECSlip).Oid, e.SelectedItem as raECSlip));
            // Clears the highlight so the same slip can be tapped again.
            lst.SelectedItem = null;
        }

        protected override void OnDisappearing()
        {
            lst.ItemSelected -= Lst_ItemSelected;
            base.OnDisappearing();
        }

        /// <summary>
        /// One list row: a red bar, the name, the quantity and address side by side, the framed
        /// slip number, and the neighbourhood to the right.
        /// </summary>
        public class ItemTemplate : ViewCell
        {
            public ItemTemplate()
            {
                var lblName = new Label { TextColor = Colors.DarkGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium), FontAttributes = FontAttributes.Bold };
                var lblQty = new Label { TextColor = Color.FromHex("#FFA726"), FontSize = FontSizeHelper.GetFontSize(NSFontSize.Large), HorizontalOptions = LayoutOptions.FillAndExpand };
                var lblLoc = new Label { TextColor = Color.FromHex("#FFA726"), FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), HorizontalOptions = LayoutOptions.FillAndExpand };
                var lblsubloc = new Label { TextColor = Colors.LightGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Micro), FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.FillAndExpand };
                var lblProductName = new Label { TextColor = Colors.DarkGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Regular), FontAttributes = FontAttributes.Bold };
                // Vertical status bar at the top of the row; its 76 height fits inside the 92 row
                // height.
                var stkStatus = new BoxView { BackgroundColor = Xamarin.Forms.Color.Red, WidthRequest = 6, HeightRequest = 76, VerticalOptions = LayoutOptions.FillAndExpand };

                var stkStatusLabel = new Label { TextColor = Color.FromHex("#9d9d9d"), FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), FontAttributes = FontAttributes.Bold, VerticalTextAlignment = TextAlignment.Start, HorizontalTextAlignment = TextAlignment.Start };

                //Border Frame in StackLayout
                var stkStatusFrame = new Frame
                {
                    Margin = new Thickness(8, 8, 8, 8),
                    CornerRadius = 6,
                    Padding = new Thickness(6, 6, 6, 6),
                    BorderColor = Color.FromHex("#9d9d9d"),
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.Start,
                    WidthRequest = 90,
                    Content = new StackLayout
                    {
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        Children = {
                        stkStatusLabel
                    }
                    }
                };

                var stkCalender = new Xamarin.Forms.Image { WidthRequest = 32, HeightRequest = 32 };


                // Binding paths are plain strings matched against the bound slip's property names.
                // A renamed property leaves its label blank with no error.
                lblName.SetBinding(Label.TextProperty, "Name");
                lblsubloc.SetBinding(Label.TextProperty, "Neighbourhood");
                lblQty.SetBinding(Label.TextProperty, "Region");
                stkStatusLabel.SetBinding(Label.TextProperty, "SlipNoFormatted");
                lblProductName.SetBinding(Label.TextProperty, "FormattedQty");
                lblLoc.SetBinding(Label.TextProperty, "Address");

                // Nested layouts give the row's shape: the bar and main column stacked vertically,
                // with quantity, address and slip number frame on one horizontal line.
                var nrmaltem = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Padding = new Thickness(0, 0, 0, 0),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = {
                        stkStatus,
                        new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Padding = new Thickness(6, 6, 0, 0), Spacing = 2, Children = {
                            lblName,
                            new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, Children = {
                                lblProductName,
                                new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Padding = new Thickness(10, 10, 10, 10), Children = { lblLoc } },
                                stkStatusFrame } } } },
                        new StackLayout { Padding = new Thickness(6, 6, 6, 0), Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.End, Children = {
                            lblsubloc,
                            stkCalender } } } };

                var stkContent = new StackLayout { Orientation = StackOrientation.Vertical, Padding = new Thickness(0, 0, 0, 0), Children = { nrmaltem }, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center, BackgroundColor = Color.Transparent, Spacing = 2 };
                // Parent StackLayout for all elements
                View = stkContent;
            }
        }
    }
}
