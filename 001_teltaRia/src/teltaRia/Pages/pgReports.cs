/*
 * Shows a page that lists the reports available on this device and opens the one the user picks.
 * Each time the page appears, RefreshItems shows a busy overlay and awaits PopulateListAsync,
 * which rebuilds the shared items list. That list holds custom reports fetched from the REST
 * service, plus built-in entries chosen from which local record sets exist and from string and
 * bool parameters. Selecting a row either pushes a report page, opens a category popup, or runs
 * PrepareDispatch. PrepareDispatch builds a dispatch slip from positive warehouse balances and
 * prints it.
 */
using ImageCircle.Forms.Plugin.Abstractions;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Resx;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using teltaRia.Pages.Reports;
using teltaRia.Pages.Popups;
using Acr.UserDialogs;

namespace teltaRia.Pages
{
    public class pgReports : NSPage
    {
        /// <summary>
        /// Bound to the items list after each refresh; its ItemSelected handler is attached only
        /// while the page is visible.
        /// </summary>
        ListView lstReports;
        /// <summary>
        /// Overlay that covers the list while a refresh runs; it holds the spinner and is shown and
        /// hidden together with it.
        /// </summary>
        StackLayout stackind;
        ActivityIndicator indicator;

        /// <summary>
        /// Replaced wholesale by PopulateListAsync on every refresh rather than cleared, and handed
        /// to lstReports.ItemsSource only after population finishes.
        /// </summary>
        List<nReportListItem> items = new List<nReportListItem>();

        /// <summary>
        /// Logs the page opening, builds the list and the overlay, and stacks them in one
        /// AbsoluteLayout; it does not load data, which waits for OnAppearing.
        /// </summary>
        public override void ConstructUI()
        {
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Reports, null, AppLocalization.LBL_REPORTS);

            Title = AppLocalization.LBL_REPORTS;

            // Starts hidden; RefreshItems toggles IsRunning while the parent overlay's visibility
            // controls whether it is seen.
            indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false
            };

            // RecycleElement reuses cells while scrolling, so every row value must come through
            // the template's bindings. Fixed rows of 72 leave room for the template's 64-unit
            // avatar.
            lstReports = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(ReportListItemTemplate)),
                HasUnevenRows = false,
                RowHeight = 72
            };

            StackLayout list = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    lstReports
                }
            };

            // The int overload of FromRgba works on a 0–255 scale, so alpha 10 gives a very faint
            // dark veil over the list while loading.
            stackind = new StackLayout()
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 10),
                Children = {
                    indicator
                }
            };

            // With AbsoluteLayoutFlags.All, all four values are proportional; width and height of
            // 1 make the view fill the layout, so the overlay and the list occupy the same area.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(list, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(list, AbsoluteLayoutFlags.All);

            // Children are drawn in insertion order, so stackind, added after list, sits on top of
            // it when visible.
            AbsoluteLayout al = new AbsoluteLayout();
            al.Children.Add(list);
            al.Children.Add(stackind);

            Content = al;

            base.ConstructUI();
        }

        /// <summary>
        /// Rebuilds items from scratch: remote custom reports first, then built-in entries in a
        /// fixed order, with each entry included only if its record-set and parameter checks pass.
        /// Errors are caught inside, so a failure leaves whatever was added before it rather than
        /// propagating.
        /// </summary>
        private async Task PopulateListAsync()
        {
            // ConfigureAwait(false) lets the rest of this method, including the service and
            // database calls, continue off the UI thread; the short delay forces that switch even
            // when the caller is on the UI thread.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            items = new List<nReportListItem>();

            try
            {
                // Custom reports are only requested when the REST service reports itself
                // available; a failure inside the inner try drops the remaining remote reports but
                // still lets the local entries below be added.
                if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                {
                    try
                    {
                        List<teltaRia.Core.Objects.NSMobileReport> reports = AppVALVIVIO.restServiceManager.GetGeneralReports();

                        foreach (NSMobileReport _i in reports)
                        {
                            // FromStream takes a factory, so the avatar from the first two title
                            // characters is created when the image loads, not here. All remote
                            // entries use Report Custom, which the selection handler checks before
                            // anything else.
                            items.Add(new nReportListItem()
                            {
                                OId = _i.Oid,
                                Title = _i.Title,
                                RType = enumReportType.XtraReport,
                                Report = enumReport.Custom,
                                ImgSrc = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(_i.Title.Substring(0, 2))))
                            });
                        }
                    }
                    catch
                    { }
                }


                // The summary reports below are offered only when at least one of the three slip
                // or collection record sets has rows.
                if (AppVALVIVIO.odService.IsRecordExists("EProductSlip") || AppVALVIVIO.odService.IsRecordExists("EOrderSlip") || AppVALVIVIO.odService.IsRecordExists("ECollection"))
                {
                    // The document summary appears if any of the four parameters differs from
                    // "01". For example, if only the collection parameter differs, both this entry
                    // and the collection summary below are added.
                    if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTCOLLECTION) != "01" ||
                        ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESORDER) != "01" ||
                        ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESINV) != "01" ||
                        ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESWYBILL) != "01")
                    {
                        items.Add(new nReportListItem()
                        {
                            OId = "1",
                            Title = AppLocalization.RP_DOCUMENTSUMMARY,
                            Descp = AppLocalization.RP_DOCUMENTSUMMARY_DESC,
                            Report = enumReport.DocumentSummary,
                            RType = enumReportType.List,
                            ImgSrc = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(AppLocalization.RP_DOCUMENTSUMMARY.Substring(0, 2))))
                        });
                    }

                    if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTCOLLECTION) != "01")
                    {
                        items.Add(new nReportListItem()
                        {
                            OId = "1",
                            Title = AppLocalization.RP_COLLECTIONSUMMARY,
                            Descp = AppLocalization.RP_COLLECTIONSUMMARY_DESC,
                            Report = enumReport.CollectionSummary,
                            RType = enumReportType.List,
                            ImgSrc = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(AppLocalization.RP_COLLECTIONSUMMARY.Substring(0, 2))))
                        });
                    }

                    // One parameter gates two entries, the order summary and the order item
                    // summary, so they always appear or vanish together.
                    if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESORDER) != "01")
                    {
                        items.Add(new nReportListItem()
                        {
                            OId = "1",
                            Title = AppLocalization.RP_ORDERSUMMARY,
                            Descp = AppLocalization.RP_ORDERSUMMARY_DESC,
                            Report = enumReport.OrderSummary,
                            RType = enumReportType.List,
                            ImgSrc = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(AppLocalization.RP_ORDERSUMMARY.Substring(0, 2))))
                        });
                        items.Add(new nReportListItem()
                        {
                            OId = "1",
                            Title = AppLocalization.RP_ORDERITEMSUMMARY,
                            Descp = AppLocalization.RP_ORDERITEMSUMMARY_DESC,
                            Report = enumReport.OrderItemSummary,
                            RType = enumReportType.List,
                            ImgSrc = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(AppLocalization.RP_ORDERITEMSUMMARY.Substring(0, 2))))
                        });
                    }

                    // Either of the two parameters is enough to add both the sales summary and the
                    // sales item summary.
                    if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESINV) != "01" ||
                        ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESWYBILL) != "01")
                    {
                        items.Add(new nReportListItem()
                        {
                            OId = "1",
                            Title = AppLocalization.RP_SALESSUMMARY,
                            Descp = AppLocalization.RP_SALESSUMMARY_DESC,
                            Report = enumReport.SalesSummary,
                            RType = enumReportType.List,
                            ImgSrc = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(AppLocalization.RP_SALESSUMMARY.Substring(0, 2))))
                        });
                        items.Add(new nReportListItem()
                        {
                            OId = "1",
                            Title = AppLocalization.RP_SALESITEMSUMMARY,
                            Descp = AppLocalization.RP_SALESITEMSUMMARY_DESC,
                            Report = enumReport.SalesItemSummary,
                            RType = enumReportType.List,
                            ImgSrc = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(AppLocalization.RP_SALESITEMSUMMARY.Substring(0, 2))))
                        });
                    }
                }


                // Uses the same any-of-four parameter test as the document summary, but
                // independently of the slip record check above, and additionally requires price
                // records.
                if ((ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTCOLLECTION) != "01" ||
                    ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESORDER) != "01" ||
                    ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESINV) != "01" ||
                    ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESWYBILL) != "01"))
                {
                    if (AppVALVIVIO.odService.IsRecordExists("ProductPrice"))
                    {
                        items.Add(new nReportListItem()
                        {
                            OId = "1",
                            Title = AppLocalization.RP_PRICELIST,
                            Descp = AppLocalization.RP_PRICELIST_DESC,
                            Report = enumReport.PriceList,
                            RType = enumReportType.List,
                            ImgSrc = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(AppLocalization.RP_PRICELIST.Substring(0, 2))))
                        });

                        // Both branches add an entry with the same title; only OId and Report
                        // differ. OId "200" with PriceList is added when the flag is true, and
                        // "201" with PriceListCategory when it is false. The selection handler
                        // tells them apart by OId.
                        if (ParamHelper.GetBoolParameterValue("P0898"))
                        {
                            items.Add(new nReportListItem()
                            {
                                OId = "200",
                                Title = AppLocalization.LBL_PRICEOFFERREPORT,
                                Descp = AppLocalization.LBL_PRICEOFFERREPORT_DESC,
                                Report = enumReport.PriceList,
                                RType = enumReportType.List,
                                ImgSrc = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(AppLocalization.RP_PRICELIST.Substring(0, 2))))
                            });
                        }
                        else
                        {
                            items.Add(new nReportListItem()
                            {
                                OId = "201",
                                Title = AppLocalization.LBL_PRICEOFFERREPORT,
                                Descp = AppLocalization.LBL_PRICEOFFERREPORT_DESC,
                                Report = enumReport.PriceListCategory,
                                RType = enumReportType.List,
                                ImgSrc = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(AppLocalization.RP_PRICELIST.Substring(0, 2))))
                            });
                        }
                    }
                }

                // Warehouse balance records unlock two entries, the general and the vehicle
                // balance reports.
                if (AppVALVIVIO.odService.IsRecordExists("WHBalance"))
                {
                    items.Add(new nReportListItem()
                    {
                        OId = "1",
                        Title = AppLocalization.RP_WHBALANCE,
                        Descp = AppLocalization.RP_WHBALANCE_DESC,
                        Report = enumReport.WHBalance,
                        RType = enumReportType.List,
                        ImgSrc = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(AppLocalization.RP_WHBALANCE.Substring(0, 2))))
                    });

                    items.Add(new nReportListItem()
                    {
                        OId = "1",
                        Title = AppLocalization.RP_WHBALANCEVEHICLE,
                        Descp = AppLocalization.RP_WHBALANCEVEHICLE_DESC,
                        Report = enumReport.WHBalanceVehicle,
                        RType = enumReportType.List,
                        ImgSrc = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(AppLocalization.RP_WHBALANCEVEHICLE.Substring(0, 2))))
                    });
                }

                if (AppVALVIVIO.odService.IsRecordExists("SRBalance"))
                {
                    // Reuses the warehouse balance title and description with the serial number
                    // label appended in parentheses, but maps to the SHBalance report.
                    items.Add(new nReportListItem()
                    {
                        OId = "1",
                        Title = AppLocalization.RP_WHBALANCE + "(" + AppLocalization.LBL_SERIALNO + ")",
                        Descp = AppLocalization.RP_WHBALANCE_DESC,
                        Report = enumReport.SHBalance,
                        RType = enumReportType.List,
                        ImgSrc = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(AppLocalization.RP_WHBALANCE.Substring(0, 2))))
                    });
                }

                if (AppVALVIVIO.odService.IsRecordExists("CurrAccTrUnC"))
                {
                    // The avatar letters come from the transactions label, not from this entry's
                    // own title.
                    items.Add(new nReportListItem()
                    {
                        OId = "1",
                        Title = AppLocalization.LBL_UNCOLLECTEDDEBTS,
                        Descp = AppLocalization.LBL_UNCOLLECTEDDEBTS,
                        Report = enumReport.UnclosedTransactionsWhole,
                        RType = enumReportType.List,
                        ImgSrc = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(AppLocalization.LBL_CURRACCTRANSACTIONS.Substring(0, 2))))
                    });
                }

                // This is the only entry with RType Print, so selecting it leads to
                // PrepareDispatch rather than a report page.
                if (!string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("P0682")))
                {
                    items.Add(new nReportListItem()
                    {
                        OId = "1",
                        Title = AppLocalization.RP_DISPATCHPRINT,
                        Descp = AppLocalization.RP_DISPATCHPRINTDESC,
                        Report = enumReport.DispatchOrder,
                        RType = enumReportType.Print,
                        ImgSrc = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(AppLocalization.RP_DISPATCHPRINT.Substring(0, 2))))
                    });
                }

            }
            catch (Exception ex)
            {
                // The exception is only read into a local, so a failure here ends population
                // silently with the entries gathered so far.
                string xx = ex.Message;
            }
        }

        /// <summary>
        /// async void so lifecycle code can call it without awaiting. The overlay is shown first
        /// and hidden after both the success and error paths, since the catch does not rethrow.
        /// </summary>
        public async void RefreshItems()
        {
            stackind.IsVisible = true;
            indicator.IsRunning = true;

            try
            {
                // This await has no ConfigureAwait, so execution resumes on the captured context,
                // normally the UI thread, before ItemsSource is set.
                await PopulateListAsync();

                lstReports.ItemsSource = items;
            }
            catch (Exception ex)
            {
                // Shows the error as a toast and also writes it to the system log under the
                // Reports module.
                OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                {
                    Type = mobileNSCoreLib.Objects.enumNotifyType.ShowToastNotify,
                    Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message
                });

                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Reports, null, AppLocalization.LBL_REPORTS + "->RefreshItems() =>" + ex.Message);
            }

            stackind.IsVisible = false;
            indicator.IsRunning = false;
        }

        protected override void OnAppearing()
        {
            // Not awaited, so the handler below is attached and the base call runs while the list
            // is still loading.
            RefreshItems();

            // Paired with the removal in OnDisappearing, so repeated appearances do not stack
            // duplicate handlers.
            lstReports.ItemSelected += LstReports_ItemSelected;

            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            lstReports.ItemSelected -= LstReports_ItemSelected;

            base.OnDisappearing();
        }

        /// <summary>
        /// Dispatches on the selected entry in a fixed order: Custom first, then OId "201" and
        /// "200", then RType List, then RType Print. The OId checks must precede the List check,
        /// because both price offer entries are List entries and would otherwise open pgReportView.
        /// </summary>
        private void LstReports_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem != null)
            {
                if ((e.SelectedItem as nReportListItem).Report == enumReport.Custom)
                {
                    // Custom reports open the HTML viewer with the remote Oid and title, plus a
                    // fixed third argument of "-1".
                    Navigation.PushAsync(new pgHtmlReportView((e.SelectedItem as nReportListItem).OId, (e.SelectedItem as nReportListItem).Title, "-1"));
                }
                else if ((e.SelectedItem as nReportListItem).OId == "201")
                {
                    // The popup receives false for the "201" entry and true for "200", mirroring
                    // the bool parameter that chose which entry was built.
                    Navigation.PushPopupAsync(new ppCurrAccCategorySelection(false), false);
                }
                else if ((e.SelectedItem as nReportListItem).OId == "200")
                {
                    Navigation.PushPopupAsync(new ppCurrAccCategorySelection(true), false);
                }
                else if ((e.SelectedItem as nReportListItem).RType == enumReportType.List)
                {
                    Navigation.PushAsync(new pgReportView((e.SelectedItem as nReportListItem).Report));
                }
                else if ((e.SelectedItem as nReportListItem).RType == enumReportType.Print)
                {
                    PrepareDispatch();
                }

            }

            // Clearing the selection lets the same row be tapped again. It also raises
            // ItemSelected with a null item, which the null check above ignores.
            lstReports.SelectedItem = null;

        }

        /// <summary>
        /// After a yes/no confirmation, builds a dispatch-order slip from the first warehouse
        /// balances, totals it, and prints it. The printer choice depends on parameters.
        /// </summary>
        private async void PrepareDispatch()
        {
            if (await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.ASK_PRINT, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
            {
                NSProductSlip _slip = new NSProductSlip();
                _slip.Type = enumSlipType.DispatchOrder;

                // Stores the item discount types in the application property bag under "IDFS"
                // before any product lines are created.
                Application.Current.Properties["IDFS"] = AppVALVIVIO.odService.GetItemDiscountTypes();

                List<tProductBalance> _warehousetotal = AppVALVIVIO.odService.GetWarehouseTotalFirstBalance();
                _slip.Items = new List<NSProductTransaction>();

                // Only products with a positive balance become lines. For example, balances 5, 0
                // and -2 yield a single line with quantity 5.
                foreach (tProductBalance i in _warehousetotal)
                {
                    if (i.Balance > 0)
                    {
                        NSProductTransaction _p = AppVALVIVIO.odService.AddProductTransaction(i.Product);
                        // Takes the first entry of Units, so each product returned by
                        // AddProductTransaction needs at least one unit.
                        _p.Unit = _p.Units[0];
                        _p.Quantity = i.Balance;

                        _slip.Items.Add(_p);
                    }
                }

                // Totals are computed once, after all lines are added and before any print path
                // uses the slip.
                _slip.CalculateSlipTotals(false);

                try
                {
                    // When P0678 is non-empty, the user picks between two options labelled with
                    // the P0501 and P0678 values, and the chosen value is passed to PrintSlip.
                    // Otherwise the slip is printed with null.
                    if (!string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("P0678")))
                    {

                        ActionSheetConfig asconfig = new ActionSheetConfig();
                        asconfig.SetTitle(null);
                        asconfig.SetCancel(null);
                        asconfig.Add(ParamHelper.GetStringParameterValue("P0501"), () =>
                        {
                            PrintHelper _printhelper = new PrintHelper();
                            _printhelper.PrintSlip(_slip, ParamHelper.GetStringParameterValue("P0501"));

                        });
                        asconfig.Add(ParamHelper.GetStringParameterValue("P0678"), () =>
                        {
                            PrintHelper _printhelper = new PrintHelper();
                            _printhelper.PrintSlip(_slip, ParamHelper.GetStringParameterValue("P0678"));

                        });

                        // Only shows the sheet; each print runs later in its action callback,
                        // after this try block has already returned.
                        UserDialogs.Instance.ActionSheet(asconfig);
                    }
                    else
                    {
                        PrintHelper _printhelper = new PrintHelper();
                        _printhelper.PrintSlip(_slip, null);
                    }
                }
                catch (Exception _e)
                {
                    OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                    {
                        Type = mobileNSCoreLib.Objects.enumNotifyType.ShowToastNotify,
                        Data = AppLocalization.LBL_ERRWHLPOP + " - " + _e.Message
                    });
                }
            }
        }

        /// <summary>
        /// Row model for the list. Title, Descp and ImgSrc are bound by name in
        /// ReportListItemTemplate, so renaming them breaks the display without a compile error. OId
        /// and Report drive the selection routing.
        /// </summary>
        public class nReportListItem
        {
            public string OId { get; set; }
            public string Title { get; set; }
            public string Descp { get; set; }
            public enumReportType RType { get; set; }
            public enumReport Report { get; set; }
            public ImageSource ImgSrc { get; set; }
        }

        /// <summary>
        /// Cell built in code: a circular avatar on the left, with the bold title over the smaller
        /// description to its right.
        /// </summary>
        public class ReportListItemTemplate : ViewCell
        {
            public ReportListItemTemplate()
            {
                // We'll create the Template here, in code
                Label lblTitle = new Label()
                {
                    TextColor = Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    LineBreakMode = LineBreakMode.NoWrap,
                    FontAttributes = FontAttributes.Bold
                };


                Label lblDescp = new Label()
                {
                    TextColor = Colors.LightGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    FontAttributes = FontAttributes.Bold
                };

                // At 64 by 64 it fits inside the list's fixed 72-unit rows.
                CircleImage imgItmSource = new CircleImage
                {
                    HorizontalOptions = LayoutOptions.Start,
                    BorderColor = Color.White,
                    FillColor = Color.Transparent,
                    BorderThickness = 3,
                    HeightRequest = 64,
                    WidthRequest = 64
                };

                // String-path bindings resolve against each row's nReportListItem when the
                // recycled cell gets a new binding context.
                lblTitle.SetBinding(Label.TextProperty, "Title");
                lblDescp.SetBinding(Label.TextProperty, "Descp");
                imgItmSource.SetBinding(Image.SourceProperty, "ImgSrc");

                // Create a layout object with various property settings
                StackLayout cellWrapper = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = {
                        imgItmSource,
                        new StackLayout{
                            Padding = new Thickness(0, 0, 0, 0),
                            Orientation = StackOrientation.Vertical,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.Center,
                            Spacing = 2,
                         Children = {
                            lblTitle,
                            lblDescp
                            }
                        }
                   }
                };


                // The horizontal wrapper becomes the cell's whole view; there is no other content.
                View = cellWrapper;
            }
        }
    }
}
