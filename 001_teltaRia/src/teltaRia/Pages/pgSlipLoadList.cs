/*
 * Lists pending dispatch slips for one current account from the local database and lets the user
 * load a chosen slip's item lines into the slip kept in the application properties. The
 * constructor stores the account and builds a ListView. OnAppearing attaches the selection handler
 * and calls RefreshItems, which awaits PopulateListAsync to build a fresh list and then swaps the
 * view's ItemsSource. Choosing the load action on a row copies its PendingDispItem rows into
 * product transactions, records the slip OID in EPendingDisp so later queries exclude it, and pops
 * the page. Refresh errors are logged and passed to the application's notifier.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.UI;
using mobileNSCoreLib.Paging;
using teltaRia.Core;
using teltaRia.Core.Data;
using System.Threading.Tasks;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;
using Acr.UserDialogs;
using teltaRia.Resx;
using mobileNSCoreLib.Db;

namespace teltaRia.Pages
{
    public class pgSlipLoadList : ContentPage, INSPage
    {
        /// <summary>
        /// Created in ConstructUI from the constructor, so it exists before OnAppearing subscribes
        /// to it.
        /// </summary>
        ListView lstSlips;
        /// <summary>
        /// PopulateListAsync replaces this list with a new instance rather than changing it in
        /// place.
        /// </summary>
        List<ItemData> itmList = new List<ItemData>();
        /// <summary>
        /// Overwritten by the constructor and used as the ShipTo filter in the slip query.
        /// </summary>
        int _curracc = -1;
        public pgSlipLoadList(int currAcc)
        {
            _curracc = currAcc;
            ConstructUI();
        }

        void ConstructUI()
        {
            var debug = AppVALVIVIO.IsDebugMode;
            this.Title = AppLocalization.BTN_SLIPS;
            // RecycleElement reuses cells between rows. With HasUnevenRows false, every row is 86
            // units high whether or not the document-number frame is shown.
            lstSlips = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = false,
                RowHeight = 86,
                ItemTemplate = new DataTemplate(typeof(ItemTemplate))
            };

            StackLayout MainLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    lstSlips
                }
            };
            this.Content = MainLayout;
            debug = AppVALVIVIO.IsDebugMode;
        }

        /// <summary>
        /// Maps a payment method to its localized label with a leading dash, so Cash gives "-" plus
        /// LBL_PAY_CASH. Any value not listed here gives an empty string.
        /// </summary>
        string GetPaymentStr(enumProductSlipPaymentMethod method)
        {
            if (method == enumProductSlipPaymentMethod.Cash) return "-" + AppLocalization.LBL_PAY_CASH;
            if (method == enumProductSlipPaymentMethod.Payable) return "-" + AppLocalization.LBL_PAY_PAYABLE;
            if (method == enumProductSlipPaymentMethod.PayableCash) return "-" + AppLocalization.LBL_PAY_PAYABLECASH;
            if (method == enumProductSlipPaymentMethod.PayableChecks) return "-" + AppLocalization.LBL_PAY_PAYABLECHECK;
            if (method == enumProductSlipPaymentMethod.PayableCreditCard) return "-" + AppLocalization.LBL_PAY_PAYABLECREDITCARD;
            if (method == enumProductSlipPaymentMethod.PayablePNotes) return "-" + AppLocalization.LBL_PAY_PAYABLEPNOTES;
            return "";
        }

        async Task PopulateListAsync()
        {
            // Because of ConfigureAwait(false), the query and list building below resume on a
            // thread-pool thread instead of the caller's UI thread.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            var debug = AppVALVIVIO.IsDebugMode;

            string whstr = "";
            // _curracc is an int, so it goes straight into the SQL without quoting.
            whstr = $" and (s.ShipTo = {_curracc}) ";
            // Joins PendingDisp to CurrAcc on ShipTo, limits rows to the company stored under
            // "ACMP", and drops any OID already in EPendingDisp. The reads below use column
            // positions, so changing the select order changes what each field gets. If the
            // property is missing or the cast fails, the exception reaches RefreshItems' catch.
            var sql = $"select s.OID, c.Code, c.Name, s.GrandTotal, s.ActualDate, s.SlipNo, s.DocumentNo  from PendingDisp s , CurrAcc c where s.Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID} and c.OID = s.ShipTo and s.OID not in (select ps.OID from EPendingDisp ps) " + whstr;

            var newList = new List<ItemData>();
            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                while (q.Read())
                {
                    // A code "C01" and name "Shop" give "C01-Shop". Calling .Value throws if the
                    // total or date is null. Type, TypeName and IsCancelled are never set here, so
                    // IsCancelled stays false.
                    ItemData itm = new ItemData
                    {
                        OId =  q.GetValueString(0),
                        CurrAccountName = q.GetValueString(1) + "-" + q.GetValueString(2),
                        GrandTotal = q.GetValueDouble(3).Value,
                        ActualDate = q.GetValueDateTime(4).Value,
                        DocNo = q.GetValueString(6)
                    };
                    newList.Add(itm);
                }
            }
            // The whole list is assigned only after every row has been read, so a failed query
            // leaves the previous list in place.
            itmList = newList;
            debug = AppVALVIVIO.IsDebugMode;
        }

        /// <summary>
        /// Row model for the list. The cell binds to these properties by name as strings, so
        /// renaming a property breaks its binding without a compile error.
        /// </summary>
        class ItemData
        {
            public string OId { get; set; }
            public enumSlipType Type { get; set; }
            public string TypeName { get; set; }
            public string CurrAccountName { get; set; }
            public DateTime ActualDate { get; set; }
            public double GrandTotal { get; set; }
            public bool IsCancelled { get; set; }
            public string CancelledText { get; set; }
            public Color SlipTypeColor { get; set; }
            /// <summary>
            /// Red for a cancelled row, black otherwise.
            /// </summary>
            public Color RowForeColor
            {
                get
                {
                    if (IsCancelled) return Color.Red;
                    return Color.Black;
                }
            }
            public string DocNo { get; set; }
            /// <summary>
            /// Drives the visibility of the orange document-number frame in the cell.
            /// </summary>
            public bool ShowDocNo
            {
                get
                {
                    return !String.IsNullOrEmpty(DocNo);
                }
            }
            public string DateStr
            {
                get
                {
                    // Day, month and year are two, two and four digits, separated by dots.
                    return $"{ActualDate:dd.MM.yyyy}";
                }
            }
            public string HourStr
            {
                get
                {
                    // Uses a 24-hour clock, so 2:07 PM gives "14:07".
                    return $"{ActualDate:HH:mm}";
                }
            }
            public string FormattedGrandTotal
            {
                get
                {
                    // 1234.5 gives "1,234.50" and 0.1234 gives "0.123". The group and decimal
                    // separators follow the current culture.
                    return $"{GrandTotal:#,##0.00#}";
                }
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it. Every exception from the load is handled
        /// here. The await keeps the caller's context, so when it is called from the UI thread, as
        /// OnAppearing does, the list updates run there.
        /// </summary>
        public async void RefreshItems()
        {
            var debug = AppVALVIVIO.IsDebugMode;
            try
            {
                await PopulateListAsync();
                lstSlips.BeginRefresh();
                // Clearing the source first makes the view rebuild its rows from the newly
                // assigned list.
                lstSlips.ItemsSource = null;
                debug = AppVALVIVIO.IsDebugMode;
                lstSlips.ItemsSource = itmList;
                lstSlips.EndRefresh();
            }
            catch (Exception ex)
            {
                // Logs the error against the OID of the "CST" customer along with the method name,
                // then shows the message to the user.
                var cst = Application.Current.Properties["CST"] as NSCurrAcc;
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Documents, cst.OID, "RefreshItems() => " + ex.Message);
                OnNotify(new NSNotify
                {
                    Type = enumNotifyType.Error,
                    Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message
                });
            }
            debug = AppVALVIVIO.IsDebugMode;
        }

        /// <summary>
        /// Passes errors and load notices on to the running NSApplication.
        /// </summary>
        public void OnNotify(NSNotify nSNotify)
        {
            (Application.Current as NSApplication).OnNotify(nSNotify);
        }

        /// <summary>
        /// Meets the INSPage contract by simply reloading the list.
        /// </summary>
        public void RefreshPage()
        {
            RefreshItems();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();

            var debug = AppVALVIVIO.IsDebugMode;
            // Pairs with the unsubscribe in OnDisappearing, so the handler is attached once each
            // time the page appears and does not build up across visits.
            lstSlips.ItemSelected += LstNotes_ItemSelected;
            RefreshItems();
            debug = AppVALVIVIO.IsDebugMode;
        }
        private void LstNotes_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Setting SelectedItem to null fires this event again with a null item. This check
            // ends that second call.
            if (e.SelectedItem != null)
            {
                // Cancelled rows are only deselected and offer no action.
                if ((e.SelectedItem as ItemData).IsCancelled)
                {
                    lstSlips.SelectedItem = null;
                    return;
                }

                ActionSheetConfig cnfg = new ActionSheetConfig();
                cnfg.SetTitle(null);
                cnfg.SetCancel(AppLocalization.BTN_CANCEL.ToUpper());
                // The load action copies the slip's item lines, marks the slip as used, and leaves
                // the page.
                cnfg.Add("YÜKLE", ()=> {
                    // Transactions built below are appended to the items of this shared slip.
                    var slip = Application.Current.Properties["SLIP"] as NSProductSlip;
                    // Single quotes in the OID are doubled to keep the string literal valid, so
                    // O'1 becomes 'O''1'.
                    using (var q = AppVALVIVIO.dbService.database.CreateQuery($"select * from PendingDispItem where SlipOID = '{(e.SelectedItem as ItemData).OId?.Replace("'", "''")}'"))
                    {
                        while (q.Read())
                        {
                            // Columns are read by position: 2 product id, 3 quantity, 4 unit OID,
                            // 5 unit price, 6 free flag, 7 to 16 the ten discounts. The unit is
                            // looked up among the transaction's own Units by OID.
                            var trans = AppVALVIVIO.odService.AddProductTransaction(Convert.ToInt32(q.GetValueInt32(2)));
                            trans.Quantity = Convert.ToDouble(q.GetValueDouble(3));
                            trans.IsFree = Convert.ToBoolean(q.GetValueBool(6));
                            trans.DueDay = 1;
                            trans.Unit = trans.Units.Find(x => x.OID == Convert.ToInt32(q.GetValueInt32(4)));
                            trans.UnitPrice = Convert.ToDouble(q.GetValueDouble(5));
                            trans.Dis1 = Convert.ToDouble(q.GetValueDouble(7));
                            trans.Dis2 = Convert.ToDouble(q.GetValueDouble(8));
                            trans.Dis3 = Convert.ToDouble(q.GetValueDouble(9));
                            trans.Dis4 = Convert.ToDouble(q.GetValueDouble(10));
                            trans.Dis5 = Convert.ToDouble(q.GetValueDouble(11));
                            trans.Dis6 = Convert.ToDouble(q.GetValueDouble(12));
                            trans.Dis7 = Convert.ToDouble(q.GetValueDouble(13));
                            trans.Dis8 = Convert.ToDouble(q.GetValueDouble(14));
                            trans.Dis9 = Convert.ToDouble(q.GetValueDouble(15));
                            trans.Dis10 = Convert.ToDouble(q.GetValueDouble(16));
                            // Set after all values are assigned, together with IsModified on every
                            // discount line the transaction has at this point.
                            trans.IsPriceModified = true;

                            foreach (var itm in trans.DiscountLines)
                            {
                                itm.IsModified = true; 
                            }
                            slip.Items.Add(trans);
                            // Raised inside the loop, so the user gets one notice per item line. A
                            // slip with no lines gives no notice but is still marked as used and
                            // the page still closes.
                            OnNotify(new NSNotify { Type = enumNotifyType.Info, Data = "Yükleme kalemleri başarıyla oluşturuldu..." });
                        }
                    }
                    // a loaded dispatch is used: the list leaves it out from now on
                    using (var cmd = AppVALVIVIO.dbService.database.CreateCommand("insert into EPendingDisp (OID) values (?)"))
                    {
                        // The OID goes in as a parameter of size 100 rather than being spliced
                        // into the SQL.
                        cmd.AddParameter("@OID", mobileNSCoreLib.Db.DbType.String, (e.SelectedItem as ItemData).OId, 100);
                        cmd.Execute();
                    }
                    // Not awaited. Leaving the page runs OnDisappearing, which detaches the
                    // handler.
                    Navigation.PopAsync();
                });
                UserDialogs.Instance.ActionSheet(cnfg);
            }
            // Clearing the selection lets the user tap the same row again.
            lstSlips.SelectedItem = null;
        }

        protected override void OnDisappearing()
        {
            lstSlips.ItemSelected -= LstNotes_ItemSelected;
            base.OnDisappearing();
        }

        /// <summary>
        /// Cell for one ItemData row. Its bindings name ItemData properties as strings.
        /// </summary>
        public class ItemTemplate : ViewCell
        {
            public ItemTemplate()
            {
                // Orange box of fixed width 60 at the row's end that holds the document number. It
                // is hidden when ShowDocNo is false.
                var frame = new Frame { CornerRadius = 6, BackgroundColor = Color.FromHex("#FB8C00"), Padding = new Thickness(6, 6, 6, 6), HorizontalOptions = LayoutOptions.End, WidthRequest = 60 };

                Label lblDocNo = new Label { TextColor = Color.Black, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Micro), FontAttributes = FontAttributes.Bold };

                frame.Content = new StackLayout { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand, Children =  { lblDocNo } };
                frame.SetBinding(Frame.IsVisibleProperty, "ShowDocNo");
                lblDocNo.SetBinding(Label.TextProperty, "DocNo");

                Label lblCAcc = new Label { TextColor = Colors.DarkGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small) };
                Label lblTotal = new Label { HorizontalOptions = LayoutOptions.FillAndExpand, HorizontalTextAlignment = Xamarin.Forms.TextAlignment.End, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small) };
                Label lblDate = new Label { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Tiny), FontAttributes = FontAttributes.Bold, TextColor = Color.DarkGray };
                Label lblHour = new Label { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), TextColor = Color.DarkGray };

                lblCAcc.SetBinding(Label.TextProperty, "CurrAccountName");
                lblTotal.SetBinding(Label.TextProperty, "FormattedGrandTotal");
                lblDate.SetBinding(Label.TextProperty, "DateStr");
                lblHour.SetBinding(Label.TextProperty, "HourStr");

                // Stacks the account name, then a row with the date on the left and the
                // right-aligned total, then the document-number frame.
                var MainLayout = new StackLayout
                {
                    Padding = new Thickness(10, 0, 10, 0),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = {
                        lblCAcc,
                        new StackLayout { Orientation = StackOrientation.Horizontal,HorizontalOptions = LayoutOptions.FillAndExpand,Padding = new Thickness(0,0,6,0) , Children = {lblDate, lblTotal }},
                        frame
                    }
                };

                View = MainLayout;
            }
        }
    }
}
