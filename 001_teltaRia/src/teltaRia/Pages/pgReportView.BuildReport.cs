/*
 * Picks a report data model for this page from the selected enumReport value, builds it from
 * values kept in Application.Current.Properties, and binds it as the page's BindingContext.
 * OnAppearing clears TMPCOLLOK and starts RefreshData, which shows a loading dialog, awaits
 * BuildReport and then binds whatever BuildReport stored in the shared data field. OnDisappearing
 * saves the grid's current layout as XML to a file named after rpCaption. Row taps on the
 * IsSelected column toggle selection on unclosed-transaction rows.
 */
using System;
using System.Linq;

using Acr.UserDialogs;

using DevExpress.Mobile.Core;
using DevExpress.Mobile.DataGrid;

using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;

using teltaRia.Core;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using static teltaRia.Pages.pgManuelClosure;
using teltaRia.Core.Utils;

using Xamarin.Forms;

namespace teltaRia.Pages
{
    public partial class pgReportView : ContentPage, INSPage
    {
        /// <summary>
        /// Only a tap in the IsSelected column changes anything, and only when the row holds an
        /// rpCurrAccUncTr; every other tap is ignored.
        /// </summary>
        private void Grd_RowTap(object sender, RowTapEventArgs e)
        {
            if (e.FieldName == "IsSelected")
            {
                // The as cast yields null for rows of other report models, so the null check below
                // skips them.
                rpCurrAccUncTr itm = grd.GetRow(e.RowHandle).DataObject as rpCurrAccUncTr;
                if (itm != null)
                {
                    itm.IsSelected = !itm.IsSelected;
                    return;
                }
            }
        }

        /// <summary>
        /// Stores its result in the data field instead of returning it, and leaves data unchanged
        /// when IsBusy is set. If CST is absent or not an NSCurrAcc, branches that read CST.OID
        /// throw, and RefreshData's catch handles that.
        /// </summary>
        async System.Threading.Tasks.Task BuildReport(enumReport report)
        {
            if (IsBusy)
                return;

            // Yields once so the caller's loading dialog can appear; with ConfigureAwait(false),
            // the model construction below need not resume on the original context.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);

            if (report == enumReport.DocumentSummary)
            {
                data = new rpDoccumentSummaryModel();
            }
            else if (report == enumReport.CurrAccTransaction)
            {
                NSCurrAcc CST = Application.Current.Properties["CST"] as NSCurrAcc;
                data = new rpCurrAccTransactionModel(CST.OID);
            }
            else if (report == enumReport.Invoices)
            {
                // RP_PREV is cleared before an invoice list is built; the PreviousPurchases branch
                // does the same.
                Application.Current.Properties["RP_PREV"] = null;
                NSCurrAcc CST = Application.Current.Properties["CST"] as NSCurrAcc;
                data = new rpInvoiceModel(CST.OID, 0);
            }
            else if (report == enumReport.POrders)
            {
                NSCurrAcc CST = Application.Current.Properties["CST"] as NSCurrAcc;
                data = new rpPOrderItemModel(CST.OID);
            }
            else if (report == enumReport.ProdutSlipItems)
            {
                NSCurrAcc CST = Application.Current.Properties["CST"] as NSCurrAcc;
                data = new rpInvoiceItemModel(CST.OID, 10);
            }
            else if (report == enumReport.InvoiceItems)
            {
                // RP_SLIPNO takes precedence: RP_INVID is read only when no slip number is set.
                if (Application.Current.Properties["RP_SLIPNO"] != null)
                {
                    data = new rpInvoiceItemModel(Convert.ToString(Application.Current.Properties["RP_SLIPNO"]));
                }
                else
                {
                    int slipId = Convert.ToInt32(Application.Current.Properties["RP_INVID"]);
                    data = new rpInvoiceItemModel(slipId, 0);
                }
            }
            else if (report == enumReport.POrderItems)
            {
                int slipId = Convert.ToInt32(Application.Current.Properties["RP_INVID"]);
                data = new rpInvoiceItemModel(slipId, 1);
            }
            else if (report == enumReport.OrderItemSummary)
            {
                data = new rpOrderItemSummaryModel();
            }
            else if (report == enumReport.SalesItemSummary)
            {
                data = new rpSalesItemSummaryModel();
            }
            else if (report == enumReport.UnclosedTransactions)
            {
                NSCurrAcc CST = Application.Current.Properties["CST"] as NSCurrAcc;
                data = new rpCurrAccUncTrModel(CST.OID, null, null);
            }
            else if (report == enumReport.CollectionSummary)
            {
                data = new rpCollectionSummaryModel();
            }
            else if (report == enumReport.OrderSummary)
            {
                data = new rpOrderSummaryModel();
            }
            else if (report == enumReport.SlipItems)
            {
                // When the prefix is "X", the slip object stored under SLIP is used directly.
                // Otherwise the model is built from the RP_SLIPID string together with the prefix.
                if (Application.Current.Properties["RP_SLIP_TBPRF"].ToString() == "X")
                {
                    NSProductSlip INV = Application.Current.Properties["SLIP"] as NSProductSlip;
                    INV.CalculateDiscounts(false);

                    // Items that have maturity options but no chosen MaturityGroup get one
                    // assigned here before the model is built.
                    foreach (NSProductTransaction itm in INV.Items)
                    {
                        if (itm != null && itm.MaturityGroup == null && itm.MaturityList.Count > 0)
                        {
                            // Ascending order lets the loop below stop at the smallest day that
                            // qualifies.
                            itm.MaturityList = itm.MaturityList.OrderBy(o => o.MaturityDay).ToList();

                            int mDay = 0;
                            int iSeq = -1;
                            for (int i = 0; i < itm.MaturityList.Count; i++)
                            {
                                // mDay is still 0 at this point, so this picks the first day above
                                // 0 that is at least the slip's DueDay. With days 30, 60, 90 and
                                // DueDay 45, it picks 60.
                                if (itm.MaturityList[i].MaturityDay > mDay && itm.MaturityList[i].MaturityDay >= INV.DueDay)
                                {
                                    iSeq = i;
                                    mDay = itm.MaturityList[i].MaturityDay;
                                    break;
                                }
                            }
                            if (iSeq != -1)
                            {
                                itm.MaturityGroup = itm.MaturityList[iSeq];
                                itm.DueDay = itm.MaturityGroup.MaturityDay;
                            }
                            else
                            {
                                // No day reached the slip's DueDay, so the largest day is used.
                                // With days 30, 60, 90 and DueDay 120, it picks 90.
                                itm.MaturityGroup = itm.MaturityList[itm.MaturityList.Count - 1];
                                itm.DueDay = itm.MaturityGroup.MaturityDay;
                            }
                        }
                    }
                    data = new rpSlipItemModel(INV);
                }
                else
                {
                    data = new rpSlipItemModel(Application.Current.Properties["RP_SLIPID"].ToString(), Application.Current.Properties["RP_SLIP_TBPRF"].ToString());
                }
            }
            else if (report == enumReport.PriceList)
            {
                data = new rpPriceListModel();
            }
            else if (report == enumReport.PriceListCategory)
            {
                NSCurrAcc CST = Application.Current.Properties["CST"] as NSCurrAcc;
                // All three listing keys are reset first, so the branch not taken leaves empty
                // strings instead of lists from an earlier customer.
                Application.Current.Properties["CurrAccCatPrdList"] = "";
                Application.Current.Properties["CurrAccInPrdList"] = "";
                Application.Current.Properties["CurrAccOutPrdList"] = "";
                // Parameter AT-1010 chooses between one category listing (type 3) and separate in
                // and out listings (types 0 and 1).
                if (teltaRia.Core.Helpers.ParamHelper.GetBoolParameterValue("AT-1010"))
                {
                    Application.Current.Properties["CurrAccCatPrdList"] = AppVALVIVIO.odService.GetCurrAccListingOIDs(CST, 3);
                }
                else
                {
                    Application.Current.Properties["CurrAccInPrdList"] = AppVALVIVIO.odService.GetCurrAccListingOIDs(CST, 0);
                    Application.Current.Properties["CurrAccOutPrdList"] = AppVALVIVIO.odService.GetCurrAccListingOIDs(CST, 1);
                }
                data = new rpPriceListCategoryModel();
            }
            else if (report == enumReport.WHBalance)
            {
                data = new rpWHBalanceListModel();
            }
            else if (report == enumReport.WHBalanceVehicle)
            {
                data = new rpWHBalanceVehicleListModel();
            }
            else if (report == enumReport.SHBalance)
            {
                data = new rpSRBalanceListModel();
            }
            else if (report == enumReport.UnclosedTransactionsWhole)
            {
                var CST = Application.Current.Properties["CST"];
                data = new rpCurrAccUncTrWholeModel();
            }
            else if (report == enumReport.SalesSummary)
            {
                data = new rpSalesSummaryModel();
            }
            else if (report == enumReport.AVList)
            {
                NSProductSlip INV = Application.Current.Properties["SLIP"] as NSProductSlip;
                // Discounts are recalculated on the stored slip before the dispatch-slip model
                // reads it.
                INV.CalculateDiscounts(false);
                data = new rpDispatchSlipItemModel(INV);
            }
            else if (report == enumReport.ShippingItem)
            {
                string orderOID = Convert.ToString(Application.Current.Properties["WMS_ORDEROID"]);
                data = new rpShippingItemModel(orderOID);
            }
            else if (report == enumReport.PreviousPurchases)
            {
                Application.Current.Properties["RP_PREV"] = null;

                var acf = Core.Helpers.ParamHelper.GetStringParameterValue("P0835");
                // This customer comes from the current slip's CurrAcc, not from the CST property
                // used by the other branches.
                NSCurrAcc CST = (Application.Current.Properties["SLIP"] as NSProductSlip).CurrAcc;
                // P0835 equal to "02" selects invoice type 110; any other value, including null,
                // selects 10.
                if (acf == "02")
                {
                    data = new rpInvoiceModel(CST.OID, 110);
                }
                else
                {
                    data = new rpInvoiceModel(CST.OID, 10);
                }                
            }
        }

        /// <summary>
        /// Runs as async void, so every failure must be caught here; an uncaught exception would
        /// not reach the caller.
        /// </summary>
        async void RefreshData()
        {
            try
            {
                // The dialog handle is kept in the pbp field, so it can be hidden after loading.
                pbp = UserDialogs.Instance.Loading(Resx.AppLocalization.LBL_LOADING, null, null, true, null);

                await BuildReport(reportType);
                // Set only after BuildReport finishes, so the grid binds to the fully built model.
                // If BuildReport returned early, the previous data is bound again.
                BindingContext = data;
            }
            catch (Exception e)
            {
                // Writes the error to the system log under the Reports module, prefixed with the
                // method name, before the user is notified.
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Reports, null, "Report.RefreshData() => " + e.Message, null, null);
                // ErrorAndReturn passes the localized error text plus the exception message to the
                // notification handler.
                OnNotify(new NSNotify() { Type = enumNotifyType.ErrorAndReturn, Data = Resx.AppLocalization.LBL_ERRWHLPOP + " - " + e.Message });
                if (pbp != null)
                    pbp.Hide();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // TMPCOLLOK is cleared every time the page appears, before the report reloads.
            Application.Current.Properties["TMPCOLLOK"] = "";
            RefreshData();
        }

        protected override void OnDisappearing()
        {
            // Each report's layout is stored in its own file named after its caption, so column
            // settings persist per report.
            IPathService pathService = GlobalServices.Instance.GetService<IPathService>();
            string fp = rpCaption + ".txt";
            string fileName = pathService.GetAbsolutePath(fp);
            // The target path is created first so the write below does not fail on a missing
            // folder.
            pathService.EnsurePathExists(fileName);

            string xml = grd.SaveLayoutToXml();
            // An empty layout is not written, so an existing saved layout is kept.
            if (!string.IsNullOrEmpty(xml))
            {
                Xamarin.Forms.DependencyService.Get<IFileSystem>().SaveStringToFile(fileName, xml);
            }
            base.OnDisappearing();
        }

        /// <summary>
        /// Left empty; this page reloads its data through OnAppearing instead.
        /// </summary>
        public void RefreshPage()
        {
        }
    }
}
