/*
 * Shows a list of warehouse operations and opens the matching slip, shipping or serial page when a
 * row is tapped. ConstructUI builds a ListView with a translucent busy overlay on top. Each time
 * the page appears, RefreshItems rebuilds the rows from boolean parameter flags and binds them,
 * and the ItemSelected handler is attached. That handler is detached again when the page
 * disappears. The selection handler maps each row's OId to a target page, and reads the navigation
 * host from Application.Current.Properties["AMP"], which it expects to hold an NSMasterPage.
 */
#region USING_DIRECTIVES
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xamarin.Forms;

using DLToolkit.Forms.Controls;
using Newtonsoft.Json;
using Plugin.Media.Abstractions;
using TK.CustomMap;
using TK.CustomMap.Api.Google;
using QRCoder;
using ZXing;
using ZXing.Common;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;
using teltaRia.Core.Utils;
using teltaRia.Resx;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using ImageCircle.Forms.Plugin.Abstractions;
using static teltaRia.Core.Data.ODataService;
using mobileNSCoreLib.Checker;

#endregion

namespace teltaRia.Pages.WMS
{
    public class pgOperation : NSPage
    {        
        #region CLASSES
        /// <summary>
        /// Row model for the operation list. This page fills only OId, Title and ImgSrc. OId is the
        /// key that lstItems_ItemSelected switches on, so the OIds set in PopulateListAsync and the
        /// cases in the handler must stay in step.
        /// </summary>
        public class nReportListItem
        {
            public int OId { get; set; }
            public String Title { get; set; }
            public String Descp { get; set; }
            public enumReportType RType { get; set; }
            public enumReport Report { get; set; }
            public ImageSource ImgSrc { get; set; }
        }
        /// <summary>
        /// Cell layout for one row: a circular image on the left, with the title and description
        /// stacked on its right. Values arrive only through bindings, so the same cell can be
        /// reused for any row when the list recycles cells.
        /// </summary>
        public class ReportListItemTemplate : ViewCell
        {
            public ReportListItemTemplate()
            {
                // Title label. NoWrap keeps it on one line so the row fits the fixed 72-unit row
                // height set in ConstructUI.
                var lbl = new Label
                {
                    TextColor = Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Large),
                    LineBreakMode = LineBreakMode.NoWrap,
                    FontAttributes = FontAttributes.Bold
                };

                var lbl2 = new Label
                {
                    TextColor = Colors.LightGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Standart),
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                };

                // The 64x64 image plus its 3-unit border sits inside the 72-unit row with a little
                // vertical room to spare.
                var img = new CircleImage()
                {
                    HorizontalOptions = LayoutOptions.Start,
                    BorderColor = Color.White,
                    FillColor = Color.Transparent,
                    BorderThickness = 3,
                    HeightRequest = 64,
                    WidthRequest = 64
                };

                // These binding paths are plain strings that must match the property names of
                // nReportListItem. A rename there leaves the label blank instead of causing a
                // compile error.
                lbl.SetBinding(Label.TextProperty, "Title");
                lbl2.SetBinding(Label.TextProperty, "Descp");
                img.SetBinding(Image.SourceProperty, "ImgSrc");

                var mainStackLayout = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = {
                                img,
                                 new StackLayout
                                 {
                                     Padding = new Thickness(0, 0, 0, 0),
                                     Orientation = StackOrientation.Vertical,
                                     HorizontalOptions = LayoutOptions.FillAndExpand,
                                     VerticalOptions = LayoutOptions.Center,
                                     Spacing = 2,
                                     Children = {  lbl, lbl2 }
                                 }
                              }
                };

                View = mainStackLayout;
            }
        }
        #endregion
        #region VARIABLES        
        /// <summary>
        /// List view whose ItemsSource is replaced with a new list on every refresh.
        /// </summary>
        private ListView lstItems;
        /// <summary>
        /// Holds the rows of the latest refresh. PopulateListAsync assigns a new instance rather
        /// than clearing this one.
        /// </summary>
        private List<nReportListItem> items = new List<nReportListItem>();
        /// <summary>
        /// Overlay that covers the list while rows are loading. It is made visible at the start of
        /// RefreshItems and hidden again at its end.
        /// </summary>
        private StackLayout stackind;
        private ActivityIndicator indicator;
        #endregion
        #region PAGEMETHODS
        /// <summary>
        /// Builds the page's view tree: an AbsoluteLayout holding the list and the busy overlay,
        /// both stretched to fill the page. It also stamps the current time under the "VDS"
        /// property and writes an open entry to the system log.
        /// </summary>
        public override void ConstructUI()
        {
            Application.Current.Properties["VDS"] = DateTime.Now;
            bool dbg = AppVALVIVIO.IsDebugMode;
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, enumMNo.WMSList, null, AppLocalization.LBL_PROCESSTYPE);
            this.Title = AppLocalization.LBL_PROCESSTYPE;

            indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false
            };

            // RecycleElement reuses cell instances as the list scrolls, which works here because
            // ReportListItemTemplate sets everything through bindings. With HasUnevenRows off,
            // every row gets the same height of 72.
            lstItems = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(ReportListItemTemplate)),
                HasUnevenRows = false,
                RowHeight = 72
            };

            var stack = new StackLayout() { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };
            stack.Children.Add(lstItems);


            // The Color.FromRgba int overload takes 0–255 channels, so an alpha of 10 gives a very
            // faint dark tint, about 4% opacity, over the list.
            stackind = new StackLayout
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 10),
                Children = { indicator }
            };

            // With AbsoluteLayoutFlags.All, every value is proportional. A width and height of 1
            // take the full parent size, and x = 1 then places the child at (parentWidth −
            // childWidth) × 1 = 0. So the rectangle (1,1,1,1) fills the whole layout.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(stack, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stack, AbsoluteLayoutFlags.All);

            AbsoluteLayout absLayout = new AbsoluteLayout();
            // Children are drawn in the order they are added, so stackind, added second, lies
            // above the list while it is visible.
            absLayout.Children.Add(stack);
            absLayout.Children.Add(stackind);


            this.Content = absLayout;

            dbg = AppVALVIVIO.IsDebugMode;
            base.ConstructUI();
        }       

        /// <summary>
        /// Builds a new row list from parameter flags. Rows appear in the order of the checks
        /// below, not in OId order, so OId 4 is listed after OId 28. Any exception is caught and
        /// dropped, which leaves the rows added before the failure in place. Because of that,
        /// RefreshItems still binds a partial list.
        /// </summary>
        async Task PopulateListAsync()
        {
            // ConfigureAwait(false) lets the rest of this method continue off the UI context. The
            // code after it touches only the items field and parameter lookups, not any view.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            // A fresh instance gives RefreshItems a different reference to assign to ItemsSource,
            // so the list view rebinds. The previously bound list is left untouched.
            items = new List<nReportListItem>();

            try
            {
                if (ParamHelper.GetBoolParameterValue("P1055"))
                {
                    // FromStream takes a factory, so the avatar bytes are produced from the given
                    // initials only when the image source asks for a stream, not at the moment the
                    // row is created.
                    items.Add(new nReportListItem() { OId = 1, Title = AppLocalization.LBL_GOODSRECEIPT_INV, ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("AF"))) });
                }

                if (ParamHelper.GetBoolParameterValue("P1062"))
                {
                    items.Add(new nReportListItem() { OId = 2, Title = AppLocalization.LBL_GOODSRECEIPT_WB, ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("AI"))) });
                }

                if (ParamHelper.GetBoolParameterValue("P1063"))
                {
                    items.Add(new nReportListItem() { OId = 20, Title = AppLocalization.LBL_SALESRETURNINVOICE, ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("MIF"))) });
                }

                if (ParamHelper.GetBoolParameterValue("P1064"))
                {
                    items.Add(new nReportListItem() { OId = 21, Title = AppLocalization.LBL_SALESRETURNWAYBILL, ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("MII"))) });
                }

                if (ParamHelper.GetBoolParameterValue("P1070"))
                {
                    items.Add(new nReportListItem() { OId = 25, Title = AppLocalization.LBL_SALESINVOICE, ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("SF"))) });
                }

                if (ParamHelper.GetBoolParameterValue("P1071"))
                {
                    items.Add(new nReportListItem() { OId = 26, Title = AppLocalization.LBL_SALESWAYBILL, ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("SI"))) });
                }

                if (ParamHelper.GetBoolParameterValue("P1074"))
                {
                    items.Add(new nReportListItem() { OId = 27, Title = AppLocalization.LBL_PURCHASERETURNINVOCE, ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("AIF"))) });
                }

                if (ParamHelper.GetBoolParameterValue("P1075"))
                {
                    items.Add(new nReportListItem() { OId = 28, Title = AppLocalization.LBL_PURCHASERETURNWAYBILL, ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("AII"))) });
                }

                if (ParamHelper.GetBoolParameterValue("P1056"))
                {
                    items.Add(new nReportListItem() { OId = 4, Title = AppLocalization.LBL_WAREHOUSEISSUE, ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("AC"))) });
                }

                if (ParamHelper.GetBoolParameterValue("P1057"))
                {
                    items.Add(new nReportListItem() { OId = 5, Title = AppLocalization.LBL_WAREHOUSERECEIVE, ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("AG"))) });
                }

                if (ParamHelper.GetBoolParameterValue("P1058"))
                {
                    items.Add(new nReportListItem() { OId = 6, Title = AppLocalization.LBL_WAREHOUSETRANSFER, ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("DAT"))) });
                }

                if (ParamHelper.GetBoolParameterValue("P1059"))
                {
                    items.Add(new nReportListItem() { OId = 7, Title = AppLocalization.LBL_CYCLECOUNTING, ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("SYF"))) });
                }

                if (ParamHelper.GetBoolParameterValue("P1078"))
                {
                    // P1078 adds two rows at once. Their titles are literal strings rather than
                    // AppLocalization resources.
                    items.Add(new nReportListItem() { OId = 9999, Title = "Fatura Kontrol(Fatura)", ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("FKF"))) });
                    items.Add(new nReportListItem() { OId = 9991, Title = "Fatura Kontrol(S.Araç.Yük)", ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("FKA"))) });
                }

                // P1320 takes precedence over P1080. Both produce a row with the same title, but
                // if both flags are true only OId 103 is added. OId 103 opens pgECSReadlips, while
                // OId 102, added only when P1320 is false and P1080 is true, opens
                // pgWMSShippingLoad.
                if (ParamHelper.GetBoolParameterValue("P1320"))
                {
                    items.Add(new nReportListItem() { OId = 103, Title = AppLocalization.LBL_PROCESSDISPATCHORDER, ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("SE"))) });
                }
                else
                {
                    if (ParamHelper.GetBoolParameterValue("P1080"))
                    {
                        items.Add(new nReportListItem() { OId = 102, Title = AppLocalization.LBL_PROCESSDISPATCHORDER, ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("SE"))) });
                    }
                }

                if (ParamHelper.GetBoolParameterValue("P1082"))
                {
                    items.Add(new nReportListItem() { OId = 300, Title = "Seri Envanter Ekle", ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("SK"))) });
                }

                if (ParamHelper.GetBoolParameterValue("P1083"))
                {
                    items.Add(new nReportListItem() { OId = 301, Title = "Seri Durum Değiştir", ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar("SD"))) });
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Shows the overlay, rebuilds the rows and binds them, then hides the overlay. The overlay
        /// is hidden whether loading succeeded or failed. As an async void method it is not awaited
        /// by callers, and any exception from the await is reported through OnNotify and the system
        /// log instead of reaching the caller.
        /// </summary>
        public async void RefreshItems()
        {
            bool dbg = AppVALVIVIO.IsDebugMode;
            stackind.IsVisible = true;
            indicator.IsRunning = true;
            try
            {
                // This await keeps the captured context, so the ItemsSource assignment after it
                // runs back on the context RefreshItems was called from.
                await PopulateListAsync();
                lstItems.ItemsSource = items;
            }
            catch (Exception ex)
            {
                // The user sees the localized error label followed by the exception text. The log
                // entry below records only the label.
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message});
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, enumMNo.WMSList, null, "WMSList=>" + AppLocalization.LBL_ERRWHLPOP);
            }
            stackind.IsVisible = false;
            indicator.IsRunning = false;
            dbg = AppVALVIVIO.IsDebugMode;
        }
        #endregion
        #region EVENTS
        /// <summary>
        /// Clears the "CST" and "CREATEDSERIAL" properties and reloads the list each time the page
        /// becomes visible. RefreshItems is not awaited, so the handler subscription and
        /// base.OnAppearing run while the rows are still loading.
        /// </summary>
        protected override void OnAppearing()
        {
            Application.Current.Properties["CST"] = null;

            RefreshItems();

            // Subscribing here and unsubscribing in OnDisappearing keeps one subscription per
            // visible period. Without the matching removal, each return to the page would add
            // another handler, and a single tap would navigate several times.
            this.lstItems.ItemSelected += this.lstItems_ItemSelected;
            Application.Current.Properties["CREATEDSERIAL"] = null;
            base.OnAppearing();
        }
        protected override void OnDisappearing()
        {
            this.lstItems.ItemSelected -= this.lstItems_ItemSelected;
            base.OnDisappearing();
        }

        /// <summary>
        /// Sends the tapped row to its target page by OId. OIds 1 through 28 open pgWMSSlip with
        /// the matching slip type after clearing "PRFL". For example, OId 25 opens a SalesInvoice
        /// slip. The remaining OIds open their own pages.
        /// </summary>
        void lstItems_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // The guard is needed because clearing SelectedItem at the end of this handler raises
            // ItemSelected again, this time with a null item.
            if (e.SelectedItem != null)
            {
                // The "as" cast is dereferenced directly, so this relies on the list holding only
                // nReportListItem objects, which PopulateListAsync guarantees.
                if ((e.SelectedItem as nReportListItem).OId == 1)
                {
                    // "PRFL" is reset before every slip page is created. The shipping and serial
                    // branches below leave it unchanged.
                    Application.Current.Properties["PRFL"] = null;
                    (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgWMSSlip(enumSlipType.PurchaseInvoice, null));
                }
                else if ((e.SelectedItem as nReportListItem).OId == 2)
                {
                    Application.Current.Properties["PRFL"] = null;
                    (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgWMSSlip(enumSlipType.PurchaseWaybill, null));
                }
                else if ((e.SelectedItem as nReportListItem).OId == 7)
                {
                    Application.Current.Properties["PRFL"] = null;
                    (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgWMSSlip(enumSlipType.CycleCountSlip, null));
                }
                else if ((e.SelectedItem as nReportListItem).OId == 20)
                {
                    Application.Current.Properties["PRFL"] = null;
                    (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgWMSSlip(enumSlipType.SalesReturnInvoice, null));
                }
                else if ((e.SelectedItem as nReportListItem).OId == 21)
                {
                    Application.Current.Properties["PRFL"] = null;
                    (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgWMSSlip(enumSlipType.SalesReturnDispatch, null));
                }
                else if ((e.SelectedItem as nReportListItem).OId == 25)
                {
                    Application.Current.Properties["PRFL"] = null;
                    (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgWMSSlip(enumSlipType.SalesInvoice, null));
                }
                else if ((e.SelectedItem as nReportListItem).OId == 26)
                {
                    Application.Current.Properties["PRFL"] = null;
                    (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgWMSSlip(enumSlipType.SalesDispatch, null));
                }
                else if ((e.SelectedItem as nReportListItem).OId == 27)
                {
                    Application.Current.Properties["PRFL"] = null;
                    (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgWMSSlip(enumSlipType.PurchaseReturnInvoice, null));
                }
                else if ((e.SelectedItem as nReportListItem).OId == 28)
                {
                    Application.Current.Properties["PRFL"] = null;
                    (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgWMSSlip(enumSlipType.PurchaseReturnWaybill, null));
                }
                else if ((e.SelectedItem as nReportListItem).OId == 4)
                {
                    Application.Current.Properties["PRFL"] = null;
                    (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgWMSSlip(enumSlipType.WarehouseIssue, null));
                }
                else if ((e.SelectedItem as nReportListItem).OId == 5)
                {
                    Application.Current.Properties["PRFL"] = null;
                    (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgWMSSlip(enumSlipType.WarehouseReceive, null));
                }
                else if ((e.SelectedItem as nReportListItem).OId == 6)
                {
                    Application.Current.Properties["PRFL"] = null;
                    (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgWMSSlip(enumSlipType.WarehouseTransfer, null));
                }                
                else if ((e.SelectedItem as nReportListItem).OId == 102)
                {
                    // OId 102 goes through the master page's NavigatePage, while OId 103 pushes
                    // onto the master page's own navigation stack.
                    var pg = new pgWMSShippingLoad();
                    (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(pg);
                }
                else if ((e.SelectedItem as nReportListItem).OId == 103)
                {
                    (Application.Current.Properties["AMP"] as NSMasterPage).Navigation.PushAsync(new pgECSReadlips());
                }
                else if ((e.SelectedItem as nReportListItem).OId == 300)
                {
                    // OIds 300 and 301 push onto this page's navigation stack rather than going
                    // through the master page. The push is not awaited.
                    Navigation.PushAsync(new pgCreateSerial(null, null));
                }
                else if ((e.SelectedItem as nReportListItem).OId == 301)
                {
                    Navigation.PushAsync(new pgSerialState());
                }
            }
            // Clearing the selection removes the highlight and lets the same row fire ItemSelected
            // again when it is tapped next time.
            lstItems.SelectedItem = null;
        }

        #endregion
    }
}
