/*
 * Loads, sorts, filters and shows the product lines of a warehouse slip on this page, and wires
 * the page's search, list and keypad handlers while it is on screen. RefreshItems first checks
 * that the slip has the current account and warehouses its type needs, then rebuilds the list only
 * when filterObject.IsChanged is set. OnAppearing registers handlers, adds any serial left in the
 * application properties to the slip, then forces a reload; OnDisappearing removes the same
 * handlers. Errors are logged and reported through OnNotify.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Acr.UserDialogs;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public partial class pgWMSSlipItems : SlideOverKit.MenuContainerPage, INSPage
    {

        #region "ToolbarItems"

        #endregion

        #region "ItemsList"
        #endregion

        /// <summary>
        /// Runs as async void, so callers do not wait for it and its exceptions are handled by the
        /// catch below.
        /// </summary>
        public async void RefreshItems()
        {
            // Skips the call while a previous load is still in progress; the flag is set just
            // before PopulateListAsync and cleared on both success and failure.
            if (_isitemsloading) return;
            // When parameter P1310 is on, every slip type except warehouse transfer needs a serial
            // state before loading. IsChanged is set so the next call reloads once the user fixes
            // the slip.
            if (ParamHelper.GetBoolParameterValue("P1310") && slip.Type != enumSlipType.WarehouseTransfer && slip.SerialState == null)
            {
                filterObject.IsChanged = true;
                await DisplayAlert(AppLocalization.LBL_WARN, "Seri Durumu seçmelisiniz!", AppLocalization.LBL_CLOSE);
                return;

            }

            // Sales and purchase invoices, dispatches and waybills need both a current account and
            // a warehouse. Warehouse transfers need two warehouses. Every other type needs one
            // warehouse.
            if (slip.Type == enumSlipType.SalesInvoice || slip.Type == enumSlipType.SalesReturnInvoice ||
                slip.Type == enumSlipType.SalesDispatch || slip.Type == enumSlipType.SalesReturnDispatch ||
                slip.Type == enumSlipType.PurchaseInvoice || slip.Type == enumSlipType.PurchaseReturnInvoice ||
                slip.Type == enumSlipType.PurchaseReturnWaybill || slip.Type == enumSlipType.PurchaseWaybill)
            {
                if (slip.CurrAcc == null)
                {
                    filterObject.IsChanged = true;
                    await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.WARN_CURRACCREQIRED, AppLocalization.LBL_CLOSE);
                    return;
                }

                if (slip.Warehouse == null)
                {
                    filterObject.IsChanged = true;
                    await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_WAREHOUSEEMPTY, AppLocalization.LBL_CLOSE);
                    return;
                }
            }
            else if (slip.Type == enumSlipType.WarehouseTransfer)
            {
                if (slip.Warehouse == null || slip.Warehouse2 == null)
                {
                    filterObject.IsChanged = true;
                    await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_WAREHOUSEEMPTY, AppLocalization.LBL_CLOSE);
                    return;
                }
            }
            else
            {
                if (slip.Warehouse == null)
                {
                    filterObject.IsChanged = true;
                    await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_WAREHOUSEEMPTY, AppLocalization.LBL_CLOSE);
                    return;
                }
            }

            // The loading dialog is shown even when nothing has changed, and it is hidden at the
            // end in either case.
            UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);
            // If no filter or slip change is pending, nothing is reloaded.
            if(filterObject.IsChanged)
            {
                try
                {
                    _isitemsloading = true;
                    await PopulateListAsync();

                    lstItems.BeginRefresh();
                    lstItems.ItemsSource = null;
                    // Sorting happens before filtering. When no sort type matches, lines are
                    // ordered by Priority, highest first. The category sort puts the highest
                    // CategoryCode first, then orders by Code within each category.
                    if (sortType == enumProductListSort.byCode)
                        itemList = itemList.OrderBy(o => o.Code).ToList();
                    else if (sortType == enumProductListSort.byName)
                        itemList = itemList.OrderBy(o => o.Name).ToList();
                    else if (sortType == enumProductListSort.byPrice)
                        itemList = itemList.OrderBy(o => o.UnitPrice).ToList();
                    else if (sortType == enumProductListSort.byPriceDesc)
                        itemList = itemList.OrderByDescending(o => o.UnitPrice).ToList();
                    else if (sortType == enumProductListSort.byCategory)
                        itemList = itemList.OrderByDescending(o => o.CategoryCode).ThenBy(o => o.Code).ToList();
                    else
                        itemList = itemList.OrderByDescending(o => o.Priority).ToList();

                    if (filterObject != null)
                    {
                        // The Items filter keeps only lines already in the slip, and Problematic
                        // keeps only lines with HasProblem. Any other filter type keeps the whole
                        // sorted list.
                        if (filterObject.ProductFilterType == enumProductFilterType.Items)
                            itemList = itemList.Where(o => o.IsInSlip).ToList();
                        else if (filterObject.ProductFilterType == enumProductFilterType.Problematic)
                            itemList = itemList.Where(o => o.HasProblem).ToList();
                    }

                    // Index is assigned after sorting and filtering, so it matches the row
                    // position shown. For example, three lines left after filtering get 0, 1 and
                    // 2.
                    int i = 0;
                    foreach (var item in itemList)
                    {
                        item.Index = i++;
                    }
                    lstItems.ItemsSource = itemList;
                    lstItems.EndRefresh();
                    // Clearing the flag here means a later call with no changes skips the reload.
                    filterObject.IsChanged = false;

                    // A count of exactly 100 is reported as a warning. Any other count is sent as
                    // an information notice showing the number of records.
                    if (itemList.Count == 100)
                        OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(AppLocalization.MSG_RECORDFND500PLUS, itemList.Count) });
                    else
                        OnNotify(new NSNotify() { Type = enumNotifyType.Information, Data = string.Format(AppLocalization.MSG_RECORDFNDCNT, itemList.Count) });

                    _isitemsloading = false;
                }
                catch (Exception e)
                {
                    _isitemsloading = false;
                    // Picks the log category from the slip type. Sales invoice, sales dispatch and
                    // the two sales return types have their own categories, and every other type
                    // is logged as an order slip.
                    teltaRia.Core.Data.ODataService.enumMNo mno = teltaRia.Core.Data.ODataService.enumMNo.OrderSlip;
                    if (slip.Type == enumSlipType.SalesInvoice)
                        mno = teltaRia.Core.Data.ODataService.enumMNo.Invoice;
                    else if (slip.Type == enumSlipType.SalesDispatch)
                        mno = teltaRia.Core.Data.ODataService.enumMNo.Waybill;
                    else if (slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice)
                        mno = teltaRia.Core.Data.ODataService.enumMNo.Return;

                    // The current account id is passed only when the slip has an account, through
                    // the null-conditional access.
                    AppVALVIVIO.odService.AddSystemLog(teltaRia.Core.Data.enumLogType.Error, mno, slip.CurrAcc?.OID,
                        "WMSLIP.RefreshItems() => " + AppLocalization.LBL_ERRWHLPOP + "-" + e.Message);
                    OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + e.Message });
                }
            }
            UserDialogs.Instance.HideLoading();
        }
        
        #region "Methods"
        /// <summary>
        /// Toggles the search bar and swaps the search icon between its two images. The bar gets
        /// focus when shown and loses it when hidden.
        /// </summary>
        private void TbSearch_Clicked(object sender, EventArgs e)
        {
            ToolbarItems.Remove(tbSearch);
            tbSearch.Icon = ImageSource.FromFile(tbSearch.Icon == ic_search 
                ? ic_search_light : ic_search) as FileImageSource;
            searchBar.IsVisible = !searchBar.IsVisible;
            if (searchBar.IsVisible)
            {
                searchBar.Focus();
            }
            else
            {
                searchBar.Unfocus();
            }
            ToolbarItems.Add(tbSearch);
        }




        /// <summary>
        /// Reloads only when the text goes from non-empty to empty, so clearing a search restores
        /// the full list. Typing does not reload from here.
        /// </summary>
        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty)
            {
                filterObject.IsChanged = true;
                RefreshItems();
            }
        }
        
        protected override void OnAppearing()
        {
            // A new quantity keypad is created on each appearance and stored in the application
            // properties under ITKeypad.
            keypad = new ppKeypad(enumKeypadType.Quantity);
            Application.Current.Properties["ITKeypad"] = keypad;

            tbSearch.Clicked += TbSearch_Clicked;
            searchBar.TextChanged += SearchBar_TextChanged;
            lstItems.ItemSelected += LstItems_ItemSelected;
            
            base.OnAppearing();
            
            if (barcodeBar.IsVisible)
                barcodeBar.Focus();

            // A serial stored under CREATEDSERIAL becomes a new slip line with quantity 1, marked
            // as in the slip. The property is then cleared so the serial is added only once.
            if (Application.Current.Properties["CREATEDSERIAL"] != null)
            {
                barcodeBar.Focus();
                NSProductSerial serial = (Application.Current.Properties["CREATEDSERIAL"] as NSProductSerial);
                NSProductTransaction pt = AppVALVIVIO.odService.AddProductTransaction(serial.Product.Code);
                pt.Quantity = 1;
                pt.SerialNo = serial.SerialNo;
                pt.IsInSlip = true;
                slip.Items.Add(pt);
                Application.Current.Properties["CREATEDSERIAL"] = null;
            }
            
            // Forces a full reload each time the page appears, so the list reflects changes made
            // on other pages.
            filterObject.IsChanged = true;
            RefreshItems();
        }

        protected override void OnDisappearing()
        {
            if (keypad != null)
            {
                keypad.OnDismiss -= (s, e) => { };
                // Drops the page's reference so the next OnAppearing starts with a fresh keypad.
                keypad = null;
            }

            // Removes the handlers added in OnAppearing; otherwise each new appearance would add
            // them again and fire them more than once.
            tbSearch.Clicked -= TbSearch_Clicked;
            searchBar.TextChanged -= SearchBar_TextChanged;
            lstItems.ItemSelected -= LstItems_ItemSelected;

            base.OnDisappearing();
        }

        /// <summary>
        /// Forwards notifications to the running NSApplication, which handles showing them.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Xamarin.Forms.Application.Current as NSApplication).OnNotify(data);
        }

        public void RefreshPage()
        {
            
        }
        #endregion
    }
}
