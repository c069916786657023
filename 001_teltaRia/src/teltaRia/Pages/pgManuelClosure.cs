/*
 * Lets the user spread a source amount over a current account's open debit records and saves the
 * resulting allocation. A source amount is either a collection being entered (`coll` set) or an
 * existing source record (`coll` null). Each time the page appears, the nested model loads the
 * open records from `CurrAccTrUnC` and nets out unsent usages in `ECurrAccTransactionUsage`, and
 * the page binds the result to the grid. Tapping a row assigns or clears an amount, and the labels
 * track what is left of `srcAmount`. On save, a collection gets its `ClosedTransactions` rebuilt
 * and is passed to the matching service call; otherwise this source's unsent usage rows are
 * replaced in one database transaction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using DevExpress.Mobile.DataGrid;
using DevExpress.Mobile.DataGrid.Theme;
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace teltaRia.Pages
{
    public class pgManuelClosure : ContentPage, INSPage
    {
        /// <summary>
        /// One open debit record as a grid row; raises change notifications so the switch, the
        /// highlight and the remaining column update when the selection or the used amount changes.
        /// </summary>
        public class rpCurrAccUncTr : ModelObject, INotifyPropertyChanged
        {
            public string OID { get; set; }
            private bool _isselected;
            /// <summary>
            /// Also signals `SettAmountS`, because selecting and clearing a row always go with a
            /// change to `UsedAmount`, which feeds that value.
            /// </summary>
            public bool IsSelected
            {
                get { return _isselected; }
                set
                {
                    _isselected = value;
                    OnPropertyChanged("IsSelected");
                    OnPropertyChanged("SettAmountS");
                }
            }
            public int Type { get; set; }
            public string TypeName { get; set; }
            public string SlipNo { get; set; }
            public string Description { get; set; }
            public DateTime ActualDate { get; set; }
            public DateTime DueDate { get; set; }
            public int DueDay { get; set; }
            public double Amount { get; set; }
            public int IO { get; set; }
            public double SettAmount { get; set; }
            /// <summary>
            /// Remaining open balance after amounts closed elsewhere and the amount assigned on
            /// this page. For example, with `Amount` 1000, `ClosedAmount` 400 and `UsedAmount` 250,
            /// the remainder is 350.
            /// </summary>
            public double SettAmountS
            {
                get
                {
                    return Amount - (ClosedAmount + UsedAmount);
                }
            }
            /// <summary>
            /// Starts as `Amount` minus `SettAmount` from the query, then has unsent usages from
            /// other sources added to it.
            /// </summary>
            public double ClosedAmount { get; set; }
            public bool IsInField { get; set; }
            public double SettAmountR { get { return SettAmount; } }
            private double _usedamount;
            /// <summary>
            /// Amount of the source assigned to this record on this page; it is written back as a
            /// `ClosedTransaction` or a usage row when it is above zero.
            /// </summary>
            public double UsedAmount
            {
                get { return _usedamount; }
                set
                {
                    _usedamount = value;
                    OnPropertyChanged("UsedAmount");
                    OnPropertyChanged("SettAmountS");
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected virtual void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Holds the `BindingList` that the grid binds to through the `Data` path once the model
        /// becomes the page's binding context.
        /// </summary>
        public abstract class rpCurrAccUncTrRepository
        {
            private readonly BindingList<rpCurrAccUncTr> data;

            public rpCurrAccUncTrRepository()
            {
                data = new BindingList<rpCurrAccUncTr>();
            }

            public BindingList<rpCurrAccUncTr> Data { get { return data; } }
        }
        /// <summary>
        /// Builds the row list in its constructor, so a new instance must be made to reload, as
        /// `PopulateListAsync` does.
        /// </summary>
        public class rpCurrAccUncTrModel : rpCurrAccUncTrRepository
        {
            public rpCurrAccUncTrModel(int currAccID, NSCollection coll, string srcOid)
            {
                BindData(currAccID, coll, srcOid);
            }

            /// <summary>
            /// Doubles single quotes so an OID can be placed inside a quoted SQL literal in the
            /// formatted queries below; null passes through unchanged.
            /// </summary>
            static string SqlText(string value)
            {
                return value == null ? null : value.Replace("'", "''");
            }

            /// <summary>
            /// Loads the open records, adjusts each one by the usage table, and keeps only rows
            /// with a positive remainder. When `coll` is null, it also restores the amounts this
            /// source already assigned, so the page reopens with its earlier allocation.
            /// </summary>
            void BindData(int currAccID, NSCollection coll, string srcOid)
            {
                this.Data.Clear();

                _ = Application.Current.Properties["LPRMS"];

                // Only records with `IO` 1 are read, with types 60, 61, 80 and 81 left out,
                // ordered by due date. The column positions matter: `Amount`, `SettAmount` and the
                // second `IO` are read by ordinal as 10, 11 and 12.
                using (var dt = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select unc.OID, unc.Type, unc.ActualDate, unc.DueDate, unc.SlipNo, unc.Description, unc.IO, " +
                          "unc.Staff, unc.StaffOID, unc.ProjectCode, unc.Amount, unc.SettAmount, unc.IO " +
                          "from CurrAccTrUnC unc where unc.CurrAcc = {0} and IO = 1 and unc.Type not in (60, 61, 80, 81) order by unc.DueDate ", currAccID)))
                {
                    while (dt.Read())
                    {
                        rpCurrAccUncTr n = new rpCurrAccUncTr()
                        {
                            OID = Convert.ToString(dt.GetValueString(0)),
                            Type = Convert.ToInt32(dt.GetValueInt32(1)),
                            ActualDate = Convert.ToDateTime(dt.GetValueDateTime(2)),
                            DueDate = Convert.ToDateTime(dt.GetValueDateTime(3)),
                            SlipNo = dt.GetValueString(4),
                            Description = dt.GetValueString(5),
                            Amount = Convert.ToDouble(dt.GetValueDouble(10)),
                            SettAmount = Convert.ToDouble(dt.GetValueDouble(11)),  IO = Convert.ToInt32(dt.GetValueInt32(12))
                        };

                        n.ClosedAmount = n.Amount - n.SettAmount;

                        // Sets a display name per record type; any type not listed leaves
                        // `TypeName` null, so the grid shows it empty.
                        switch (n.Type)
                        {
                            case 0:
                                n.TypeName = "Devir";
                                break;
                            case 1:
                                n.TypeName = AppLocalization.LBL_STATEMENT;
                                break;
                            case 2:
                                n.TypeName = AppLocalization.BTN_CCCOLLECTION;
                                break;
                            case 3:
                                n.TypeName = "K.Kart Ödeme";
                                break;
                            case 50:
                                n.TypeName = AppLocalization.LBL_SALESINVOICE;
                                break;
                            case 51:
                                n.TypeName = AppLocalization.LBL_SALESRETURNINVOICE;
                                break;
                            case 60:
                                n.TypeName = AppLocalization.LBL_SALESWAYBILL;
                                break;
                            case 61:
                                n.TypeName = "Satıştan İade İrs.";
                                break;
                            case 150:
                                n.TypeName = AppLocalization.BTN_CHECKCOLLECTION;
                                break;
                            case 182:
                                n.TypeName = AppLocalization.LBL_CHECKISSUED;
                                break;
                            case 161:
                                n.TypeName = AppLocalization.LBL_CHECKISSUED;
                                break;
                        }

                        // Adds unsent usages by other sources to `ClosedAmount`, so amounts
                        // already taken by other collections can't be assigned again here; a null
                        // sum, when there are no such rows, is skipped.
                        using (var dt2 = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select SUM(Amount) as LTN from ECurrAccTransactionUsage where TargetOID = '{0}' and SourceOID <> '{1}' and IsSend = 0", SqlText(n.OID), SqlText(srcOid))))
                        {
                            if (dt2.Read())
                            {
                                if (dt2.GetValueDouble(0) != null)
                                    n.ClosedAmount = n.ClosedAmount + (double)dt2.GetValueDouble(0);
                            }
                        }

                        // Only a stored source (no collection) has usage rows of its own to
                        // restore; a non-zero sum preselects the row.
                        if (coll == null)
                        {
                            using (var dt2 = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select SUM(Amount) as LTN from ECurrAccTransactionUsage where TargetOID = '{0}' and SourceOID = '{1}' and IsSend = 0", SqlText(n.OID), SqlText(srcOid))))
                            {
                                if (dt2.Read())
                                {
                                    if (dt2.GetValueDouble(0) != null)
                                    {
                                        n.UsedAmount = (double)dt2.GetValueDouble(0);
                                        if (n.UsedAmount > 0)
                                            n.IsSelected = true;
                                    }
                                }
                            }
                        }

                        // Rows whose remainder is zero or below are not listed, so fully closed
                        // records never appear.
                        if (n.SettAmountS > 0d)
                            Data.Add(n);
                    }
                }

                // `DueDay` counts days until the due date, positive in the future and negative
                // when overdue; for example, a due date 10 days ahead gives `Today - DueDate` =
                // -10 days, so `DueDay` is 10. Fractions are truncated toward zero.
                foreach (var item in Data)
                {
                    TimeSpan t = DateTime.Today - item.DueDate;
                    item.DueDay = ((int)t.TotalDays) * -1;
                }
            }
        }

        private GridControl grd;
        NSCurrAcc currAcc;        
        NSCollection coll;
        Label lblLeftAmount;
        Label lblUsageAmount;
        Label lblTotalAmount;

        /// <summary>
        /// Identifier of the source whose usages are read and rewritten; it is also the `SourceOID`
        /// used in the inserts.
        /// </summary>
        string srcOid;
        /// <summary>
        /// Total that may be spread over the rows; `Grd_RowTap` never assigns past it.
        /// </summary>
        double srcAmount;

        rpCurrAccUncTrModel data;
        /// <summary>
        /// Sum of `UsedAmount` over all rows, recomputed by `RefreshTotals` and `Grd_RowTap` before
        /// each use.
        /// </summary>
        double usedAmount;
        bool _isfromrep;

        /// <summary>
        /// Only stores the arguments and builds the controls; the data is loaded later in
        /// `OnAppearing`.
        /// </summary>
        public pgManuelClosure(NSCurrAcc currentAccount, NSCollection collection, string sourceOID, double sourceAmount, bool isFromReport)
        {
            currAcc = currentAccount;
            _isfromrep = isFromReport;
            coll = collection;
            srcOid = sourceOID;
            srcAmount = sourceAmount;
            ConstructUI();
        }

        /// <summary>
        /// Builds the read-only grid, the three total labels and the toolbar; rows change only
        /// through `Grd_RowTap`, not through cell editing.
        /// </summary>
        void ConstructUI()
        {
            this.Title = "Tahsilat Kapatma";

            DevExpress.Mobile.DataGrid.Theme.ThemeManager.ThemeName = "Light";
            grd = new DevExpress.Mobile.DataGrid.GridControl() { VerticalOptions = LayoutOptions.FillAndExpand, AllowGroupCollapse = false, AllowSort = false, ColumnsAutoWidth = false, AllowResizeColumns = false,
                AllowDeleteRows = false, AllowGroup = false, IsColumnMenuEnabled = false, IsRowCellMenuEnabled = false, IsReadOnly = true, AllowEditRows = false,
                AllowHorizontalScrollingVirtualization = true, NewItemRowVisibility = false, IsPullToRefreshEnabled = false };
            DevExpress.Mobile.DataGrid.Theme.ThemeManager.Theme.HeaderCustomizer.Font = new DevExpress.Mobile.DataGrid.ThemeFontAttributes("Verdana", 13, FontAttributes.Bold, Color.Black);
            DevExpress.Mobile.DataGrid.Theme.ThemeManager.Theme.CellCustomizer.Font = new DevExpress.Mobile.DataGrid.ThemeFontAttributes("Verdana", 12, FontAttributes.None, Color.Black);
            // Binds to `Data` on the binding context, which becomes the model in `RefreshItems`.
            grd.SetBinding(DevExpress.Mobile.DataGrid.GridControl.ItemsSourceProperty, new Binding("Data"));
            grd.RowHeight = 40;

            grd.Columns.Add(new SwitchColumn() { FieldName = "IsSelected", Caption = "S", Width = 50, IsReadOnly = true, AllowAutoFilter = false });
            grd.Columns.Add(new DateColumn() { FieldName = "ActualDate", Caption = AppLocalization.LBL_ACTUALDATE, Width = 88, DisplayFormat = "dd.MM.yyyy", IsReadOnly = true });
            grd.Columns.Add(new DateColumn() { FieldName = "DueDate", Caption = AppLocalization.LBL_DUEDATE, Width = 88, DisplayFormat = "dd.MM.yyyy", IsReadOnly = true });
            grd.Columns.Add(new TextColumn() { FieldName = "TypeName", Caption = AppLocalization.LBL_TYPENAME, Width = 110, IsReadOnly = true });
            grd.Columns.Add(new TextColumn() { FieldName = "SlipNo", Caption = AppLocalization.LBL_SLIPNO, Width = 120, IsReadOnly = true });
            grd.Columns.Add(new NumberColumn() { FieldName = "Amount", Caption = AppLocalization.LBL_DEBIT, Width = 84, DisplayFormat = "#,##0.00#", IsReadOnly = true });
            grd.Columns.Add(new NumberColumn() { FieldName = "ClosedAmount", Caption = "E.Kapat.", Width = 84, DisplayFormat = "#,##0.00#", IsReadOnly = true });
            grd.Columns.Add(new NumberColumn() { FieldName = "UsedAmount", Caption = "Y.Kapat.", Width = 84, DisplayFormat = "#,##0.00#", IsReadOnly = true });
            grd.Columns.Add(new NumberColumn() { FieldName = "SettAmountS", Caption = "Kalan", Width = 84, DisplayFormat = "#,##0.00#", IsReadOnly = true });
            // Tapping a row is the only way to select a record or change its assigned amount.
            grd.RowTap += Grd_RowTap;
            grd.CustomizeCell -= (CustomizeCellEventArgs e) => { };
            // Gives selected rows a highlight background; rows with no data object are left alone.
            grd.CustomizeCell += (CustomizeCellEventArgs e) =>
            {
                if (grd.GetRow(e.RowHandle) != null)
                {
                    var row = grd.GetRow(e.RowHandle).DataObject as rpCurrAccUncTr;
                    if (row.IsSelected == true)
                    {
                        e.BackgroundColor = Color.FromHex("#f6c7cf");
                        e.Handled = true;
                    }
                }
            };

            lblTotalAmount = new Label() { Text = "Top.Tutar: 0.00", HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand, FontAttributes = FontAttributes.Bold };
            lblUsageAmount = new Label() { Text = "Kullanılan: 0.00", HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand, FontAttributes = FontAttributes.Bold };
            lblLeftAmount = new Label() { Text = "Kalan: 0.00", HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand, FontAttributes = FontAttributes.Bold };

            this.Content = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    grd,
                    new StackLayout()
                    {
                        VerticalOptions = LayoutOptions.End, HeightRequest = 100, Padding = new Thickness(0, 20, 30, 0),
                        Children =
                        {
                            lblTotalAmount, lblUsageAmount, lblLeftAmount
                        }
                    }
                }
            };

            // Only when a collection is being entered, a second toolbar item saves and leaves
            // without the check due-date prompt that `CheckAndSave` runs.
            if (coll != null)
            {
                this.ToolbarItems.Add(new ToolbarItem("", null, () =>
                {
                    if (SaveRecord())
                    {
                        Navigation.PopAsync();
                        Application.Current.Properties["TMPCOLLOK"] = "Y";
                        OnNotify(new NSNotify() { Type = enumNotifyType.Alert, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                    }
                }) { Text = AppLocalization.LBL_EXIT, Priority = 1, Order = ToolbarItemOrder.Primary });
            }

            this.ToolbarItems.Add(new ToolbarItem("", null, () =>
            {
                CheckAndSave();
            }) { Text = AppLocalization.BTN_SAVE, Priority = 1, Order = ToolbarItemOrder.Primary });
        }

        /// <summary>
        /// Checks that something is selected and, for a check collection, warns when the check's
        /// due date is well past the weighted due date of the closed records, then saves and leaves
        /// the page.
        /// </summary>
        private async void CheckAndSave()
        {
            try
            {
                int c = 0;
                double totalDay = 0, totalAmount = 0;
                // For a collection, counts the selected rows and builds a weighted day sum; with
                // no collection, the count is forced to 1 so saving goes ahead even with no row
                // selected.
                if (coll != null)
                {
                    foreach (var item in data.Data)
                    {
                        if (item.IsSelected == true)
                        {
                            c++;
                            try
                            {
                                totalAmount = totalAmount + item.UsedAmount;
                                totalDay = totalDay + (item.DueDay * item.UsedAmount);
                            }
                            catch { }
                        }
                    }
                }
                else
                    c = 1;
                if (c == 0)
                {
                    await DisplayAlert(AppLocalization.LBL_WARN, "Kapatacağınız borç kaydı seçmelisiniz!", AppLocalization.LBL_CLOSE);
                    return;
                }

                if (coll != null && coll.Type == enumCollectionType.Check && c > 0)
                {
                    // Weighted average of days to due date; for example, 100 at 10 days and 300 at
                    // 30 days gives 10000 / 400 = 25. A check due in 40 days is then 15 days later
                    // than `Today + 25`, which exceeds the 7-day limit and triggers the prompt.
                    int d = Convert.ToInt32(totalDay / totalAmount);
                    DateTime pd = DateTime.Today.AddDays(d);
                    TimeSpan x = coll.DueDate - pd;
                    if (x.Days > 7)
                    {
                        var answer = await DisplayAlert(AppLocalization.LBL_WARN, x.Days.ToString() + " Gün geç vadeli çek aldınız! Devam edecek misiniz?.", AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL);
                        if (!answer)
                            return;
                    }
                }

                // Only a successful save sets `TMPCOLLOK` and leaves; `SaveRecord` reports its own
                // failures.
                if (SaveRecord())
                {
                    Application.Current.Properties["TMPCOLLOK"] = "Y";
                    OnNotify(new NSNotify() { Type = enumNotifyType.Alert, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                    await Navigation.PopAsync();
                }
            }
            catch (Exception e)
            {
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = e.Message });
            }
        }

        /// <summary>
        /// Returns true on success; on any error it logs, notifies the user and returns false, so
        /// callers only need to check the result.
        /// </summary>
        private bool SaveRecord()
        {
            try
            {
                if (coll != null)
                {
                    // Cleared first, so each save rebuilds the list from the current rows instead
                    // of adding to earlier entries.
                    coll.ClosedTransactions.Clear();

                    foreach (var item in data.Data)
                    {
                        if (item.UsedAmount > 0)
                            coll.ClosedTransactions.Add(new ClosedTransaction() { OID = item.OID, ClosedAmount = item.UsedAmount });
                    }

                    // Dispatches on the collection type; a type not named here sends nothing to
                    // the service but still returns true.
                    if (coll.Type == enumCollectionType.Cash)
                        AppVALVIVIO.odService.SaveCashCollection(coll, currAcc);
                    else if (coll.Type == enumCollectionType.CreditCard)
                        AppVALVIVIO.odService.SaveCreditCCollection(coll, currAcc);
                    else if (coll.Type == enumCollectionType.Check)
                        AppVALVIVIO.odService.SaveCheckCollection(coll, currAcc);
                    else if (coll.Type == enumCollectionType.PNote)
                        AppVALVIVIO.odService.SavePNoteCollection(coll, currAcc);
                }
                else
                {
                    // Collected before the transaction opens, so no grid data is read while
                    // statements run.
                    List<ClosedTransaction> saveitems = new List<ClosedTransaction>();
                    foreach (var item in data.Data)
                    {
                        if (item.UsedAmount > 0)
                            saveitems.Add(new ClosedTransaction() { OID = item.OID, ClosedAmount = item.UsedAmount });
                    }

                    string q = "";

                    // The delete and the inserts run in one transaction so the stored allocation
                    // for this source is replaced as a whole; the commit is only reached after
                    // every insert has run.
                    using (var ts = AppVALVIVIO.dbService.database.CreateTransaction())
                    {
                        ts.Begin();
                        try
                        {
                            // Removes this source's unsent usages first, so rows cleared on this
                            // page don't stay stored and the inserts don't add to old rows.
                            using (var c = AppVALVIVIO.dbService.database.CreateCommand("delete from ECurrAccTransactionUsage where SourceOID = ? and IsSend = 0"))
                            {
                                c.AddParameter("@OID", DbType.String, srcOid, 100);
                                c.Execute();
                                c.ClearParamaters();
                            }

                            // One usage row per record with a positive amount, each with a new
                            // GUID as its own OID.
                            for (int i = 0; i < saveitems.Count; i++)
                            {
                                q = "insert into ECurrAccTransactionUsage(OID, TargetOID, SourceOID, IsSend, Amount, IsLocal, Company)VALUES(?,?,?,?,?,?,?)";
                                using (var c = AppVALVIVIO.dbService.database.CreateCommand(q))
                                {
                                    c.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString(), 100);
                                    c.AddParameter("@TargetOID", DbType.String, saveitems[i].OID.ToString(), 100);
                                    c.AddParameter("@SourceOID", DbType.String, srcOid, 100);
                                    c.AddParameter("@IsSend", DbType.Boolean, false);
                                    c.AddParameter("@Amount", DbType.Double, saveitems[i].ClosedAmount);
                                    c.AddParameter("@IsLocal", DbType.Boolean, false);
                                    // Reads the company from the `ACMP` application property,
                                    // which must hold an `NSCompany` at this point.
                                    c.AddParameter("@Company", DbType.Int32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                                    c.Execute();
                                    c.ClearParamaters();
                                }
                            }
                            ts.Commit();
                        }
                        catch (Exception e)
                        {
                            // Rethrows with the message only, so the outer handler logs and
                            // reports it and the commit is skipped.
                            throw new Exception(e.Message);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Closer, currAcc.OID, "COLLECTION.UncTr.Saving() => " + e.Message);
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.MSG_ERRWHLSAVE + "-" + e.Message });
            }

            return false;
        }

        /// <summary>
        /// Recomputes the sum of assigned amounts and shows the source total, the used amount and
        /// what is left.
        /// </summary>
        private void RefreshTotals()
        {
            usedAmount = 0;
            foreach (var item in data.Data)
            {
                usedAmount = usedAmount + item.UsedAmount;
            }
            lblTotalAmount.Text = "Top.Tutar: " + string.Format("{0:#,##0.00#}", srcAmount);
            lblUsageAmount.Text = "Kullanılan: " + string.Format("{0:#,##0.00#}", usedAmount);
            lblLeftAmount.Text = "Kalan: " + string.Format("{0:#,##0.00#}", srcAmount - usedAmount);
        }

        /// <summary>
        /// Toggles a row. A selected row is cleared back to zero. An unselected row gets either its
        /// full remainder or whatever is left of the source, whichever is smaller.
        /// </summary>
        private void Grd_RowTap(object sender, RowTapEventArgs e)
        {
            var row = grd.GetRow(e.RowHandle).DataObject as rpCurrAccUncTr;
            // `SettAmountS` goes back up by the cleared amount through the change notification, so
            // the row can be chosen again.
            if(row.IsSelected == true)
            {
                row.UsedAmount = 0;
                row.IsSelected = false;
                RefreshTotals();
                return;
            }

            // Rows with no remainder can't be selected; an unselected row's `UsedAmount` is zero
            // here, so its `SettAmountS` equals its open balance.
            if (row.SettAmountS > 0)
            {
                usedAmount = 0;
                foreach (var item in data.Data)
                {
                    usedAmount = usedAmount + item.UsedAmount;
                }
                // Nothing is assigned once the source is used up. For example, with `srcAmount`
                // 1000 and 700 already used, 300 is left, so a row with 500 open gets 300, and a
                // row with 200 open gets 200.
                if (srcAmount - usedAmount > 0)
                {
                    if (row.SettAmountS > (srcAmount - usedAmount))
                        row.UsedAmount = srcAmount - usedAmount;
                    else
                        row.UsedAmount = row.SettAmountS;
                    row.IsSelected = true;
                    RefreshTotals();
                }
            }
        }

        /// <summary>
        /// The 100 ms delay with `ConfigureAwait(false)` lets the model, and its database queries,
        /// be built after the delay without resuming on the caller's context.
        /// </summary>
        private async Task PopulateListAsync()
        {
            await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            data = new rpCurrAccUncTrModel(currAcc.OID, coll, srcOid);
        }

        /// <summary>
        /// Replaces the model on every call, so assignments made on this page but not saved are
        /// lost when the page appears again.
        /// </summary>
        public async void RefreshItems()
        {
            try
            {
                await PopulateListAsync();
                // Assigned after the await, back in `RefreshItems`, so the grid's `Data` binding
                // picks up the new list.
                this.BindingContext = data;
                RefreshTotals();
            }
            catch (Exception e)
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Closer, (Application.Current.Properties["CST"] as NSCurrAcc).OID, "RefreshItems() => " + e.Message);
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + e.Message });
            }
        }

        /// <summary>
        /// Reloads every time the page is shown, including the first time, because the constructor
        /// loads nothing.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            RefreshItems();
        }

        public void OnNotify(NSNotify data)
        {
            (Application.Current as NSApplication).OnNotify(data);
        }

        public void RefreshPage()
        {
        }
    }
}
