/*
 * Shows route plan requests fetched from the REST service manager, newest first, with a floating
 * add button that opens a new-request page. ConstructUI builds the view tree: a ListView in an
 * AbsoluteLayout with a busy panel over it, all inside a RelativeLayout that pins the button to
 * the bottom-right corner. Its fields stay null until ConstructUI runs, so it must run before
 * OnAppearing, RefreshItems or OnDisappearing touch them. Each appearance attaches the button and
 * selection handlers and calls RefreshItems, which shows the busy panel, awaits PopulateListAsync
 * to replace itmList, sorts it and binds it. OnDisappearing detaches the same handlers, so each
 * appearance adds them only once.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using DLToolkit.Forms.Controls;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using FAB.Forms;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using Xamarin.Essentials;
using mobileNSCoreLib.ViewPort;

namespace teltaRia.Pages.Startup
{
    public class pgRouteRequestList : NSPage
    {
        ListView lstItems;
        /// <summary>
        /// Starts empty, so a sort before the first fetch gives an empty list; PopulateListAsync
        /// swaps in a whole new list rather than adding to this one.
        /// </summary>
        List<NSRoutePlanRequest> itmList = new List<NSRoutePlanRequest>();
        /// <summary>
        /// Busy panel that covers the list while RefreshItems is loading.
        /// </summary>
        StackLayout stackind;
        
        ActivityIndicator indicator;
        FloatingActionButton normalFab;


        public pgRouteRequestList() : base()
        {
        }
        public override void ConstructUI()
        {
            if (AppVALVIVIO.IsDebugMode) AppVALVIVIO.DebugHelper.PageSourceTrace();
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Startup, null, AppLocalization.LBL_ROUTEPLANREQUEST);

            Title = AppLocalization.LBL_ROUTEPLANREQUEST;

            indicator = new ActivityIndicator() { HorizontalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };
            // With HasUnevenRows false, every row gets the fixed 66-unit height, whatever
            // ItemTemplate requests.
            lstItems = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
                HasUnevenRows = false,
                RowHeight = 66
            };
            var stack = new StackLayout() { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Children = { lstItems } };

            // Alpha 10 on the 0–255 scale gives only a faint dark tint over the list while
            // loading.
            stackind = new StackLayout() { IsVisible = false, BackgroundColor = Color.FromRgba(0, 0, 0, 10) };
            stackind.Children.Add(indicator);

            // With AbsoluteLayoutFlags.All these values are proportions, so width and height are
            // 100% of the parent and the panel fills the whole area.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(stack, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stack, AbsoluteLayoutFlags.All);
            // stackind is added after stack, so it draws on top of the list when visible.
            AbsoluteLayout absoluteLayout =
                new AbsoluteLayout
                {
                    Children = { stack, stackind }
                };

            // The RelativeLayout lets the button float over the full-size AbsoluteLayout.
            RelativeLayout layout = new RelativeLayout();
            //initiate a standard fab
            normalFab = new FloatingActionButton();
            normalFab.Source = "ic_action_add.png";
            normalFab.Size = FabSize.Normal;
            normalFab.RippleColor = Color.Gray;
            normalFab.NormalColor = Colors.MainColor;
            //add the AbsoluteLayout itself
            layout.Children.Add(absoluteLayout,
                Constraint.RelativeToParent(
                                    (parent) =>
                                    {
                                        return parent.X;
                                    }),
                    Constraint.RelativeToParent(
                                    (parent) =>
                                    {
                                        return parent.Y;
                                    }),
                    Constraint.RelativeToParent(
                                    (parent) =>
                                    {
                                        return parent.Width;
                                    }),
                    Constraint.RelativeToParent(
                                    (parent) =>
                                    {
                                        return parent.Height;
                                    })
            );
              //add other sub layouts or views
            layout.Children.Add(normalFab,
                Constraint.RelativeToParent(
                                    (parent) =>
                                    {
                                        // Right-aligns the button with a 16-unit margin: a
                                        // 400-wide parent and a 56-wide button give x = 328.
                                        return parent.Width - normalFab.Width - 16; ;
                                    }),
                Constraint.RelativeToParent(
                                    (parent) =>
                                    {
                                        return parent.Height - normalFab.Height - 16; ;
                                    })
               );
            // The button's size is not known when the constraints first run; forcing a layout on
            // SizeChanged recomputes its position from the real size.
            normalFab.SizeChanged += (object sender, EventArgs args) => { layout.ForceLayout(); };

            // The button shows only when the PRM_NEWPOINT parameter is true; its Clicked handler
            // is still attached when hidden.
            normalFab.IsVisible = ParamHelper.GetBoolParameterValue(ParamHelper.PRM_NEWPOINT);
            //CONTENT
            Content = layout;
            if (AppVALVIVIO.IsDebugMode) AppVALVIVIO.DebugHelper.PageSourceTrace();
        }

        private async Task PopulateListAsync()
        {
            // ConfigureAwait(false) lets the rest of this method, including the synchronous
            // service call, continue off the UI thread, so the fetch does not freeze the page.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            if (AppVALVIVIO.IsDebugMode) AppVALVIVIO.DebugHelper.PageSourceTrace();
            // Any exception from the service call propagates to the catch in RefreshItems.
            itmList = AppVALVIVIO.restServiceManager.RRR_GetRoutePlanRequests(); 
            if (AppVALVIVIO.IsDebugMode) AppVALVIVIO.DebugHelper.PageSourceTrace();
        }

        /// <summary>
        /// As async void, callers cannot await it: OnAppearing continues as soon as the first await
        /// starts, and failures are reported only through the catch below.
        /// </summary>
        public async void RefreshItems()
        {
            if (AppVALVIVIO.IsDebugMode) AppVALVIVIO.DebugHelper.PageSourceTrace();
            stackind.IsVisible = true;
            indicator.IsRunning = true;
            try
            {
                // This await has no ConfigureAwait(false), so the code after it resumes on the
                // captured context before setting ItemsSource.
                await PopulateListAsync(); 
                if (AppVALVIVIO.IsDebugMode) AppVALVIVIO.DebugHelper.PageSourceTrace();
                List<NSRoutePlanRequest> lv = null;
                // Newest first: requests at 09:00 and 11:00 appear as 11:00, then 09:00; equal
                // times keep the order the service returned. A null itmList throws here and ends
                // up in the catch.
                lv = (from o in itmList
                      orderby o.RequestTime descending
                      select o).ToList<NSRoutePlanRequest>();
                if (AppVALVIVIO.IsDebugMode) AppVALVIVIO.DebugHelper.PageSourceTrace();
                lstItems.ItemsSource = lv;
            }
            catch (Exception Ex)
            {
                // On failure ItemsSource is left unchanged, so the list keeps whatever it showed
                // before; the message is shown in a dialog and logged as an error.
                OnNotify(new NSNotify() { Type = enumNotifyType.Dialog, Data = AppLocalization.LBL_ERRWHLPOP + " - " + Ex.Message });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Survey, null, "RefreshItems() =>" + Ex.Message);
            }
            // Runs after both the success path and the catch, so the busy panel is hidden either
            // way.
            stackind.IsVisible = false;
            indicator.IsRunning = false;
            if (AppVALVIVIO.IsDebugMode) AppVALVIVIO.DebugHelper.PageSourceTrace();
        }
        void NewItemClicked(object sender, EventArgs e)
        {
            // The push is not awaited; when that page is popped, OnAppearing runs again and
            // reloads the list.
            Navigation.PushAsync(new pgNewRouteRequest());
        }

        /// <summary>
        /// Clears the selection right away so no row stays highlighted and tapping the same row
        /// again raises ItemSelected again.
        /// </summary>
        private void LstCustomer_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (AppVALVIVIO.IsDebugMode) AppVALVIVIO.DebugHelper.PageSourceTrace();
            var itm = lstItems.SelectedItem;

            lstItems.SelectedItem = null;
        }

        protected override void OnAppearing()
        {
            if (AppVALVIVIO.IsDebugMode) AppVALVIVIO.DebugHelper.PageSourceTrace();
            // Resets the application-wide "CST" property to null each time the page shows.
            Xamarin.Forms.Application.Current.Properties["CST"] = null;

            // Attached on every appearance and detached in OnDisappearing; without the detach, a
            // second appearance would run the handler twice per tap.
            normalFab.Clicked += NewItemClicked;

            lstItems.ItemSelected += LstCustomer_ItemSelected;            
            // Not awaited, so the list reloads on every appearance while the page stays
            // responsive.
            RefreshItems();
            if (AppVALVIVIO.IsDebugMode) AppVALVIVIO.DebugHelper.PageSourceTrace();
        }

        protected override void OnDisappearing()
        {
            normalFab.Clicked -= NewItemClicked;
            lstItems.ItemSelected -= LstCustomer_ItemSelected;            
            base.OnDisappearing();
        }

        /// <summary>
        /// Row layout for one request: a red bar, the account name above the route name and a green
        /// duration badge, and the request time with a status image on the right.
        /// </summary>
        public class ItemTemplate : ViewCell
        {


            public ItemTemplate()
            {
                //Define the columns/fields to display...
                var lblTitle = new Label() { TextColor = Colors.DarkGray, FontSize=FontSizeHelper.GetFontSize(NSFontSize.Normal), FontAttributes= FontAttributes.Bold };
                var lblHour = new Label() { TextColor = Color.FromHex("#FFA726"), FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal), HorizontalOptions= LayoutOptions.FillAndExpand };
                var lblDateTime = new Label() { TextColor = Colors.LightGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), FontAttributes= FontAttributes.Bold, HorizontalOptions = LayoutOptions.FillAndExpand };
                // Red left-edge bar, visible only while the bound IsMandatory value is true.
                var mandatory = new BoxView() { BackgroundColor = Color.Red, WidthRequest = 6, HeightRequest = 76, VerticalOptions = LayoutOptions.FillAndExpand };

                var lblDuration = new Label() { TextColor = Color.White, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal), FontAttributes = FontAttributes.Bold };
                // Fixed 60-wide green badge, kept at the right end of its row, that holds the
                // formatted duration.
                var co = new Frame(){ CornerRadius=6, Padding=new Thickness(6,6,6,6), BackgroundColor=Color.Green,HorizontalOptions=LayoutOptions.End,
                    WidthRequest=60,
                    Content=new StackLayout() { VerticalOptions=LayoutOptions.FillAndExpand, HorizontalOptions=LayoutOptions.CenterAndExpand,
                        Children={lblDuration } } }; 

                

                //Image
                var img = new Image() { WidthRequest=32,HeightRequest=32 };

                // Binding paths are plain strings matched against the item's properties; a name
                // the item lacks leaves that view at its default without raising an error.
                lblTitle.SetBinding(Label.TextProperty, "CurrAccName");
                lblDateTime.SetBinding(Label.TextProperty, "FormattedRequestTime");
                lblHour.SetBinding(Label.TextProperty, "RouteDefName");
                lblDuration.SetBinding(Label.TextProperty, "FormattedDuration");
                img.SetBinding(Image.SourceProperty, "StatusImage");
                mandatory.SetBinding(BoxView.IsVisibleProperty, "IsMandatory");
                





                //Define our row's layout...
                var row1stck = new StackLayout()
                {

                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children =
                    {                       
                        mandatory,

                        new StackLayout()
                        {
                            Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(6, 6, 0, 0), Spacing = 2,
                            Children =
                            {
                                lblTitle,
                                new StackLayout()
                                {
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    Orientation = StackOrientation.Horizontal,
                                    Children =
                                    {
                                        new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand, Children = { lblHour } },
                                        co
                                    }
                                }
                            }
                        },
                        
                        new StackLayout()    { Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.End, Padding = new Thickness(6, 6,6,0),Children = { lblDateTime, img } },

                    }
                };

                //End...
                View = new StackLayout() { Orientation=StackOrientation.Vertical,Padding=new Thickness(0,0,0,0), BackgroundColor=Color.Transparent, HorizontalOptions=LayoutOptions.FillAndExpand, VerticalOptions=LayoutOptions.Center,
                    Spacing=2, Children = { row1stck} };
            }
        }
    }
}
