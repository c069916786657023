using System;
using System.Collections.Generic;
using System.Linq;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;
using Xamarin.Forms;
using Acr.UserDialogs;
using teltaRia.Resx;
using Plugin.Geolocator;
using System.Net.Http.Headers;
using System.Net.Http;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Plugin.Media.Abstractions;
using SlideOverKit;
using teltaRia.Pages.Popups;
using Rg.Plugins.Popup.Services;
using mobileNSCoreLib.Paging;
using DevExpress.Mobile.DataGrid;
using Plugin.FilePicker.Abstractions;
using Plugin.FilePicker;

namespace teltaRia.Pages
{
    public partial class pgSlipItems : MenuContainerPage, INSPage
    {
        const string ic_search_light = "ic_action_light_search.png";
        const string ic_search = "ic_action_search.png";
        const string ic_catalog = "ic_action_catalog.png";
        const string ic_list = "ic_action_list.png";

        NSProductSlip slip;

        ToolbarItem tbSearch;
        ToolbarItem tbView;
        public SearchBar barcodeBar;
        public SearchBar searchBar;
        public StackLayout stackind;
        public ActivityIndicator indicator;
        List<NSProductTransaction> itemList;
        ListView lstItems;
        DLToolkit.Forms.Controls.FlowListView lstItemCategory;
        pgSlipItemSlideMenu slideMenuView;
        enumProductListType listType = enumProductListType.List;
        enumProductListSort sortType = enumProductListSort.byCategory;
        public npProductFilter filterObject;

        bool _isitemsloading = false;
        mobileProgressDialog progressDialog = new mobileProgressDialog();
        mobileUserDialogService mobileUserDialogs = new mobileUserDialogService();

        public pgSlipItems()
        {
            this.ConstructUI();
        }
        ppKeypad keypad;
        bool _showspeccodealert = false;
        public void ConstructUI()
        {
            Application.Current.Properties["CONTENTPAGE"] = this;

            Title = AppLocalization.LBL_SLIPITEMS;
            slip = (Application.Current.Properties["SLIP"] as NSProductSlip);
            slip.IsGALDAVIKTalep = ParamHelper.GetBoolParameterValue("BTTTALEPMIK");
            filterObject = (Application.Current.Properties["PRFL"] as npProductFilter);
            barcodeBar = new SearchBar { Placeholder = AppLocalization.MSG_ENTERBARCODE, IsVisible = ParamHelper.GetBoolParameterValue("P0946"), SearchCommand = new Command(() =>
            {
            })
            };
            searchBar = new SearchBar { Placeholder = AppLocalization.LBL_SEARCHTOTEXT, IsVisible = false, SearchCommand = new Command(() =>
            {
            })
            };
            if (Device.RuntimePlatform == Device.Android)
            {
                searchBar.HeightRequest = 40;
            }

            if (ParamHelper.GetBoolParameterValue("P0695"))
            {
                Application.Current.Properties["IIMGP"] = ParamHelper.GetStringParameterValue("P0696");
                Application.Current.Properties["IIMGF"] = ParamHelper.GetStringParameterValue("P0697");
            }

            lstItems = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                BackgroundColor = Color.FromHex("#EAEAEA"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = false,
                ItemTemplate = new DataTemplate(typeof(SlipItemTemplate)),
                IsGroupingEnabled = false,
                IsVisible = listType == enumProductListType.List
            };

            lstItemCategory = new DLToolkit.Forms.Controls.FlowListView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                FlowColumnTemplate = new DataTemplate(typeof(SlipItemCatalogTemplate)),
                BackgroundColor = Color.FromHex("#EAEAEA"),
                FlowColumnCount = 2,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = false,
                IsGroupingEnabled = false,
                RowHeight = 320,
                IsVisible = listType == enumProductListType.Catalog
            };

            if (Application.Current.Properties["PNDSP"] != null)
            {
                lstItems.RowHeight = 100;
            }
            else if (ParamHelper.GetBoolParameterValue("P0695"))
            {
                lstItems.RowHeight = 184;
            }
            else
                lstItems.RowHeight = 120;

            var stack = new StackLayout { BackgroundColor = Colors.HavyLightGrey, Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };
            stack.Children.Add(searchBar);
            stack.Children.Add(barcodeBar);
            stack.Children.Add(lstItems);
            stack.Children.Add(lstItemCategory);

            indicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand, BackgroundColor = Color.Transparent };
            stackind = new StackLayout { IsVisible = false, BackgroundColor = Color.FromRgba(0, 0, 0, 30) };
            stackind.Children.Add(indicator);

            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(stack, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stack, AbsoluteLayoutFlags.All);

            AbsoluteLayout abslayout = new AbsoluteLayout();
            abslayout.Children.Add(stack);
            abslayout.Children.Add(stackind);

            Content = abslayout;

            var _avlist = (Application.Current.Properties["PNDSP"] as List<NSProductTransaction>);

            ToolbarItems.Add(new ToolbarItem("", null, () => { }, ToolbarItemOrder.Default) { Text = AppLocalization.LBL_FILTER, Priority = 1, Order = ToolbarItemOrder.Primary });

            ToolbarItems.Add((tbView = new ToolbarItem { Icon = listType == enumProductListType.List ? ic_catalog : ic_list, Priority = 3, Order = ToolbarItemOrder.Primary }));
            ToolbarItems.Add((tbSearch = new ToolbarItem { Icon = ic_search_light, Priority = 3, Order = ToolbarItemOrder.Primary }));
            ToolbarItems.Add(new ToolbarItem { Icon = "ic_action_more_vert.png", Priority = 10, Order = ToolbarItemOrder.Secondary });
            if (Device.RuntimePlatform == Device.iOS)
            {
                ToolbarItems.Add(new ToolbarItem("", null, () => { }, ToolbarItemOrder.Default) { Text = AppLocalization.LBL_SORT, Order = ToolbarItemOrder.Secondary, Command = new Command(() => { slideMenuView.BeforeShow(SlipItemSlideType.Sort, null); ShowMenuAction(); }) });
                ToolbarItems.Add(new ToolbarItem("", null, () => { }, ToolbarItemOrder.Default) { Text = AppLocalization.BTN_CALCDISCOUNTS, Order = ToolbarItemOrder.Secondary, Command = new Command(async () => { progressDialog.Show(); slideMenuView.CalculateCampaigns(async () => { await CalculateSlipCampaigns(true); progressDialog.Dismiss(); }); }) });
                ToolbarItems.Add(new ToolbarItem("", null, () => { }, ToolbarItemOrder.Default) { Text = AppLocalization.LBL_AVAILABLECONDITIONS, Order = ToolbarItemOrder.Secondary, Command = new Command(() => { slideMenuView.BeforeShow(SlipItemSlideType.Detail, null); ShowMenuAction(); }) });
                ToolbarItems.Add(new ToolbarItem("", null, () => { }, ToolbarItemOrder.Default) { Text = AppLocalization.BTN_AVAILABLEOC, Order = ToolbarItemOrder.Secondary, Command = new Command(() => { slideMenuView.BeforeShow(SlipItemSlideType.SubItemOC, null); ShowMenuAction(); }) });
                ToolbarItems.Add(new ToolbarItem("", null, () => { }, ToolbarItemOrder.Default) { Text = AppLocalization.LBL_ASLIPITEMS, Order = ToolbarItemOrder.Secondary, Command = new Command(() => { slideMenuView.BeforeShow(SlipItemSlideType.Compare, null); ShowMenuAction(); }) });
                if (ParamHelper.GetStringParameterValue("P0835") == "02" || ParamHelper.GetStringParameterValue("P0835") == "03")
                {
                    ToolbarItems.Add(new ToolbarItem("", null, () => { }, ToolbarItemOrder.Default) { Text = AppLocalization.LBL_PREVPURCHASECOPY, Order = ToolbarItemOrder.Secondary, Command = new Command(() => { slideMenuView.BeforeShow(SlipItemSlideType.PreviousTransaction, null); ShowMenuAction(); }) });
                }
            }
            else
            {
                ToolbarItems.Add(new ToolbarItem("", null, () => { slideMenuView.BeforeShow(SlipItemSlideType.Sort, null); ShowMenuAction(); }, ToolbarItemOrder.Default) { Text = AppLocalization.LBL_SORT, Order = ToolbarItemOrder.Secondary });
                ToolbarItems.Add(new ToolbarItem("", null, async () => { progressDialog.Show(); slideMenuView.CalculateCampaigns(async () => { await CalculateSlipCampaigns(true); progressDialog.Dismiss(); }); }, ToolbarItemOrder.Default) { Text = AppLocalization.BTN_CALCDISCOUNTS, Order = ToolbarItemOrder.Secondary });
                ToolbarItems.Add(new ToolbarItem("", null, () => { slideMenuView.BeforeShow(SlipItemSlideType.Detail, null); ShowMenuAction(); }, ToolbarItemOrder.Default) { Text = AppLocalization.LBL_AVAILABLECONDITIONS, Order = ToolbarItemOrder.Secondary });
                ToolbarItems.Add(new ToolbarItem("", null, () => { slideMenuView.BeforeShow(SlipItemSlideType.SubItemOC, null); ShowMenuAction(); }, ToolbarItemOrder.Default) { Text = AppLocalization.BTN_AVAILABLEOC, Order = ToolbarItemOrder.Secondary });
                if (Device.RuntimePlatform == Device.Android)
                    ToolbarItems.Add(new ToolbarItem("", null, () => { slideMenuView.BeforeShow(SlipItemSlideType.ImportFromExcel, null); ShowMenuAction(); }, ToolbarItemOrder.Default) { Text = AppLocalization.LBL_IMPORTFROMEXCEL, Order = ToolbarItemOrder.Secondary });
                ToolbarItems.Add(new ToolbarItem("", null, () => { slideMenuView.BeforeShow(SlipItemSlideType.Compare, null); ShowMenuAction(); }, ToolbarItemOrder.Default) { Text = AppLocalization.LBL_ASLIPITEMS, Order = ToolbarItemOrder.Secondary });
                if (ParamHelper.GetStringParameterValue("P0835") == "02" || ParamHelper.GetStringParameterValue("P0835") == "03")
                {
                    ToolbarItems.Add(new ToolbarItem("", null, () => { slideMenuView.BeforeShow(SlipItemSlideType.PreviousTransaction, null); ShowMenuAction(); }, ToolbarItemOrder.Default) { Text = AppLocalization.LBL_PREVPURCHASECOPY, Order = ToolbarItemOrder.Secondary });
                }
                if (slip.Type == enumSlipType.SalesInvoice || slip.Type == enumSlipType.SalesReturnInvoice || slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesDispatch || slip.Type == enumSlipType.OneToOneExchange)
                {
                    ToolbarItems.Add(new ToolbarItem("", null, async () => { var res = await mobileServices.CheckConnectivity(); if (res != enumNetworkStatus.Online) { mobileUserDialogs.HideLoading(); mobileUserDialogs.HideHud(); mobileUserDialogs.AlertAsync(AppLocalization.MSG_PLEASECHECKCONNECTIVITY, AppLocalization.LBL_ERROR, AppLocalization.BTN_OK); return; } progressDialog.Show(); ShowMenuAction(); await AddSerial(); progressDialog.Dismiss(); }, ToolbarItemOrder.Default) { Text = AppLocalization.LBL_ADDSERIAL, Order = ToolbarItemOrder.Secondary });
                }
                if (_avlist != null && _avlist.Count > 0)
                {
                    ToolbarItems.Add(new ToolbarItem("", null, () => { progressDialog.Show(); ShowMenuAction(); GetConfirmedDispatchList(() => { slideMenuView.BeforeShow(SlipItemSlideType.ReadAvailableReplenishmentItems, null, true); progressDialog.Dismiss(); }); }, ToolbarItemOrder.Default) { Text = "Bekleyen Sevkiyatları Doldur", Order = ToolbarItemOrder.Secondary });
                }
            }

            slideMenuView = new pgSlipItemSlideMenu(this);
            SlideMenu = slideMenuView;
        }

        private void LstItems_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (_isitemsloading || IsBusy)
            {
                lstItems.SelectedItem = null;
                return;
            }
            if (e.SelectedItem != null)
            {
                if ((e.SelectedItem as NSProductTransaction).IsFree)
                {
                    if ((e.SelectedItem as NSProductTransaction).OptionalCampaign != null)
                    {
                        lstItems.SelectedItem = null;
                        return;
                    }
                }
                if ((e.SelectedItem as NSProductTransaction).IsFree)
                {
                    if ((e.SelectedItem as NSProductTransaction).FDiscount != null)
                    {
                        lstItems.SelectedItem = null;
                        return;
                    }
                }

                if (slideMenuView == null) slideMenuView = new pgSlipItemSlideMenu(this);

                if (!slideMenuView.IsBusy(SlipItemSlideType.Detail))
                {
                    slideMenuView.BeforeShow(SlipItemSlideType.Detail, e.SelectedItem as NSProductTransaction);
                    ShowMenuAction?.Invoke();
                }
            }
            lstItems.SelectedItem = null;
        }

        private void LstItemCategory_FlowItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (_isitemsloading || IsBusy)
            {
                return;
            }
            if (e.Item != null)
            {
                if ((e.Item as NSProductTransaction).IsFree)
                {
                    if ((e.Item as NSProductTransaction).OptionalCampaign != null)
                    {
                        lstItems.SelectedItem = null;
                        return;
                    }
                }
                if ((e.Item as NSProductTransaction).IsFree)
                {
                    if ((e.Item as NSProductTransaction).FDiscount != null)
                    {
                        lstItems.SelectedItem = null;
                        return;
                    }
                }

                if (slideMenuView == null) slideMenuView = new pgSlipItemSlideMenu(this);

                if (!slideMenuView.IsBusy(SlipItemSlideType.Detail))
                {
                    slideMenuView.BeforeShow(SlipItemSlideType.Detail, e.Item as NSProductTransaction);
                    ShowMenuAction?.Invoke();
                }
            }
        }
    }
}
