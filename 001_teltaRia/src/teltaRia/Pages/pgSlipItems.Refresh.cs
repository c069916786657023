using System;
using System.Collections.Generic;
using System.Linq;
using Acr.UserDialogs;
using mobileNSCoreLib;
using mobileNSCoreLib.Controls;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using SlideOverKit;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public partial class pgSlipItems : MenuContainerPage, INSPage
    {
        public async void RefreshItems()
        {
            if (_isitemsloading)
                return;

            UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);

            if (filterObject.IsChanged)
            {
#if DEBUG
                AppVALVIVIO.stWatch.Restart();
#endif

                try
                {
                    _isitemsloading = true;

                    await PopulateListAsync();

#if DEBUG
                    System.Diagnostics.Debug.WriteLine("RefreshItems - 1 " + AppVALVIVIO.stWatch.Elapsed.ToString());
#endif

                    if (listType == enumProductListType.List)
                    {
                        lstItems.BeginRefresh();
                        lstItems.ItemsSource = null;
                    }
                    else
                    {
                        lstItemCategory.BeginRefresh();
                        lstItemCategory.ItemsSource = null;
                    }

                    if (sortType == enumProductListSort.byCode)
                        itemList = itemList.OrderBy(o => o.Code).ToList();
                    else if (sortType == enumProductListSort.byName)
                        itemList = itemList.OrderBy(o => o.Name).ToList();
                    else if (sortType == enumProductListSort.byPrice)
                        itemList = itemList.OrderBy(o => o.UnitPrice).ToList();
                    else if (sortType == enumProductListSort.byPriceDesc)
                        itemList = itemList.OrderByDescending(o => o.UnitPrice).ToList();
                    else
                        itemList = itemList.OrderByDescending(o => o.Priority).ToList();

                    if (filterObject != null)
                    {
                        if (filterObject.ProductFilterType == enumProductFilterType.Items)
                            itemList = itemList.Where(o => o.IsInSlip).ToList();
                        else if (filterObject.ProductFilterType == enumProductFilterType.Problematic)
                            itemList = itemList.Where(o => o.HasProblem).ToList();
                    }

#if DEBUG
                    System.Diagnostics.Debug.WriteLine("RefreshItems - 2 " + AppVALVIVIO.stWatch.Elapsed.ToString());
#endif

                    var i = 0;
                    foreach (var item in itemList)
                    {
                        item.Index = i;
                        i += 1;
                    }

                    if (listType == enumProductListType.List)
                    {
                        lstItems.ItemsSource = itemList;
                        lstItems.EndRefresh();
                    }
                    else
                    {
                        lstItemCategory.FlowItemsSource = itemList;
                        lstItemCategory.EndRefresh();
                    }

                    filterObject.IsChanged = false;

                    if (_showspeccodealert)
                    {
                        filterObject.IsChanged = true;
                        await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_SPECCODE1EMPTY, AppLocalization.LBL_CLOSE);
                    }
                    else if (itemList.Count == 100)
                        OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = string.Format(AppLocalization.MSG_RECORDFND500PLUS, itemList.Count) });
                    else
                        OnNotify(new NSNotify { Type = enumNotifyType.Done, Data = string.Format(AppLocalization.MSG_RECORDFNDCNT, itemList.Count) });

                    _showspeccodealert = false;
                    _isitemsloading = false;
                }
                catch (Exception ex)
                {
                    _isitemsloading = false;

                    var mNo = ODataService.enumMNo.OrderSlip;
                    
                    if (slip.Type == enumSlipType.SalesInvoice)
                        mNo = ODataService.enumMNo.Invoice;
                    else if (slip.Type == enumSlipType.SalesDispatch)
                        mNo = ODataService.enumMNo.Waybill;
                    else if (slip.Type == enumSlipType.SalesReturnDispatch | slip.Type == enumSlipType.SalesReturnInvoice)
                        mNo = ODataService.enumMNo.Return;

                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, mNo, slip.CurrAcc.OID, "RefreshItems() => " + ex.Message);
                    OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
                }

#if DEBUG
                AppVALVIVIO.stWatch.Stop();
                System.Diagnostics.Debug.WriteLine("pgSlipItems.RefreshItems() TIME: " + AppVALVIVIO.stWatch.Elapsed.ToString());
                System.Diagnostics.Debug.WriteLine("pgSlipItems.RefreshItems() _showspeccodealert" + _showspeccodealert);
#endif
            }

            UserDialogs.Instance.HideLoading();
        }

        private void TbSearch_Clicked(object sender, EventArgs e)
        {
            ToolbarItems.Remove(tbSearch);
            tbSearch.Icon = ImageSource.FromFile(tbSearch.Icon == ic_search ? ic_search_light : ic_search) as FileImageSource;

            searchBar.IsVisible = !searchBar.IsVisible;

            if (searchBar.IsVisible)
                searchBar.Focus();
            else
                searchBar.Unfocus();

            ToolbarItems.Add(tbSearch);
        }

        private void TbView_Clicked(object sender, EventArgs e)
        {
            if (listType == enumProductListType.List)
                listType = enumProductListType.Catalog;
            else
                listType = enumProductListType.List;

            ToolbarItems.Remove(tbSearch);
            tbView.Icon = ImageSource.FromFile(tbView.Icon == ic_catalog ? ic_list : ic_catalog) as FileImageSource;
            ToolbarItems.Add(tbSearch);

            if (listType == enumProductListType.List)
            {
                lstItems.IsVisible = true;
                lstItemCategory.IsVisible = false;
            }
            else
            {
                lstItemCategory.IsVisible = true;
                lstItems.IsVisible = false;
            }

            filterObject.IsChanged = true;
            RefreshItems();
        }

        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty)
            {
                filterObject.IsChanged = true;
                RefreshItems();
            }
        }

        protected override void OnAppearing()
        {
            keypad = new ppKeypad(enumKeypadType.Quantity);
            Application.Current.Properties["ITKeypad"] = keypad;

            tbSearch.Clicked += TbSearch_Clicked;
            tbView.Clicked += TbView_Clicked;

            searchBar.TextChanged += SearchBar_TextChanged;
            lstItems.ItemSelected += LstItems_ItemSelected;
            lstItemCategory.FlowItemTapped += LstItemCategory_FlowItemTapped;

            base.OnAppearing();

            if (barcodeBar.IsVisible)
                barcodeBar.Focus();

            if (slip != null && slip.ProposalItems != null)
                filterObject.IsChanged = true;

            RefreshItems();
        }

        protected override void OnDisappearing()
        {
            if (keypad != null)
            {
                keypad.OnDismiss -= (object s, KeypadDismissEvent e) => { };
                keypad = null;

                Application.Current.Properties["ITKeypad"] = null;
            }

            tbSearch.Clicked -= TbSearch_Clicked;
            searchBar.TextChanged -= SearchBar_TextChanged;
            tbView.Clicked -= TbView_Clicked;
            lstItems.ItemSelected -= LstItems_ItemSelected;
            lstItemCategory.FlowItemTapped -= LstItemCategory_FlowItemTapped;

            GC.Collect(0);

            base.OnDisappearing();
        }

        public void OnNotify(NSNotify data)
        {
            (Application.Current as NSApplication).OnNotify(data);
        }

        public void RefreshPage()
        {
        }


        public partial class SlipItemTemplate : ViewCell
        {
            private Picker btnUnit;
            private Button btQuantity;
        }
    }
}
