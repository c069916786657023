/*
 * Builds a read-only grid page for one report type, with a caption, toolbar actions and Excel
 * export chosen by that type. The constructor stores the report type and then calls ConstructUI,
 * which picks the caption, styles the grid and binds its rows to the binding context's Data
 * property. It then generates columns, restores a saved column layout and adds toolbar items whose
 * handlers read the report model held in the data field. Several handlers share state with other
 * pages through Application.Current.Properties: the open slip under "SLIP", the customer under
 * "CST" and the product filter under "PRFL". Any exception during construction is logged and shown
 * as an error notice, and toolbar items added before the failure stay on the page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using static teltaRia.Pages.pgManuelClosure;
using teltaRia.Core.Utils;
using teltaRia.Resx;
using Acr.UserDialogs;
using DevExpress.Mobile.Core;
using DevExpress.Mobile.DataGrid;
using DevExpress.Mobile.DataGrid.Theme;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public partial class pgReportView : ContentPage, INSPage
    {
        /// <summary>
        /// Localized report title, also used as the base name of the saved layout file and the
        /// exported .xlsx file; it stays null for report types not matched in ConstructUI.
        /// </summary>
        string rpCaption;
        /// <summary>
        /// Decides the caption, the extra toolbar actions and whether a saved layout is restored;
        /// it must be set before ConstructUI runs.
        /// </summary>
        private enumReport reportType;
        /// <summary>
        /// The single grid that is the whole page content; every toolbar handler reads its
        /// selection or exports it.
        /// </summary>
        GridControl grd;
        /// <summary>
        /// Current report model; handlers cast it to the model type of their report, so it must
        /// hold that model by the time a toolbar button is pressed.
        /// </summary>
        object data;
        /// <summary>
        /// Progress dialog hidden when the grid's binding context changes; the export handlers
        /// declare their own local dialog under the same name and leave this field alone.
        /// </summary>
        IProgressDialog pbp;
        /// <summary>
        /// Kept in a field so that its own click handler can remove it from the toolbar after one
        /// use.
        /// </summary>
        ToolbarItem tbCopy;

        /// <summary>
        /// Creates the page for one report type and builds its whole UI at once.
        /// </summary>
        public pgReportView(enumReport report)
        {
            // Stored before ConstructUI because every branch there reads reportType.
            reportType = report;
            ConstructUI();
        }

        /// <summary>
        /// Builds the caption, grid, layout restore and toolbar in that order; the toolbar handlers
        /// capture grd and rpCaption, so both are set before any item is created.
        /// </summary>
        void ConstructUI()
        {
            // One catch covers the whole build, so a failure anywhere is logged and shown rather
            // than thrown out of the constructor.
            try
            {
                // Caption chain: most types use a localized string, a few read a description
                // stored in the app properties, and any type not listed leaves rpCaption null.
                if (reportType == enumReport.DocumentSummary)
                {
                    rpCaption = AppLocalization.RP_DOCUMENTSUMMARY;
                }
                else if (reportType == enumReport.CurrAccTransaction)
                {
                    rpCaption = AppLocalization.LBL_CURRACCTRANSACTIONS;
                }
                else if (reportType == enumReport.Invoices)
                {
                    rpCaption = AppLocalization.LBL_INVOICES;
                }
                else if (reportType == enumReport.InvoiceItems)
                {
                    // The invoice-items caption comes from the "RP_INV_DESC" property, so the text
                    // depends on what was stored there before the page opened; a missing value
                    // gives an empty string.
                    rpCaption = Convert.ToString(AppVALVIVIO.Current.Properties["RP_INV_DESC"]);
                }
                else if (reportType == enumReport.CollectionSummary)
                {
                    rpCaption = AppLocalization.RP_COLLECTIONSUMMARY;
                }
                else if (reportType == enumReport.OrderSummary)
                {
                    rpCaption = AppLocalization.RP_ORDERSUMMARY;
                }
                else if (reportType == enumReport.PriceList)
                {
                    rpCaption = AppLocalization.RP_PRICELIST;
                }
                else if (reportType == enumReport.WHBalance)
                {
                    rpCaption = AppLocalization.RP_WHBALANCE;
                }
                else if (reportType == enumReport.SlipItems)
                {
                    // Same pattern as the invoice caption, read from "RP_SLIP_DESC".
                    rpCaption = Convert.ToString(AppVALVIVIO.Current.Properties["RP_SLIP_DESC"]);
                }
                else if (reportType == enumReport.UnclosedTransactions)
                {
                    rpCaption = AppLocalization.LBL_UNCOLLECTEDDEBTS;
                }
                else if (reportType == enumReport.UnclosedTransactionsWhole)
                {
                    // The trailing underscore keeps this report's title and its exported file name
                    // apart from the plain UnclosedTransactions report, which shares the same
                    // localized text.
                    rpCaption = AppLocalization.LBL_UNCOLLECTEDDEBTS + "_";
                }
                else if (reportType == enumReport.POrders)
                {
                    rpCaption = AppLocalization.LBL_PENDINGORDERS;
                }
                else if (reportType == enumReport.ShippingItem)
                {
                    rpCaption = AppLocalization.LBL_REFERALLIST;
                }
                else if (reportType == enumReport.PreviousPurchases)
                {
                    rpCaption = AppLocalization.LBL_PREVPURCHASECOPY;
                }
                else if (reportType == enumReport.OrderItemSummary)
                {
                    rpCaption = AppLocalization.RP_ORDERITEMSUMMARY;
                }
                else if (reportType == enumReport.SalesItemSummary)
                {
                    rpCaption = AppLocalization.RP_SALESITEMSUMMARY;
                }
                else if (reportType == enumReport.WHBalanceVehicle)
                {
                    rpCaption = AppLocalization.RP_WHBALANCEVEHICLE;
                }
                else if (reportType == enumReport.PriceListCategory)
                {
                    rpCaption = AppLocalization.LBL_PRICEOFFERREPORT;
                }
                else if (reportType == enumReport.SalesSummary)
                {
                    rpCaption = AppLocalization.RP_SALESSUMMARY;
                }
                else if (reportType == enumReport.ProdutSlipItems)
                {
                    rpCaption = AppLocalization.LBL_PRODUCTTRANSACTIONS;
                }
                else if (reportType == enumReport.SHBalance)
                {
                    // Serial-number balance reuses the warehouse balance text with the serial
                    // label in parentheses, so its file names differ from the WHBalance report.
                    rpCaption = AppLocalization.RP_WHBALANCE + "(" + AppLocalization.LBL_SERIALNO + ")";
                }

                //Caption
                Title = rpCaption;
                // With a null caption the title is empty and file names reduce to ".txt" and
                // ".xlsx".
                Icon = null;

                //Main GridView Settings
                ThemeManager.ThemeName = "Light";
                // Grid is view-only: editing, deleting, sorting, grouping and cell or column menus
                // are off, while the auto filter panel and total summary row are always shown and
                // wide grids scroll with horizontal virtualization.
                grd = new GridControl
                {
                    AllowGroupCollapse = false,
                    AllowSort = false,
                    ColumnsAutoWidth = false,
                    AllowResizeColumns = false,
                    AllowDeleteRows = false,
                    AllowGroup = false,
                    IsColumnMenuEnabled = false,
                    IsRowCellMenuEnabled = false,
                    IsReadOnly = true,
                    AllowEditRows = false,
                    AllowHorizontalScrollingVirtualization = true,
                    NewItemRowVisibility = false,
                    IsPullToRefreshEnabled = false,
                    AutoFilterPanelVisibility = true,
                    TotalSummaryVisibility = DevExpress.Mobile.Core.VisibilityState.Always,
                    OptionsExportXlsx = new DevExpress.Mobile.Export.XlsxExportOptions()
                    {
                        AllowGrouping = DevExpress.Utils.DefaultBoolean.True,
                        GroupState = DevExpress.Export.GroupState.CollapseAll,
                        AllowSortingAndFiltering = DevExpress.Utils.DefaultBoolean.False
                    }
                };
                // ThemeManager is static, so these font and colour settings are shared state
                // rather than settings of this one grid; the group font is set only for the whole
                // unclosed-debts report.
                if (reportType == enumReport.UnclosedTransactionsWhole)
                {
                    ThemeManager.Theme.GroupCustomizer.Font = new ThemeFontAttributes("Verdana", 11, FontAttributes.Bold, Color.Black);
                }
                ThemeManager.Theme.HeaderCustomizer.Font = new ThemeFontAttributes("Verdana", 14, FontAttributes.Bold, Color.Black);
                ThemeManager.Theme.CellCustomizer.Font = new ThemeFontAttributes("Verdana", 13, FontAttributes.None, Color.Black);
                ThemeManager.Theme.GridControlCustomizer.BackgroundColor = Color.White;
                // Background is set both on the theme and on the grid instance.
                grd.BackgroundColor = Color.White;

                // Rows follow the Data property of whatever binding context the page receives,
                // which matches the models cast to in the handlers below, whose rows are read from
                // .Data.
                grd.SetBinding(GridControl.ItemsSourceProperty, "Data");
                // Fixed row height, since column auto width and resizing are turned off.
                grd.RowHeight = 36;
                grd.RowTap += Grd_RowTap;

                // A new binding context means the report data has arrived, so the progress dialog
                // held in pbp is hidden then; nothing happens while pbp is null.
                grd.BindingContextChanged += (s, e) =>
                {
                    if (pbp != null) { pbp.Hide(); }
                };

                // Columns must exist before a saved layout is applied to them and before the
                // column chooser is used.
                GenerateReportColumns();

                //Create Layout Restore
                if (reportType != enumReport.UnclosedTransactions && reportType != enumReport.UnclosedTransactionsWhole)
                {
                    // Deferred to the main thread so the layout is applied after construction;
                    // skipped for both unclosed-debt reports, which therefore always open with
                    // their generated columns.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            // Layout file is named from the caption, e.g. a caption "Price List"
                            // reads "Price List.txt" from the path service's folder.
                            IPathService ps = GlobalServices.Instance.GetService<IPathService>();
                            string ff = rpCaption + ".txt";
                            string f = ps.GetAbsolutePath(ff);
                            // Makes sure the folder exists before the read, so a first run finds
                            // no file instead of a missing directory.
                            ps.EnsurePathExists(f);

                            string t = DependencyService.Get<IFileSystem>().LoadStringFromFile(f);
                            // An empty or missing file keeps the default columns; any exception
                            // while reading or restoring is caught below and the default layout
                            // stays.
                            if (!string.IsNullOrEmpty(t))
                            {
                                grd.RestoreLayoutFromXml(t);
                            }
                        }
                        catch { }
                    });
                }

                //
                //REPORTS COMMON DEFINITIONS
                //

                //Report View Cotent
                Content = grd;

                //Content Thumbs Create
                var tbcc = new ToolbarItem("", null, () =>
                {
                    // Lets the user show or hide columns; the chosen layout is what the restore
                    // above reads back when it is saved to the same file.
                    grd.ShowColumnChooser();
                }, ToolbarItemOrder.Default, 0);
                tbcc.Text = AppLocalization.BTN_COLUMNCHOOSER; tbcc.Priority = 1; tbcc.Order = ToolbarItemOrder.Primary;
                ToolbarItems.Add(tbcc);

                // Copy action exists only for the invoice-items report and only when the "RP_PREV"
                // property is set.
                if (reportType == enumReport.InvoiceItems && AppVALVIVIO.Current.Properties["RP_PREV"] != null)
                {
                    tbCopy = new ToolbarItem("", null, () =>
                    {
                        // Merges every invoice line into the slip stored under "SLIP"; the page
                        // expects that slip to exist.
                        NSProductSlip sl = Application.Current.Properties["SLIP"] as NSProductSlip;

                        // Each line is matched against the slip by product and unit name: a match
                        // gets the quantity added, otherwise a new transaction is created and
                        // priced.
                        foreach (rpInvoiceItem rp in ((rpInvoiceItemModel)data).Data)
                        {
                            //Product Transaction addition
                            NSProductTransaction pt = sl.Items.Find(x => (x.Product == rp.Product && x.Unit.Name == rp.Unit));
                            if (pt == null)
                            {
                                // New transaction comes from the data service, then takes the unit
                                // whose name equals the invoice line's unit and is flagged as part
                                // of the slip.
                                pt = AppVALVIVIO.odService.AddProductTransaction(rp.Product);
                                pt.Unit = pt.Units.Find(x => x.Name == rp.Unit);
                                pt.IsInSlip = true;
                                pt.Quantity = rp.Quantity;

                                sl.Items.Add(pt);
                                pt.Quantity = rp.Quantity;
                                // Price lookup with no extra condition argument; when it returns
                                // null the new line keeps whatever prices the service gave it.
                                ProductPriceAndVAT priceVat = ConditionHelper.GetProductPrice(pt, null);
                                if (priceVat != null)
                                {
                                    // A VAT-inclusive price becomes VATPrice and the net UnitPrice
                                    // is found by dividing by (VAT + 100) / 100; a net price goes
                                    // the other way, multiplied by the same factor to get
                                    // VATPrice.
                                    if (priceVat.IsVATInc)
                                    {
                                        pt.VATPrice = priceVat.Price;
                                        pt.UnitPrice = priceVat.Price / ((pt.VAT + 100) / 100);
                                    }
                                    else
                                    {
                                        pt.UnitPrice = priceVat.Price;
                                        pt.VATPrice = priceVat.Price * ((pt.VAT + 100) / 100);
                                    }
                                }
                            }
                            else
                            {
                                // Existing line: quantities add up, so two invoice lines of the
                                // same product and unit end in one slip line.
                                pt.Quantity += rp.Quantity;
                            }
                        }
                        // Flags the product filter as changed when one is stored, so its holder
                        // knows the slip contents moved.
                        npProductFilter prfl = Application.Current.Properties["PRFL"] as npProductFilter;
                        if(prfl != null)
                        {
                            prfl.IsChanged = true;                                
                        }
                        sl.IsSlipChanged = true;
                        // Discounts are recalculated first and totals second, both after all lines
                        // are merged, so each runs once for the whole copy.
                        sl.CalculateDiscounts(false);
                        sl.CalculateSlipTotals(false);
                        OnNotify(new NSNotify { Type = enumNotifyType.Info, Data = AppLocalization.MSG_COMPLETE });
                        // Removing the button stops a second press, which would add every quantity
                        // to the slip again.
                        ToolbarItems.Remove(tbCopy);
                        // Both popup calls are wrapped so an exception raised when either is
                        // called is ignored and does not undo the finished copy.
                        try { PopupNavigation.Instance.PopAsync(false); } catch { }
                        try { PopupNavigation.Instance.PopAllAsync(false); } catch { }
                    }, ToolbarItemOrder.Default, 0);
                    // Fixed label text, not localized like the other buttons.
                    tbCopy.Text = "Kopyala"; tbCopy.Priority = 1; tbCopy.Order = ToolbarItemOrder.Primary;
                    ToolbarItems.Add(tbCopy);
                }

                // Unclosed-debts report gets a weighted average due-day button and, for manual
                // settlement customers, an account closing button.
                if (reportType == enumReport.UnclosedTransactions)
                {
                    var tbcri = new ToolbarItem("", null, () =>
                    {
                        // cts counts selected rows, tat sums their settlement amounts and tdd sums
                        // due day times amount.
                        int cts = 0;
                        double tdd = 0;
                        double tat = 0;
                        foreach (rpCurrAccUncTr f in ((rpCurrAccUncTrModel)data).Data)
                        {
                            if (f.IsSelected)
                            {
                                try
                                {
                                    cts++;
                                    tat += f.SettAmount;
                                    // Weighting by amount: rows of 1000 due in 30 days and 3000
                                    // due in 10 days give tdd 60000 and tat 4000, so the average
                                    // is 15 days.
                                    tdd += (f.DueDay * f.SettAmount);
                                }
                                catch { }
                            }
                        }

                        //Settlement average
                        if (cts > 0 && tat != 0)
                        {
                            // Shows the rounded average in days, today plus that many days as
                            // dd.MM.yyyy, and the total formatted with thousands separators and
                            // two decimals; Convert.ToInt32 rounds half to even, so 14.5 becomes
                            // 14.
                            this.DisplayAlert(AppLocalization.LBL_INFO, Convert.ToString(Convert.ToInt32((tdd / Convert.ToDouble(tat))))
                                + "gün" + " | " + string.Format("{0:dd.MM.yyyy}", DateTime.Today.AddDays(Convert.ToInt32(tdd / Convert.ToDouble(tat))))
                                + " | " + string.Format("{0:#,##0.00}", tat) + "TL", AppLocalization.LBL_CLOSE);
                        }
                        //Total
                        else
                        {
                            // With no rows selected or a zero total only the total is shown, which
                            // avoids dividing by zero.
                            this.DisplayAlert(AppLocalization.LBL_INFO, string.Format("{0:#,##0.00}", tat) + "TL", AppLocalization.LBL_CLOSE);
                        }
                    }, ToolbarItemOrder.Default, 0);
                    tbcri.Text = "ORT.VADE"; tbcri.Priority = 1; tbcri.Order = ToolbarItemOrder.Primary;
                    ToolbarItems.Add(tbcri);

                    // Customer comes from the "CST" property; the closing button is added only
                    // when it exists and its settlement type is Manuel.
                    NSCurrAcc cust = Application.Current.Properties["CST"] as NSCurrAcc;
                    if (cust != null && cust.AccountSettlementType == enumCurrAccSettlementType.Manuel)
                    {
                        var tbco = new ToolbarItem("", null, () =>
                        {
                            // SelectedRowHandle of -1 means no row is selected, which gets a
                            // notice instead.
                            if (grd.SelectedRowHandle != -1)
                            {
                                // Closing is refused while the app reports a sync is needed, so
                                // the user is asked to update data first.
                                if (AppVALVIVIO.CheckSyncIsNeeded())
                                {
                                    DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.WARN_UPDATEDATA, AppLocalization.LBL_CLOSE);
                                }
                                else
                                {
                                    rpCurrAccUncTr rowSelected = (grd.GetRow(grd.SelectedRowHandle).DataObject as rpCurrAccUncTr);
                                    var prms = Application.Current.Properties["LPRMS"] as npLOVParams;
                                    //
                                    //Tahsilat veya Tediye değilse
                                    //
                                    if (rowSelected.Type != 60 && rowSelected.Type != 61 && rowSelected.Type != 80 && rowSelected.Type != 81)
                                    {
                                        //Alacak ise
                                        if (rowSelected.IO == -1)
                                        {
                                            // A row marked as in the field loads its collection by
                                            // OID and passes the row's Amount; otherwise no
                                            // collection is passed and SettAmountR is used.
                                            if (rowSelected.IsInField)
                                            {
                                                NSCollection col = AppVALVIVIO.odService.GetCollection(rowSelected.OID);
                                                Navigation.PushAsync(new pgManuelClosure(cust, col, rowSelected.OID, rowSelected.Amount, true));
                                            }
                                            else
                                            {
                                                Navigation.PushAsync(new pgManuelClosure(cust, null, rowSelected.OID, rowSelected.SettAmountR, true));
                                            }
                                        }

                                    }
                                    else
                                    {
                                        OnNotify(new NSNotify { Type = enumNotifyType.Info, Data = "Seçilen tip kapatılamaz!" });
                                    }
                                }
                            }
                            else
                            {
                                OnNotify(new NSNotify { Type = enumNotifyType.Info, Data = "Lütfen satır seçin!" });
                            }

                        }, ToolbarItemOrder.Default, 0);
                        tbco.Text = "Hesap Kapat"; tbco.Priority = 1; tbco.Order = ToolbarItemOrder.Primary;
                        ToolbarItems.Add(tbco);
                    }
                }

                else if (reportType == enumReport.SlipItems)
                {
                    // Remove button for slip items: it needs a selected row with a data object and
                    // asks for confirmation before changing the slip.
                    var tbcr = new ToolbarItem("", null, async () =>
                    {
                        if (grd.SelectedRowHandle != -1 && grd.GetRow(grd.SelectedRowHandle) != null && grd.GetRow(grd.SelectedRowHandle).DataObject != null)
                        {
                            bool result = await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_ASKDELETERECORD,
                                    AppLocalization.BTN_YES, AppLocalization.BTN_NO);
                            if (result)
                            {
                                if (reportType == enumReport.AVList)
                                {
                                    rpDispatchSlipItem rs = (grd.GetRow(grd.SelectedRowHandle).DataObject as rpDispatchSlipItem);
                                    if (rs != null)
                                    {
                                        NSProductSlip sl = Application.Current.Properties["SLIP"] as NSProductSlip;
                                        List<NSProductTransaction> pss = Application.Current.Properties["PNDSP"] as List<NSProductTransaction>;
                                        NSProductTransaction ptf = null;
                                        foreach (NSProductTransaction pt in pss)
                                        {
                                            if (pt.Index == rs.Index)
                                            {
                                                ptf = pt;
                                                break;
                                            }
                                        }

                                        //
                                        //Do Remove
                                        //
                                        if (ptf != null)
                                        {
                                            //Campaign
                                            bool isFinished = true;
                                            while (isFinished)
                                            {
                                                isFinished = false;
                                                foreach (NSProductTransaction prd in sl.Items)
                                                {
                                                    if (prd.Product != ptf.Product)
                                                    {
                                                        isFinished = true;
                                                        sl.Items.Remove(prd);
                                                        break;
                                                    }
                                                }
                                                sl.Items.Remove(ptf);
                                            }
                                            RefreshData();
                                        }
                                    }
                                }
                                else
                                {
                                    // Works on the live slip in "SLIP", finding the transaction
                                    // whose Index equals the selected row's Index.
                                    NSProductSlip sl = Application.Current.Properties["SLIP"] as NSProductSlip;
                                    rpSlipItem rs = (grd.GetRow(grd.SelectedRowHandle).DataObject as rpSlipItem);
                                    if (rs != null)
                                    {
                                        NSProductTransaction ptf = null;
                                        foreach (NSProductTransaction pt in sl.Items)
                                        {
                                            if (pt.Index == rs.Index)
                                            {
                                                ptf = pt;
                                                break;
                                            }
                                        }

                                        //
                                        //Do Remove
                                        //
                                        if (ptf != null)
                                        {
                                            //Campaign
                                            if (ptf.OptionalCampaign != null)
                                            {
                                                bool isFinished = true;
                                                Guid setGuid = ptf.SetGuid.Value;
                                                // Each pass removes at most one match and breaks out
                                                // of the foreach, because removing from a list while
                                                // enumerating it would throw; the loop ends after a
                                                // pass that removes nothing.
                                                while (isFinished)
                                                {
                                                    isFinished = false;
                                                    foreach (NSProductTransaction prd in sl.Items)
                                                    {
                                                        if (prd != ptf && prd.OptionalCampaign == ptf.OptionalCampaign && prd.SetGuid == setGuid)
                                                        {
                                                            isFinished = true;
                                                            sl.Items.Remove(prd);
                                                            break;
                                                        }
                                                    }
                                                    // Removing ptf again on later passes does nothing,
                                                    // as it is already gone after the first.
                                                    sl.Items.Remove(ptf);
                                                }
                                            }
                                            else
                                            {
                                                sl.Items.Remove(ptf);
                                            }
                                            // Reloads the report so the grid matches the changed
                                            // slip.
                                            RefreshData();
                                        }
                                    }
                                }
                            }
                        }

                    }, ToolbarItemOrder.Default, 0);
                    tbcr.Text = AppLocalization.BTN_REMOVE; tbcr.Priority = 1; tbcr.Order = ToolbarItemOrder.Primary;
                    ToolbarItems.Add(tbcr);
                }

                //
                //END-REPORTS COMMON DEFINITIONS
                //

                //Excel Create
                var tbc = new ToolbarItem("", null, () =>
                {
                    // Export file is named from the caption and goes to the path service folder,
                    // or to the download path on Android.
                    string excelFileName = rpCaption + ".xlsx";
                    IPathService pathService = GlobalServices.Instance.GetService<IPathService>();
                    // Without a registered path service the button does nothing.
                    if (pathService == null) return;

                    string filePath = pathService.GetAbsolutePath(excelFileName);
                    if (Device.RuntimePlatform == "Android") { filePath = DependencyService.Get<IFileSystem>().GetDownloadPah(excelFileName); }
                    // Creates the folder before the file stream opens.
                    pathService.EnsurePathExists(filePath);

                    // Replaces the export options set in the constructor with ones that include
                    // total and group summaries and write raw values, so the grouping settings
                    // given there are no longer used for later exports.
                    grd.OptionsExportXlsx = new DevExpress.Mobile.Export.XlsxExportOptions()
                    {
                        ShowTotalSummaries = DevExpress.Utils.DefaultBoolean.True,
                        ShowGroupSummaries = DevExpress.Utils.DefaultBoolean.True,
                        RawDataMode = true
                    };

                    // The loading dialog is shown from a background task, while the export itself
                    // is queued to the main thread because it reads the grid.
                    _ = Task.Factory.StartNew(() =>
                    {
                        var pbp = UserDialogs.Instance.Loading(AppLocalization.LBL_LOADING);
                        pbp.Show();

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // FileMode.Create overwrites an earlier export of the same report.
                            using (var fileStream = new DevExpress.Mobile.IO.FileStream(filePath,
                               DevExpress.Mobile.IO.FileMode.Create,
                               DevExpress.Mobile.IO.FileAccess.Write,
                               DevExpress.Mobile.IO.FileShare.Read))
                            {
                                // On failure the dialog is closed and the user is told an app for
                                // opening .xlsx files is needed.
                                if (!grd.ExportToExcel(fileStream, DevExpress.Export.ExportTarget.Xlsx))
                                {
                                    pbp.Hide(); pbp.Dispose(); pbp = null;
                                    this.DisplayAlert("Cyvofen SFA",
                                        "Make sure you have an application for opening *.XLSX files.", "Cancel");
                                    return;
                                }
                                pbp.Hide(); pbp.Dispose(); pbp = null;
                                // Success notice names the file by caption, not by full path.
                                OnNotify(new NSNotify { Type = enumNotifyType.Completed, Data = string.Format(AppLocalization.MSG_FILEEXPORTED, rpCaption + ".xlsx") });
                            }
                        });
                    });
                }, ToolbarItemOrder.Default, 0);
                tbc.Text = "Excel"; tbc.Order = ToolbarItemOrder.Secondary;
                ToolbarItems.Add(tbc);

                //Excel Share
                if (Device.RuntimePlatform == "Android")
                {
                    // Share button exists only on Android; it writes the same file as the Excel
                    // button and then hands its path to the platform share service.
                    var tbs = new ToolbarItem("", null, () =>
                    {
                        string excelFileName = rpCaption + ".xlsx";
                        IPathService pathService = GlobalServices.Instance.GetService<IPathService>();
                        if (pathService == null) return;

                        string filePath = pathService.GetAbsolutePath(excelFileName);
                        if (Device.RuntimePlatform == "Android")
                        {
                            filePath = DependencyService.Get<IFileSystem>().GetDownloadPah(excelFileName);
                        }
                        pathService.EnsurePathExists(filePath);

                        // Unlike the Excel button, it does not reset the export options, so it
                        // uses the constructor's options or those left by an earlier Excel export.
                        _ = Task.Factory.StartNew(() =>
                        {
                            var pbp = UserDialogs.Instance.Loading(AppLocalization.LBL_LOADING);
                            pbp.Show();

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                using (var fileStream = new DevExpress.Mobile.IO.FileStream(filePath,
                                   DevExpress.Mobile.IO.FileMode.Create,
                                   DevExpress.Mobile.IO.FileAccess.Write,
                                   DevExpress.Mobile.IO.FileShare.Read))
                                {
                                    if (!grd.ExportToExcel(fileStream, DevExpress.Export.ExportTarget.Xlsx))
                                    {
                                        // A failed export closes the dialog and shares nothing,
                                        // with no message.
                                        pbp.Hide(); pbp.Dispose(); pbp = null;
                                        return;
                                    }
                                    pbp.Hide(); pbp.Dispose(); pbp = null;
                                    DependencyService.Get<IShare>().Show(AppLocalization.LBL_SHARE, AppLocalization.LBL_SHAREREPORT, filePath);
                                }
                            });
                        });
                    }, ToolbarItemOrder.Default, 0);
                    tbs.Text = AppLocalization.LBL_SHARE; tbs.Order = ToolbarItemOrder.Secondary;
                    ToolbarItems.Add(tbs);
                }

                // Printing is offered for document, collection and both warehouse balance
                // summaries, as one wide and one narrow button.
                if (reportType == enumReport.DocumentSummary || reportType == enumReport.CollectionSummary
                    || reportType == enumReport.WHBalance || reportType == enumReport.WHBalanceVehicle)
                {


                    var tbrp = new ToolbarItem("", null, () =>
                    {
                        // The first argument false matches the wide 130-column label; true below
                        // matches the 40-column label.
                        PrintReport(false, null);
                    }, ToolbarItemOrder.Default, 0);
                    tbrp.Text = "Yazdır (130 Kolon)"; tbrp.Order = ToolbarItemOrder.Secondary;
                    ToolbarItems.Add(tbrp);



                    var tbsp = new ToolbarItem("", null, () =>
                    {
                        PrintReport(true, null);
                    }, ToolbarItemOrder.Default, 0);
                    tbsp.Text = "Yazdır (40 Kolon)"; tbsp.Order = ToolbarItemOrder.Secondary;
                    ToolbarItems.Add(tbsp);
                }

            }
            catch (Exception ex)
            {
                // Errors are logged under the Reports module with the method name and message,
                // then shown with the localized error text.
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Reports, null, "Report.ConstructUI => " + ex.Message, null, null);
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = (AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message) });
            }
        }
    }
}
