/*
 * Shows the products that can go onto the proposal stored in
 * Application.Current.Properties["PROPOSAL"], lets the user set quantities on them, and writes
 * those quantities back into the proposal's item list. RefreshItems drives the work: when the
 * shared filter object is marked changed, it calls PopulateListAsync. PopulateListAsync first
 * commits pending edits through AddItemsToSlip, then builds a SQL query from the filter, search
 * text, sort and current-account list properties, turns each row (or that product's existing slip
 * lines) into NSProductTransaction rows, and prices the new ones. RefreshItems then sorts, filters
 * and renumbers the rows and binds them to either a list or a two-column catalog view. The
 * toolbar, slide menu, search bar, sort sheet and Excel import all reload by setting
 * filterObject.IsChanged and calling RefreshItems. Quantities typed through the shared keypad
 * popup in the row template are committed on the next reload or when the page disappears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using mobileNSCoreLib.UI;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Rg.Plugins.Popup.Services;
using SlideOverKit;
using Xamarin.Forms;

namespace teltaRia.Pages.CRM
{
    /// <summary>
    /// Product picker page for a proposal. Its working state is the proposal being edited (slip),
    /// the shared filter, and itemList, the rows on screen. Rows that are not yet slip lines only
    /// become part of slip.Items when AddItemsToSlip or AddItemsToSlipSilent runs.
    /// </summary>
    public class pgProposalItems : MenuContainerPage, mobileNSCoreLib.Paging.INSPage
    {
        /// <summary>
        /// Icon file names. TbSearch_Clicked and TbView_Clicked compare the current icon of their
        /// item against these constants to decide which icon to swap in.
        /// </summary>
        const string ic_search_light = "ic_action_light_search.png";
        const string ic_search = "ic_action_search.png";
        const string ic_catalog = "ic_action_catalog.png";
        const string ic_list = "ic_action_list.png";
        /// <summary>
        /// Proposal read from the application properties in ConstructUI. Every add and remove on
        /// this page goes to its Items list and is followed by CalculateSlip, so totals follow the
        /// list.
        /// </summary>
        NSProposal slip;
        ToolbarItem tbSearch;
        ToolbarItem tbView;
        public SearchBar searchBar;
        public StackLayout stackind;
        public ActivityIndicator indicator;
        /// <summary>
        /// Rows currently shown. Existing slip lines are placed in it by reference, so editing them
        /// changes the proposal at once. New rows only join slip.Items when a commit sees a
        /// positive quantity or free quantity on them.
        /// </summary>
        List<NSProductTransaction> itemList;
        ListView lstItems;
        DLToolkit.Forms.Controls.FlowListView lstItemCategory;
        pgProposalItemSlideMenu slideMenuView;
        /// <summary>
        /// Chooses which of lstItems and lstItemCategory is visible and which one RefreshItems
        /// binds. It starts as List.
        /// </summary>
        enumProductListType listType = enumProductListType.List;
 
        /// <summary>
        /// Applied in memory by RefreshItems after each load, except byCategory, which relies on
        /// the SQL ordering by category name. The default value None ends up ordering by Priority,
        /// highest first.
        /// </summary>
        enumProductListSort sortType;
        /// <summary>
        /// Shared filter taken from Properties["PRFL"]. Its IsChanged flag is the gate RefreshItems
        /// checks before querying again, so every caller that wants fresh data sets it to true
        /// first.
        /// </summary>
        public npProductFilter filterObject;
        /// <summary>
        /// True for the duration of a load in RefreshItems. While it is set, further RefreshItems
        /// calls return at once and taps on items are ignored.
        /// </summary>
        bool _isitemsloading;
        /// <summary>
        /// Quantity keypad created in OnAppearing and published as Properties["ITKeypad"], so every
        /// row template reuses the same popup instance.
        /// </summary>
        ppKeypad keypad;
        /// <summary>
        /// When true at the end of a load, RefreshItems shows the spec-code warning instead of the
        /// record count. It also leaves IsChanged set, so the next refresh queries again.
        /// </summary>
        bool _showspeccodealert;

        /// <summary>
        /// All controls are built eagerly here. Event handlers are attached later, in OnAppearing,
        /// and detached in OnDisappearing.
        /// </summary>
        public pgProposalItems()
        {
            ConstructUI();
        }

        /// <summary>
        /// Builds the search bar, both item views, the loading overlay and the toolbar. The
        /// proposal and the filter must already be in Application.Current.Properties under PROPOSAL
        /// and PRFL. This page reads them once here and keeps the references.
        /// </summary>
        public void ConstructUI()
        {
            this.Title = teltaRia.Resx.AppLocalization.LBL_SLIPITEMS;
 
            slip = Application.Current.Properties["PROPOSAL"] as NSProposal;

            filterObject = Application.Current.Properties["PRFL"] as npProductFilter;

            searchBar = new SearchBar
            {
                Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                IsVisible = false,
                SearchCommand = new Command(() =>
                {
                    // Submitting a search marks the filter changed, so RefreshItems runs the query
                    // again with the current search text appended.
                    filterObject.IsChanged = true;
                    RefreshItems();
                })
            };

            if (Device.RuntimePlatform == Device.Android)
            {
                this.searchBar.HeightRequest = 40;
            }

            // With the boolean parameter P0695 set, the string parameters P0696 and P0697 are
            // copied into the IIMGP and IIMGF application properties. The same flag adds an image
            // to each list row and raises the row height further down.
            if (ParamHelper.GetBoolParameterValue("P0695"))
            {
                Application.Current.Properties["IIMGP"] = ParamHelper.GetStringParameterValue("P0696");
                Application.Current.Properties["IIMGF"] = ParamHelper.GetStringParameterValue("P0697");
            }

            // The list recycles cells across rows, so SlipItemTemplate takes every per-row value
            // from bindings rather than from constructor state. It is visible only in List mode.
            this.lstItems = new ListView(ListViewCachingStrategy.RecycleElement)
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



            // Catalog view: two product tiles per row at a fixed height of 256, built from
            // SlipItemCatalogTemplate. Only one of the two views is visible at a time, based on
            // listType.
            this.lstItemCategory = new DLToolkit.Forms.Controls.FlowListView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                FlowColumnTemplate = new DataTemplate(typeof(SlipItemCatalogTemplate)),
                BackgroundColor = Color.FromHex("#EAEAEA"),
                FlowColumnCount = 2,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = false,
                IsGroupingEnabled = false,
                RowHeight = 256,
                IsVisible = listType == enumProductListType.Catalog
            };

            // Rows that carry an image (P0695) need 164 units of height instead of 120.
            if (ParamHelper.GetBoolParameterValue("P0695"))
            {
                lstItems.RowHeight = 164;
            }
            else
            {
                lstItems.RowHeight = 120;
            }

            StackLayout stackpage = new StackLayout
            {
                 BackgroundColor = teltaRia.Core.Helpers.Colors.HavyLightGrey,
                 Orientation = StackOrientation.Vertical,
                 VerticalOptions = LayoutOptions.FillAndExpand,
                 HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    searchBar,
                    lstItems,
                    lstItemCategory
                }
            };

            this.indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Transparent,
            };

            // Overlay that starts hidden and has a translucent black background (alpha 30 of 255)
            // behind the activity indicator.
            this.stackind = new StackLayout
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 30),
                Children = { indicator }
            };

            // Proportional bounds of (1,1,1,1) with all flags proportional make both the overlay
            // and the page content fill the whole AbsoluteLayout. stackind is added second, so it
            // draws over the content when made visible.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(stackpage, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackpage, AbsoluteLayoutFlags.All);

            var alp = new AbsoluteLayout();
            alp.Children.Add(stackpage);
            alp.Children.Add(this.stackind);
            this.Content = alp;

            // The filter button toggles the slide menu. It hides the menu when shown; otherwise it
            // prepares the product tree panel and then shows it, creating the menu first if the
            // field is null.
            this.ToolbarItems.Add(new ToolbarItem
            {
                Text = AppLocalization.LBL_FILTER,
                Icon = null,
                Command = new Command(() =>
                {
                    if (this.SlideMenu.IsShown)
                    {
                        this.HideMenuAction?.Invoke();
                    }
                    else
                    {
                        if (slideMenuView == null)
                        {
                            this.slideMenuView = new pgProposalItemSlideMenu(this);
                        }
                        slideMenuView.BeforeShow(SlipItemSlideType.ProductTree, null);
                        ShowMenuAction?.Invoke();
                    }
                }),
                Priority = 1,
                Order = ToolbarItemOrder.Primary
            });

            // View toggle. Its icon shows the mode it switches to, which is the catalog icon while
            // in List mode. Its Clicked handler is attached in OnAppearing.
            this.tbView = new ToolbarItem();
            this.tbView.Icon = (listType == enumProductListType.List ? ic_catalog : ic_list);
            this.tbView.Priority = 3;
            this.tbView.Order = ToolbarItemOrder.Primary;
            this.ToolbarItems.Add(this.tbView);


           

            // Search toggle starts with the light icon. TbSearch_Clicked flips both the icon and
            // the search bar's visibility.
            this.tbSearch = new ToolbarItem();
            this.tbSearch.Icon = ic_search_light;
            this.tbSearch.Priority = 3;
            this.tbSearch.Order = ToolbarItemOrder.Primary;
            this.ToolbarItems.Add(this.tbSearch);

            this.ToolbarItems.Add(new ToolbarItem
            {
                Icon = "ic_action_more_vert.png",
                Priority = 10,
                Order = ToolbarItemOrder.Secondary
            });


            // iOS gets the sort sheet plus an entry for optional campaigns. Every other platform
            // gets the sort sheet, and Android additionally gets Excel import.
            if (Device.RuntimePlatform == Device.iOS)
            {
                ToolbarItem tiTPMenu = new ToolbarItem(AppLocalization.LBL_SORT, null,
                    async () =>
                    {
                        await Task.Run(() =>
                        {
                            // Each sort choice stores the sort type, marks the filter changed and
                            // refreshes, because RefreshItems only reorders after a fresh load.
                            // LBL_BYPRICE maps to descending price and LBL_BYPRICEASC to ascending
                            // price; cancel does nothing.
                            Acr.UserDialogs.ActionSheetConfig actionConfig = new Acr.UserDialogs.ActionSheetConfig();
                            actionConfig.SetTitle(null);
                            actionConfig.SetCancel(AppLocalization.BTN_CANCEL.ToUpper(), null);
                            actionConfig.Add(AppLocalization.LBL_BYCODE.ToUpper(), () =>
                            {
                                this.sortType = enumProductListSort.byCode;
                                filterObject.IsChanged = true;
                                this.RefreshItems();
                            });
                            actionConfig.Add(AppLocalization.LBL_BYNAME, () =>
                            {
                                this.sortType = enumProductListSort.byName;
                                filterObject.IsChanged = true;
                                this.RefreshItems();
                            });
                            actionConfig.Add(AppLocalization.LBL_BYCAT, () =>
                            {
                                sortType = enumProductListSort.byCategory;
                                filterObject.IsChanged = true;
                                this.RefreshItems();
                            });
                            actionConfig.Add(AppLocalization.LBL_BYPRICE, () =>
                            {
                                this.sortType = enumProductListSort.byPriceDesc;
                                filterObject.IsChanged = true;
                                this.RefreshItems();
                            });
                            actionConfig.Add(AppLocalization.LBL_BYPRICEASC, () =>
                            {
                                this.sortType = enumProductListSort.byPrice;
                                filterObject.IsChanged = true;
                                this.RefreshItems();
                            });
                            actionConfig.Add(AppLocalization.LBL_NONE, () =>
                            {
                                this.sortType = enumProductListSort.None;
                                filterObject.IsChanged = true;
                                this.RefreshItems();
                            });
                            Acr.UserDialogs.UserDialogs.Instance.ActionSheet(actionConfig);
                        });

                    }, ToolbarItemOrder.Secondary);
                this.ToolbarItems.Add(tiTPMenu);

                tiTPMenu = new ToolbarItem(AppLocalization.BTN_AVAILABLEOC, null,
                    () =>
                    {
                        Navigation.PushAsync(new pgOptionalCampaign());
                    }, ToolbarItemOrder.Secondary);
                this.ToolbarItems.Add(tiTPMenu);
            }
            else
            {
                // Same sort sheet as the iOS branch. A change to the choices has to be made in
                // both copies.
                this.ToolbarItems.Add(new ToolbarItem(AppLocalization.LBL_SORT, null,
                    async () =>
                    {
                        await Task.Run(() =>
                        {
                            Acr.UserDialogs.ActionSheetConfig actionConfig = new Acr.UserDialogs.ActionSheetConfig();
                            actionConfig.SetTitle(null);
                            actionConfig.SetCancel(AppLocalization.BTN_CANCEL.ToUpper(), null);
                            actionConfig.Add(AppLocalization.LBL_BYCODE.ToUpper(), () =>
                            {
                                this.sortType = enumProductListSort.byCode;
                                filterObject.IsChanged = true;
                                this.RefreshItems();
                            });
                            actionConfig.Add(AppLocalization.LBL_BYNAME, () =>
                            {
                                this.sortType = enumProductListSort.byName;
                                filterObject.IsChanged = true;
                                this.RefreshItems();
                            });
                            actionConfig.Add(AppLocalization.LBL_BYCAT, () =>
                            {
                                sortType = enumProductListSort.byCategory;
                                filterObject.IsChanged = true;
                                this.RefreshItems();
                            });
                            actionConfig.Add(AppLocalization.LBL_BYPRICE, () =>
                            {
                                this.sortType = enumProductListSort.byPriceDesc;
                                filterObject.IsChanged = true;
                                this.RefreshItems();
                            });
                            actionConfig.Add(AppLocalization.LBL_BYPRICEASC, () =>
                            {
                                this.sortType = enumProductListSort.byPrice;
                                filterObject.IsChanged = true;
                                this.RefreshItems();
                            });
                            actionConfig.Add(AppLocalization.LBL_NONE, () =>
                            {
                                this.sortType = enumProductListSort.None;
                                filterObject.IsChanged = true;
                                this.RefreshItems();
                            });
                            Acr.UserDialogs.UserDialogs.Instance.ActionSheet(actionConfig);
                        });

                    }, ToolbarItemOrder.Secondary));

                if (Device.RuntimePlatform == Device.Android) 
                {
                    // Excel import: the picked file is sent to the REST service for parsing, each
                    // returned row is matched to a product and merged into or added to the slip,
                    // and the page then reloads.
                    this.ToolbarItems.Add(new ToolbarItem(AppLocalization.LBL_IMPORTFROMEXCEL, null,
                    async () =>
                    {
                        // PickFile returns null when nothing is chosen, which leads to the no-file
                        // warning at the end.
                        var file = await CrossFilePicker.Current.PickFile();
                        if (file != null)
                        {
                            // When a picker result has a path but no file name, a name is made
                            // from the path's extension so that the extension check below and the
                            // service call get a usable name. The checks are ordinal, so only
                            // lowercase xls and xlsx endings pass.
                            if (string.IsNullOrEmpty(file.FileName) && !string.IsNullOrEmpty(file.FilePath))
                            {
                                if (file.FilePath.EndsWith("xlsx", StringComparison.Ordinal))
                                {
                                    file.FileName = "a.xlsx";
                                }
                                else
                                {
                                    file.FileName = "a.xls";
                                }
                            }
                            if (file.FileName.EndsWith("xls", StringComparison.Ordinal) ||
                                file.FileName.EndsWith("xlsx", StringComparison.Ordinal))
                            {
                                try
                                {
                                    // The loading dialog is shown inside the try, so both the
                                    // normal path and the catch hide it.
                                    Acr.UserDialogs.UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);
                                    List<string> notfounded = new List<string>();
                                    int added = 0;
                                    // The file goes to the REST service base64-encoded together
                                    // with its name. It comes back as parsed rows carrying product
                                    // code, unit name, quantity and an optional unit price.
                                    List<NSExcelItem> excelItemList = AppVALVIVIO.restServiceManager.GetExcelItems(file.FileName, 
                                        Convert.ToBase64String(file.DataArray));
                                    if (excelItemList != null)
                                    {
                                        foreach (NSExcelItem _it in excelItemList)
                                        {
                                            // Each row is resolved to a product by its code. A
                                            // code that yields no product is reported as not found
                                            // together with its unit.
                                            NSProductTransaction _fnd = AppVALVIVIO.odService.AddProductTransaction(_it.ProductCode);
                                            if (_fnd != null)
                                            {
                                                // If the slip already holds a paid line for the same
                                                // code and unit, the quantity is added to that line.
                                                // For example, a slip line of 4 plus an Excel row of
                                                // 6 gives 10. Free lines are never merged into.
                                                NSProductTransaction _slipFnd = slip.Items.Find(x => x.Code == _fnd.Code && x.UnitName == _it.UnitName && !x.IsFree);
                                                if (_slipFnd != null)
                                                {
                                                    _slipFnd.Quantity = _slipFnd.Quantity + _it.Quantity;
                                                    added++;
                                                }
                                                else
                                                {
                                                    _fnd.Quantity = _it.Quantity;
                                                    // With UNTACCS on, a row whose unit differs from the
                                                    // product's default is switched to the product unit
                                                    // with that name, or dropped and reported when no
                                                    // unit matches. With UNTACCS off, the unit name is
                                                    // not checked and the product keeps its default
                                                    // unit.
                                                    if (Convert.ToBoolean(Application.Current.Properties["UNTACCS"]))
                                                    {
                                                        int unitIndex = -1;
                                                        if (_fnd.UnitName != _it.UnitName)
                                                        {
                                                            unitIndex = _fnd.Units.FindIndex(x => x.Name == _it.UnitName);
                                                            if (unitIndex != -1)
                                                            {
                                                                _fnd.Unit = _fnd.Units[unitIndex];
                                                            }
                                                            else
                                                            {
                                                                _fnd = null;
                                                            }
                                                        }
                                                    }

                                                    // A price given in the file replaces the price from
                                                    // the product lookup. It is skipped for rows dropped
                                                    // by the unit check.
                                                    if (_fnd != null && _it.UnitPrice.HasValue)
                                                    {
                                                        _fnd.UnitPrice = (double) _it.UnitPrice.Value;
                                                    }

                                                    if (_fnd != null)
                                                    {
                                                        slip.Items.Add(_fnd);
                                                        added++;
                                                    }
                                                    else
                                                    {
                                                        notfounded.Add(_it.ProductCode + ", " + _it.UnitName);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                notfounded.Add(_it.ProductCode + ", " + _it.UnitName);
                                            }
                                        }
                                    }

                                    // Builds one warning listing every missing row as "code, unit
                                    // / ", for example "A1, KG / B2, PCS / ". When at least one
                                    // row was added, the message also states the added and missing
                                    // counts.
                                    if (notfounded.Count > 0)
                                    {
                                        string contkey = "";
                                        for (int i = 0; i < notfounded.Count; i++)
                                        {
                                            contkey = contkey + notfounded[i] + " / ";
                                        }

                                        if (added > 0)
                                        {
                                            OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                                            {
                                                Type = mobileNSCoreLib.Objects.enumNotifyType.Warning,
                                                Data = string.Format(AppLocalization.WARN_NRECORDXNOTFOUND, added, notfounded.Count)
                                                + "\r\n" + contkey
                                            });
                                        }
                                        else
                                        {
                                            OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                                            {
                                                Type = mobileNSCoreLib.Objects.enumNotifyType.Warning,
                                                Data = AppLocalization.WARN_RECORDSNOTFOUND
                                                    + "\r\n" + contkey
                                            });
                                        }
                                    }
                                    else
                                    {
                                        // With no missing rows, an info message gives the added
                                        // count, or a warning is shown when the file produced
                                        // nothing.
                                        if (added > 0)
                                        {
                                            OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                                            {
                                                Type = mobileNSCoreLib.Objects.enumNotifyType.Info,
                                                Data = string.Format(AppLocalization.WARN_NRECORDADDED, added)
                                            });
                                        }
                                        else
                                        {
                                            OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                                            {
                                                Type = mobileNSCoreLib.Objects.enumNotifyType.Warning,
                                                Data = AppLocalization.WARN_NORECORDFOUNDED
                                            });
                                        }
                                    }
                                    // The reload turns the merged and new lines into slip rows on
                                    // screen.
                                    Acr.UserDialogs.UserDialogs.Instance.HideLoading();
                                    filterObject.IsChanged = true;
                                    this.RefreshItems();
                                }
                                catch (Exception ex)
                                {
                                    // Any failure in the service call or the loop hides the dialog
                                    // and shows the exception message. Lines already added before
                                    // the failure stay in the slip, and no reload happens.
                                    Acr.UserDialogs.UserDialogs.Instance.HideLoading();
                                    OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                                    {
                                        Type = mobileNSCoreLib.Objects.enumNotifyType.Warning,
                                        Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message
                                    });
                                }
                            }
                            else
                            {
                                OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                                {
                                    Type = mobileNSCoreLib.Objects.enumNotifyType.Warning,
                                    Data = AppLocalization.WARN_NOFILESELECTED
                                });
                            }
                        }
                        else
                        {
                            OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                            {
                                Type = mobileNSCoreLib.Objects.enumNotifyType.Warning,
                                Data = AppLocalization.WARN_NOFILESELECTED
                            });
                        }
                    }, ToolbarItemOrder.Secondary));

                }
            }

            // The slide menu is built here and assigned to SlideMenu, so ShowMenuAction and
            // HideMenuAction have a panel to act on.
            this.slideMenuView = new pgProposalItemSlideMenu(this);
            this.SlideMenu = this.slideMenuView;
        }

        /// <summary>
        /// Opens the detail slide panel for a tapped list row. Taps during a load or while the page
        /// is busy are dropped. Free lines that come from an optional campaign or carry FDiscount
        /// are not opened. SelectedItem is cleared on every path, so the same row can be tapped
        /// again and raise the event.
        /// </summary>
        private void LstItems_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (this._isitemsloading || this.IsBusy)
            {
                this.lstItems.SelectedItem = null;
                return;
            }

            if (e.SelectedItem != null)
            {
                if ((e.SelectedItem as NSProductTransaction).IsFree)
                {
                    if ((e.SelectedItem as NSProductTransaction).OptionalCampaign.HasValue)
                    {
                        this.lstItems.SelectedItem = null;
                        return;
                    }
                }

                if ((e.SelectedItem as NSProductTransaction).IsFree)
                {
                    if ((e.SelectedItem as NSProductTransaction).FDiscount.HasValue)
                    {
                        this.lstItems.SelectedItem = null;
                        return;
                    }
                }

                if (slideMenuView == null)
                {
                    slideMenuView = new pgProposalItemSlideMenu(this);
                }
                // The panel is prepared with the tapped transaction and shown only when its Detail
                // view reports that it is not busy.
                if (!slideMenuView.IsBusy(SlipItemSlideType.Detail))
                {
                    slideMenuView.BeforeShow(SlipItemSlideType.Detail, (e.SelectedItem as NSProductTransaction));
                    ShowMenuAction?.Invoke();
                }
            }
            this.lstItems.SelectedItem = null;
        }
        /// <summary>
        /// Catalog counterpart of LstItems_ItemSelected, with the same checks for loading, busy
        /// state and campaign or discount free lines before opening the detail panel.
        /// </summary>
        private void LstItemCategory_FlowItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (this._isitemsloading || this.IsBusy)
            {
                return;
            }

            if (e.Item != null)
            {
                if ((e.Item as NSProductTransaction).IsFree)
                {
                    if ((e.Item as NSProductTransaction).OptionalCampaign.HasValue)
                    {
                        this.lstItems.SelectedItem = null;
                        return;
                    }
                }

                if ((e.Item as NSProductTransaction).IsFree)
                {
                    if ((e.Item as NSProductTransaction).FDiscount.HasValue)
                    {
                        this.lstItems.SelectedItem = null;
                        return;
                    }
                }

                if (slideMenuView == null)
                {
                    slideMenuView = new pgProposalItemSlideMenu(this);
                }
                if (!slideMenuView.IsBusy(SlipItemSlideType.Detail))
                {
                    slideMenuView.BeforeShow(SlipItemSlideType.Detail, (e.Item as NSProductTransaction));
                    ShowMenuAction?.Invoke();
                }
            }
        }

        /// <summary>
        /// Commits pending quantities from itemList into slip.Items and reports whether anything
        /// changed. Its rules match AddItemsToSlip, which returns nothing. It returns false without
        /// recalculating when no list has been loaded yet.
        /// </summary>
        public bool AddItemsToSlipSilent()
        {
            if (this.itemList == null)
            {
                return false;
            }
            bool slipChanged = false;
            foreach (NSProductTransaction _it in this.itemList)
            {
                if (_it != null)
                {
                    // A slip line whose quantity was edited down to zero or below is removed from
                    // the proposal.
                    if (_it.IsInSlip)
                    {
                        if (_it.Quantity <= 0)
                        {
                            slip.Items.Remove(_it);
                            slipChanged = true;
                        }
                    }
                    else
                    {
                        // A new row with a positive quantity joins the slip. Its free quantity is
                        // split off into a separate free line: a fresh transaction for the same
                        // product with quantity QuantityFree, all eight discounts zeroed and
                        // IsFree set. For example, Quantity 5 with QuantityFree 1 adds a free line
                        // of 1 and then the paid line of 5, and the row's QuantityFree resets to
                        // 0.
                        if (_it.Quantity > 0)
                        {
                            _it.IsInSlip = true;
                            if (_it.QuantityFree > 0)
                            {
                                NSProductTransaction _f = AppVALVIVIO.odService.AddProductTransaction(_it.Product);
                                if (_f != null)
                                {
                                    _f.Quantity = _it.QuantityFree;

                                    _f.Dis1 = 0;
                                    _f.Dis2 = 0;
                                    _f.Dis3 = 0;
                                    _f.Dis4 = 0;
                                    _f.Dis5 = 0;
                                    _f.Dis6 = 0;
                                    _f.Dis7 = 0;
                                    _f.Dis8 = 0;

                                    _f.IsFree = true;
                                    _f.IsInSlip = true;
                                    slip.Items.Add(_f);
                                }
                                // Reset even when the free line could not be created, so the free
                                // amount is not applied again on the next commit.
                                _it.QuantityFree = 0;
                            }
                            slip.Items.Add(_it);
                            slipChanged = true;
                        }
                        else if (_it.QuantityFree > 0)
                        {
                            NSProductTransaction _f = AppVALVIVIO.odService.AddProductTransaction(_it.Product);
                            if (_f != null)
                            {
                                _f.Quantity = _it.QuantityFree;

                                _f.Dis1 = 0;
                                _f.Dis2 = 0;
                                _f.Dis3 = 0;
                                _f.Dis4 = 0;
                                _f.Dis5 = 0;
                                _f.Dis6 = 0;
                                _f.Dis7 = 0;
                                _f.Dis8 = 0;

                                _f.IsFree = true;
                                _f.IsInSlip = true;
                                slipChanged = true;
                                slip.Items.Add(_f);
                            }
                            _it.QuantityFree = 0;
                        }
                    }
                }
            }

            // Marking the filter changed makes the next RefreshItems reload, so new slip lines
            // show up as slip rows.
            if (slipChanged)
            { 
                this.filterObject.IsChanged = true;
            }
            // Totals are recalculated even when nothing changed.
            slip.CalculateSlip();
            return slipChanged;
        }

        /// <summary>
        /// Same commit as AddItemsToSlipSilent without the return value. PopulateListAsync calls it
        /// before replacing itemList, and OnDisappearing calls it when leaving, so quantities typed
        /// on new rows reach the proposal. Any change to the rules has to be made in both methods.
        /// </summary>
        private void AddItemsToSlip()
        {
            if (this.itemList == null)
            {
                return;
            }
            bool slipChanged = false;
            foreach (NSProductTransaction _it in this.itemList)
            {
                if (_it != null)
                {
                    if (_it.IsInSlip)
                    {
                        if (_it.Quantity <= 0)
                        {
                            slip.Items.Remove(_it);
                            slipChanged = true;
                        }
                    }
                    else
                    {
                        if (_it.Quantity > 0)
                        {
                            _it.IsInSlip = true;
                            if (_it.QuantityFree > 0)
                            {
                                NSProductTransaction _f = AppVALVIVIO.odService.AddProductTransaction(_it.Product);
                                if (_f != null)
                                {
                                    _f.Quantity = _it.QuantityFree;

                                    _f.Dis1 = 0;
                                    _f.Dis2 = 0;
                                    _f.Dis3 = 0;
                                    _f.Dis4 = 0;
                                    _f.Dis5 = 0;
                                    _f.Dis6 = 0;
                                    _f.Dis7 = 0;
                                    _f.Dis8 = 0;

                                    _f.IsFree = true;
                                    _f.IsInSlip = true;
                                    slip.Items.Add(_f);
                                }
                                _it.QuantityFree = 0;
                            }
                            slip.Items.Add(_it);
                            slipChanged = true;
                        }
                        else if (_it.QuantityFree > 0)
                        {
                            NSProductTransaction _f = AppVALVIVIO.odService.AddProductTransaction(_it.Product);
                            if (_f != null)
                            {
                                _f.Quantity = _it.QuantityFree;

                                _f.Dis1 = 0;
                                _f.Dis2 = 0;
                                _f.Dis3 = 0;
                                _f.Dis4 = 0;
                                _f.Dis5 = 0;
                                _f.Dis6 = 0;
                                _f.Dis7 = 0;
                                _f.Dis8 = 0;

                                _f.IsFree = true;
                                _f.IsInSlip = true;
                                slipChanged = true;
                                slip.Items.Add(_f);
                            }
                            _it.QuantityFree = 0;
                        }
                    }
                }
            }

            if (slipChanged)
            {
                this.filterObject.IsChanged = true;
            }
            slip.CalculateSlip();
        }
        /// <summary>
        /// Normalizes the search text to match the SQL side: it uppercases with the current
        /// culture, turns İ, Ş, Ğ, Ç, Ü and Ö into their ASCII letters, and doubles single quotes
        /// so the text can sit inside a quoted SQL literal. For example, şeker becomes SEKER and
        /// o'neil becomes O''NEIL. Callers must check that the text is not empty first.
        /// </summary>
        private string GetSearchSqlText()
        {
            return searchBar.Text.ToUpper().Replace("İ", "I").Replace("Ş", "S").Replace("Ğ", "G").
                 Replace("Ç", "C").Replace("Ü", "U").Replace("Ö", "O").Replace("'", "''");
        }

        /// <summary>
        /// Builds and runs the product query and rebuilds itemList; it returns at once while the
        /// page is busy. Order matters here. Pending edits are committed through AddItemsToSlip
        /// before itemList is replaced, slip lines are matched to query rows after that commit, and
        /// prices are computed only for rows not yet in the slip.
        /// </summary>
        private async Task PopulateListAsync()
        {
            if (this.IsBusy) { return; }

            // ConfigureAwait(false) lets the rest of the method continue without returning to the
            // captured synchronization context.
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);

            string _basQry = "";
            // Default extra columns when no appearance list applies: priority 0 and no colours.
            // These three columns sit at positions 11 to 13 of the select, which the reader below
            // depends on.
            string _priSql = " ,0 as Priority, null as BackColor, null as ForeColor ";
            string _sorting = "";
            string _additionalOrder = "";

            // Category sort orders by category name in SQL and skips every current-account list
            // clause below, including the include and exclude lists.
            if (sortType == enumProductListSort.byCategory)
            {
                _additionalOrder = " order by cg.Name";
            }
            else
            {
                // In Items mode the list comes from slip lines, so the account list restrictions
                // are not added.
                if (filterObject.ProductFilterType != enumProductFilterType.Items)
                {
                    // Product list ids of type 0 keep only products in those lists, and ids of
                    // type 1 (next clause) exclude products in those lists. The {0} inside these
                    // clauses is filled with the company id by the string.Format below, because
                    // they become part of its format string.
                    if (Application.Current.Properties["CurrAccInPrdList"].ToString() != "")
                    {
                        _basQry = _basQry + " and EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pld.Type = 0 and pl.PrdList = pld.OID and pl.Product = p.OID and pld.OID in (" + Application.Current.Properties["CurrAccInPrdList"].ToString() + ") ) ";
                    }
                    if (Application.Current.Properties["CurrAccOutPrdList"].ToString() != "")
                    {
                        _basQry = _basQry + " and NOT EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pld.Type = 1 and pl.PrdList = pld.OID and pl.Product = p.OID and pld.OID in (" + Application.Current.Properties["CurrAccOutPrdList"].ToString() + ") ) ";
                    }

                    // With an appearance list set, priority, back colour and fore colour come from
                    // the first matching list entry for the product. Rows are then ordered by that
                    // priority, highest first, with a missing priority counted as 0.
                    if (!string.IsNullOrEmpty(Convert.ToString(Application.Current.Properties["CurrAccAppePrdList"])))
                    {
                        _priSql = ",(select apr.Priority from PrLP apr where apr.Product = p.OID and apr.PrdList = " +
                            "(select ap.PrdList from PrLP ap where ap.PrdList in (" + Application.Current.Properties["CurrAccAppePrdList"].ToString() + ") and ap.Product = p.OID LIMIT 1)) as Priority, " +
                            "(select apr.BackColor from PrLP apr where apr.Product = p.OID and apr.PrdList = " +
                            "(select ap.PrdList from PrLP ap where ap.PrdList in (" + Application.Current.Properties["CurrAccAppePrdList"].ToString() + ") and ap.Product = p.OID LIMIT 1)) as BackColor, " +
                            "(select apr.ForeColor from PrLP apr where apr.Product = p.OID and apr.PrdList = " +
                            "(select ap.PrdList from PrLP ap where ap.PrdList in (" + Application.Current.Properties["CurrAccAppePrdList"].ToString() + ") and ap.Product = p.OID LIMIT 1)) as ForeColor ";
                        _additionalOrder = " order by ifnull((select apr.Priority from PrLP apr where apr.Product = p.OID and apr.PrdList = " +
                            "(select ap.PrdList from PrLP ap where ap.PrdList in (" + Application.Current.Properties["CurrAccAppePrdList"].ToString() + ") and ap.Product = p.OID LIMIT 1)),0) desc ";
                    }

                }

            }


                string _balQry = "";
                string warehouse  = Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH));
                warehouse  = Convert.ToString(ParamHelper.GetParameterValue("P0101"));
                AppVALVIVIO.odService.GetWarehouse(warehouse); 
            string _mdwPriority = " 0 as mdwpriority ";

            string _ljoin = "";
            // When PRDMDWORDER is above 1, MDW rows whose Numeric1 is the product id and whose
            // ViewOID equals that value are left-joined, and their Numeric3 (or 0) becomes column
            // 16. Otherwise column 16 is a constant 0.
            int mdwOrder = ParamHelper.GetIntParameterValue("PRDMDWORDER");
            if (mdwOrder > 1)
            {
                _ljoin = " left join MDW mdw on (mdw.Numeric1 = p.OID and mdw.ViewOID = " + mdwOrder.ToString() +" ) ";
                _mdwPriority = " ifnull(mdw.Numeric3,0) as mdwpriority "; 
            }


            string _codesearch = "";

            // Column positions matter to the reader: 0 id, 1 code, 2 name, 3 VAT rate, 4 and 5
            // product sales and price units, 6 and 7 company-specific units, 8 warehouse balance,
            // 9 and 10 additional groups, 11 to 13 priority and colours, 14 serial flag, 15
            // alternative name, 16 MDW priority. The format arguments are {0} company id, {1}
            // warehouse code and {2} branch id.
            var sql = string.Format("select p.OID, p.Code, p.Name, p.SalesVATRate, p.SalesUnit as sSalesUnit," +
                "p.PriceUnit as sPriceUnit,e.SalesUnit as eSalesUnit,e.PriceUnit as ePriceUnit, wb.Amount as whAmount, p.AddGrp1, p.AddGrp2 " + _priSql + ",p.SerialNoInventoryCheck ,e.AlternativeName" +
                ", " + _mdwPriority + " " +
                "from Product p " +
                "left join ProductExtra e on (e.Product = p.OID and e.Company = {0} ) " +
                "left join ProductCategory cg on (cg.OID = p.Category) " +
                "left join Warehouse w on (w.Code = '{1}' and w.Company = {0}) " +
                "left join WHBalance wb on (wb.Product = p.OID and wb.Warehouse = w.OID and wb.Company = {0}) " + _ljoin +
                _sorting + " where (p.Company = {0} or p.Company is null) " +
                //toplu fiş kesmede seçili şubeye göre ürünlerin getirilmesi, boş olanlar tüm şubelerde satıldı
                "  and (not EXISTS(select * from ProductBranches br where br.Product = p.OID) or " +
                "       EXISTS(select br.Product from ProductBranches br where br.Product = p.OID and br.Branch = {2}) ) " +
                _codesearch
                + _balQry + _basQry
                , (Application.Current.Properties["ACMP"] as NSCompany).OID,
                warehouse,  (Application.Current.Properties["ABCH"] as NSBranch).OID);

            // Filter clauses are appended after the format call, each formatted on its own. For
            // both the main and the alternative category, only the deepest level that is set
            // applies: level 3 wins over level 2, which wins over level 1.
            if (this.filterObject != null) 
            {
                string _filter = "";
                if (this.filterObject.Category3 != null) 
                { 
                    _filter = _filter + string.Format(" and p.OID in (select Product from ProdCatList pc where pc.Category = {0}) ", this.filterObject.Category3.OID);
                } 
                else if (this.filterObject.Category2 != null) 
                {
                    _filter = _filter + string.Format(" and p.OID in (select Product from ProdCatList pc where pc.Category = {0}) ", this.filterObject.Category2.OID);
                }
                else
                {
                    if (this.filterObject.Category != null) 
                    {
                        _filter = _filter + string.Format(" and  p.OID in (select Product from ProdCatList pc where pc.Category = {0}) ", this.filterObject.Category.OID);
                    }
                }

                if (this.filterObject.AltCategory3 != null)
                { 
                    // Alternative category membership is also limited to the current company.
                    _filter = _filter + string.Format(" and p.OID in (select Product from ProdAltCatList pc where pc.Category = {0} and pc.Company = {1}) ", this.filterObject.AltCategory3.OID, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                }
                else if (this.filterObject.AltCategory2 != null)
                {
                    _filter = _filter + string.Format(" and p.OID in (select Product from ProdAltCatList pc where pc.Category = {0} and pc.Company = {1}) ", this.filterObject.AltCategory2.OID, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                }
                else
                {
                    if (this.filterObject.AltCategory != null) 
                    {
                        _filter = _filter + string.Format(" and p.OID in (select Product from ProdAltCatList pc where pc.Category = {0} and pc.Company = {1}) ", this.filterObject.AltCategory.OID, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                    }
                }

                if (this.filterObject.AddGroup1 != null) 
                {
                    _filter = _filter + string.Format(" and p.AddGrp1 = {0} ", this.filterObject.AddGroup1.OID);
                }

                if (this.filterObject.AddGroup2 != null) 
                {
                    _filter = _filter + string.Format(" and p.AddGrp2 = {0} ", this.filterObject.AddGroup2.OID);
                }

                // ListingCat keeps products that appear in that product list when the list belongs
                // to the current company or to no company.
                if (this.filterObject.ListingCat != null) 
                {
                    _filter = _filter + string.Format(" and EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pl.PrdList = pld.OID and pl.Product = p.OID and pld.OID = " + this.filterObject.ListingCat.OID + " ) ", (Application.Current.Properties["ACMP"] as NSCompany).OID);
                }

                // Items and Problematic modes discard every category, group and listing clause
                // built so far. The search and favourites clauses added after this point still
                // apply.
                if (this.filterObject.ProductFilterType == enumProductFilterType.Items || this.filterObject.ProductFilterType == enumProductFilterType.Problematic)
                {
                    _filter = "";
                }

                // The search matches a product whose name, with Turkish letters folded to ASCII
                // and uppercased, contains the normalized text, or whose code, any barcode or any
                // serial number contains it. For example, the name Şeker folds to SEKER and
                // matches the search şeker.
                if (!string.IsNullOrEmpty(searchBar.Text)) 
                {
                    _filter = _filter + string.Format(" and (UPPER((Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(p.Name, 'Ü', 'u'), 'ü', 'u'), 'Ğ', 'g'), 'ğ', 'g'), 'Ş', 's'), 'ş', 's'), 'ı', 'I'), 'İ', 'I'), 'Ö', 'o'), 'ö', 'o'), 'Ç', 'c'), 'ç', 'c'))) Like '%{0}%' or p.Code Like '%{0}%' or p.OID in (select br.Product from ProductBar br where br.Barcode Like '%{0}%' ) or p.OID in (select sr.Product from SRBalance sr where sr.SerialNo like '%{0}%')) ", GetSearchSqlText());
                }

                // Favourites keep only products found on the invoice that GetLastVisitInvoiceID
                // returns for the proposal's current account.
                if(this.filterObject.ProductFilterType == enumProductFilterType.Favorites)
                {
                    int currAccID = slip.CurrentAccount.OID;
                    int invoiceID = AppVALVIVIO.odService.GetLastVisitInvoiceID(currAccID);
                    _filter = _filter + string.Format(" and p.OID in (select itm.Product from InvoiceItem itm where itm.InvoiceID = {0})",invoiceID);
                }

                if (!string.IsNullOrEmpty(_filter))
                {
                   sql = sql + _filter;
                }
            }

            // Commits quantities from the rows about to be thrown away. Without this, numbers
            // typed on new rows would be lost when itemList is replaced.
            this.AddItemsToSlip();

            this.itemList = null;
            this.itemList = new List<NSProductTransaction>();

            int _idx = 0;

            string _probQry = "";
            // When P0947 is set, a non-null alternative name from column 15 replaces the product
            // name.
            bool prPriceFix = ParamHelper.GetBoolParameterValue("P0947");
            if (this.filterObject != null) 
            {
                if (this.filterObject.ProductFilterType == enumProductFilterType.Favorites || this.filterObject.ProductFilterType == enumProductFilterType.Items || this.filterObject.ProductFilterType == enumProductFilterType.Problematic)
                {
                    _probQry = "";
                }
            }
            // Rows are read one by one. Each product either reuses its existing slip lines or
            // becomes a new transaction row, or both.
            using (var query = AppVALVIVIO.dbService.database.CreateQuery(sql + _additionalOrder + _probQry))
            {
                while (query.Read())
                {
                    NSProductTransaction _it = null;

                    int _poid = (((query.GetValueInt32(0))).Value);
                    // All slip lines for this product, paid and free, are listed in place of a
                    // fresh row.
                    List<NSProductTransaction> tmpSlipItem = slip.Items.FindAll(x => x.Product == _poid);

                    bool _has = true;
                    bool _skip;

                    // _skip true means a fresh row may be built. In Items and Problematic modes it
                    // starts false, so only slip lines are shown unless a free line turns it back
                    // on.
                    _skip = true;
                    if (this.filterObject != null) 
                    { 

                        if (this.filterObject.ProductFilterType == enumProductFilterType.Items || this.filterObject.ProductFilterType == enumProductFilterType.Problematic)
                        {
                            _skip = false;
                        }
                    }
                    if (tmpSlipItem != null) 
                    { 
                        // Each slip line resets _has to false, and it becomes true again only when
                        // that line is added and free. A fresh row is therefore built when the
                        // product has no slip lines, or when the last added line is free. For
                        // example, a product with only a free line of 2 shows that line plus a new
                        // row for a paid quantity.
                        foreach(NSProductTransaction _tmpProdSlipItem in tmpSlipItem)
                        {
                            _has = false;
                            bool _added = true;
                            if (this.filterObject != null) 
                            {
                                // In Problematic mode only lines with HasProblem are listed.
                                if (this.filterObject.ProductFilterType == enumProductFilterType.Problematic)
                                {
                                    _added = _tmpProdSlipItem.HasProblem;
                                }
                            }

                            if (_added) 
                            { 
                                _tmpProdSlipItem.Index = _idx;
                                _tmpProdSlipItem.IsInSlip = true; 
                                this.itemList.Add(_tmpProdSlipItem);
                                _idx++;

                                if (_tmpProdSlipItem.IsFree)
                                {
                                    _skip = true;
                                    _has = true;
                                }
                            }
                        }
                    }

                    if (_skip)
                    {
                        if (_has)
                        {
                            string _dispatchItemScanInfo = null;
                            // A null warehouse balance counts as 0, so with IsOnlyStock set,
                            // products without a balance row are left out.
                            double _totalBalance = query.GetValueDouble(8) == null ? 0 : (double)query.GetValueDouble(8);
                            bool _hasBalanceOnStock = true;
                            if (this.filterObject != null) 
                            { 
                                if (this.filterObject.IsOnlyStock && _totalBalance <= 0)
                                {
                                    _hasBalanceOnStock = false;
                                }
                            }

                            if (_hasBalanceOnStock)
                            {
                                // Priority, colours and the serial flag come from columns 11 to
                                // 14. A null priority becomes 0.
                                int? prodPriority = query.GetValueInt32(11); 
                                NSProductTransaction _prodSlipItem = new NSProductTransaction(null)
                                {
                                    Index = _idx,
                                    Product = _poid,
                                    Code = query.GetValueString(1),
                                    Name = query.GetValueString(2).ToUpper(),
                                    VAT = (double)query.GetValueDouble(3),
                                    sSalesUnit = (query.GetValueInt32(4)).Value,
                                    sPriceUnit = (query.GetValueInt32(5)).Value,
                                    eSalesUnit = query.GetValueInt32(6),
                                    ePriceUnit = query.GetValueInt32(7),
                                    TotalBalance = _totalBalance,
                                    AddGrp1 = query.GetValueInt32(9), 
                                    AddGrp2 = query.GetValueInt32(10),
                                    Priority = prodPriority == null? 0: prodPriority.Value,
                                    BackColor = query.GetValueString(12),
                                    ForeColor = query.GetValueString(13),
                                    IsSerial = query.GetValueBool(14).Value,
                                    HasDispatchItem = false,
                                    DispatchItemQuantityString = _dispatchItemScanInfo
                                };
                                _it = _prodSlipItem;
                                if (prPriceFix && query.GetValueString(15) != null)
                                {
                                    _it.Name = query.GetValueString(15);
                                }
                                // Missing company-specific units fall back to the product's own
                                // sales and price units. The selected unit is the one whose OID
                                // equals the resulting sales unit.
                                if (!_it.eSalesUnit.HasValue)
                                {
                                    _it.eSalesUnit = _it.sSalesUnit;
                                }
                                if (!_it.ePriceUnit.HasValue)
                                {
                                    _it.ePriceUnit = _it.sPriceUnit;
                                }
                                // With the MDW join active, its priority replaces the list
                                // priority, so sorting by priority uses it.
                                if (mdwOrder > 1)
                                {
                                    _it.Priority = query.GetValueInt32(16).Value;
                                }

                                _it.FillUnits();
                                _it.Unit = _it.Units.Find(v => v.OID == _it.eSalesUnit);

                                this.itemList.Add(_it);
                                _idx++;
                                // Reading stops when the list holds exactly 100 entries right
                                // after a new row is added. RefreshItems shows a warning for that
                                // count.
                                if (itemList.Count == 100) { break; }
                            }
                        }
                    }
                }

                // Pricing context for ConditionHelper: the proposal's current account, project and
                // special codes, each copied only when set.
                NSProductSlip _itm = new NSProductSlip();
                if (this.slip.CurrentAccount != null) 
                { 
                    _itm.CurrAcc = this.slip.CurrentAccount;
                }

                if (this.slip.Project != null) 
                { 
                    _itm.ProjectCode = this.slip.Project.OID;
                }

                if (this.slip.SpecCode1 != null) 
                { 
                    _itm.SpecCode1 = this.slip.SpecCode1.OID;
                }

                if (this.slip.SpecCode2 != null)
                {
                    _itm.SpecCode2 = this.slip.SpecCode2.OID;
                }

                // Only rows not yet in the slip get a price; slip lines keep theirs. A
                // VAT-inclusive price becomes a net unit price, so a price of 118 with VAT 18
                // gives 118 / 1.18 = 100. If pricing throws for a row, that row keeps the unit
                // price it already had and the loop continues.
                foreach (NSProductTransaction _prd in this.itemList)
                {
                    if (!_prd.IsInSlip)
                    { 
                        try
                        {
                            ProductPriceAndVAT _pp = ConditionHelper.GetProductPrice(_prd, _itm);
                            _prd.VAT = _pp.VAT;
                            if (_pp.IsVATInc)
                            {
                                _prd.UnitPrice = Convert.ToDouble(_pp.Price) / ((_prd.VAT + 100) / 100);
                            }
                            else
                            {
                                _prd.UnitPrice = _pp.Price;
                            }
                        }
                        catch (Exception ex)
                        {
                            var _ms = ex.Message;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Entry point for every reload. It returns at once while a load is running and shows the
        /// loading dialog. It reloads only when filterObject.IsChanged is set; otherwise it just
        /// shows and hides the dialog. It is async void, so callers do not wait for it, and
        /// failures inside the try are logged and shown here.
        /// </summary>
        public async void RefreshItems()
        {

            if (this._isitemsloading) 
            {
                return;
            }

            Acr.UserDialogs.UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);
            if (this.filterObject.IsChanged) 
            { 
                try
                {
                    this._isitemsloading = true;
                    await PopulateListAsync();

                    // The visible view's source is cleared inside BeginRefresh and EndRefresh
                    // before the new list is bound.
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

                    // Sorting runs in memory after the query. byCategory keeps the SQL order, and
                    // None or any other value orders by Priority, highest first. LINQ OrderBy is
                    // stable, so equal keys keep their query order.
                    if (this.sortType == enumProductListSort.byCode)
                    {
                        this.itemList = this.itemList.OrderBy(o => o.Code).ToList();
                    }
                    else if (this.sortType == enumProductListSort.byName)
                    {
                        this.itemList = this.itemList.OrderBy(o => o.Name).ToList();
                    }
                    else if (this.sortType == enumProductListSort.byPrice)
                    {
                        this.itemList = this.itemList.OrderBy(o => o.UnitPrice).ToList();
                    }
                    else if (this.sortType == enumProductListSort.byPriceDesc)
                    {
                        this.itemList = this.itemList.OrderByDescending(o => o.UnitPrice).ToList();
                    }
                    else if (this.sortType == enumProductListSort.byCategory)
                    {
                    }
                    else
                    {
                        this.itemList = this.itemList.OrderByDescending(o => o.Priority).ToList();
                    }

                    // Items mode keeps only rows in the slip, and Problematic mode keeps only rows
                    // with HasProblem, on top of the restrictions applied while loading.
                    if (filterObject != null)
                    {
                        if (this.filterObject.ProductFilterType == enumProductFilterType.Items)
                        {
                            this.itemList = this.itemList.Where(o => o.IsInSlip == true).ToList();

                        }
                        else if (this.filterObject.ProductFilterType == enumProductFilterType.Problematic)
                        {
                            this.itemList = this.itemList.Where(o => o.HasProblem == true).ToList();

                        }
                    }

                    // Indexes are renumbered 0, 1, 2 and so on in the final display order,
                    // replacing the indexes set during loading.
                    int rowIndex = 0;
                    foreach (NSProductTransaction _it in this.itemList)
                    {
                        _it.Index = rowIndex;
                        rowIndex++;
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
                    // Cleared after a successful load, so later calls skip the query until
                    // something marks the filter changed again.
                    filterObject.IsChanged = false;

                    if (this._showspeccodealert)
                    {
                        filterObject.IsChanged = true;
                        await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_SPECCODE1EMPTY,
                            AppLocalization.LBL_CLOSE);
                    }
                    else
                    {
                        // A count of exactly 100 matches the loader's cap, so a warning is shown
                        // instead of the info count.
                        if (this.itemList.Count == 100)
                        {
                            OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                            {
                                Type = mobileNSCoreLib.Objects.enumNotifyType.Warning,
                                Data = string.Format(AppLocalization.MSG_RECORDFND500PLUS, this.itemList.Count)
                            });
                        }
                        else
                        {
                            OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                            {
                                Type = mobileNSCoreLib.Objects.enumNotifyType.Info,
                                Data = string.Format(AppLocalization.MSG_RECORDFNDCNT, this.itemList.Count)
                            });
                        }
                    }
                    this._showspeccodealert = false;
                    this._isitemsloading = false;

                }
                catch (Exception ex)
                {
                    // On failure the loading flag is reset, and the error is written to the system
                    // log under the Proposal module and shown. IsChanged stays set, so the next
                    // refresh tries again.
                    this._isitemsloading = false;
                    Core.Data.ODataService.enumMNo _mnNo = Core.Data.ODataService.enumMNo.Proposal;
                    AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, _mnNo, null, "RefreshItems() => " + ex.Message);

                    OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                    {
                        Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                        Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message
                    });

                }

            }
            // Runs whether or not a load took place, closing the dialog opened above.
            Acr.UserDialogs.UserDialogs.Instance.HideLoading();
        }

        /// <summary>
        /// Shows or hides the search bar and swaps the search icon between its two states, focusing
        /// the bar when it is shown. The item is removed and added back around the icon change.
        /// Hiding the bar does not clear its text, so an entered search keeps filtering.
        /// </summary>
        private void TbSearch_Clicked(object sender, EventArgs e)
        {
            this.ToolbarItems.Remove(this.tbSearch);
            ((MenuItem)this.tbSearch).Icon = (((MenuItem)this.tbSearch).Icon == ic_search ? ImageSource.FromFile(ic_search_light) : ImageSource.FromFile(ic_search)) as FileImageSource;
            this.searchBar.IsVisible = !this.searchBar.IsVisible;
            if (this.searchBar.IsVisible)
            {
                this.searchBar.Focus();
            }
            else
            {
                this.searchBar.Unfocus();
            }
            this.ToolbarItems.Add(this.tbSearch);
        }

        /// <summary>
        /// Switches between list and catalog, shows the matching view, and forces a reload. The
        /// reload is needed because RefreshItems only binds the view for the current listType, so
        /// the newly visible view would otherwise stay empty or stale.
        /// </summary>
        private void TbView_Clicked(object sender, EventArgs e)
        {
            if (listType == enumProductListType.List)
            {
                listType = enumProductListType.Catalog;
            }
            else
            {
                listType = enumProductListType.List;
            }
            this.ToolbarItems.Remove(this.tbSearch);
            ((MenuItem)this.tbView).Icon = (((MenuItem)this.tbView).Icon == ic_catalog ? ImageSource.FromFile(ic_list) : ImageSource.FromFile(ic_catalog)) as FileImageSource;
            this.ToolbarItems.Add(this.tbSearch);
            if (this.listType == enumProductListType.List)
            {
                this.lstItems.IsVisible = true;
                this.lstItemCategory.IsVisible = false;
            }
            else
            {
                this.lstItemCategory.IsVisible = true;
                this.lstItems.IsVisible = false;
            }

            filterObject.IsChanged = true;
            this.RefreshItems();
        }

        /// <summary>
        /// Only clearing the text (non-empty to empty) reloads, which brings back the unfiltered
        /// list. Typed text is applied when the search command fires.
        /// </summary>
        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty)
            {
                filterObject.IsChanged = true;
                this.RefreshItems();
            }
        }

        /// <summary>
        /// Creates a fresh quantity keypad and publishes it for the row templates, attaches the
        /// handlers and requests a reload. Attaching here and detaching in OnDisappearing keeps
        /// handlers from being subscribed twice when the page reappears.
        /// </summary>
        protected override void OnAppearing()
        {
            keypad = new ppKeypad(enumKeypadType.Quantity);
            Application.Current.Properties["ITKeypad"] = keypad;
         
            this.tbSearch.Clicked += TbSearch_Clicked;
            this.tbView.Clicked += TbView_Clicked;
            this.searchBar.TextChanged += SearchBar_TextChanged;
            this.lstItems.ItemSelected += LstItems_ItemSelected;
            this.lstItemCategory.FlowItemTapped += LstItemCategory_FlowItemTapped;
            base.OnAppearing();
            this.RefreshItems();
        }

        /// <summary>
        /// Drops the shared keypad, commits pending row quantities, detaches the handlers and runs
        /// a generation 0 collection.
        /// </summary>
        protected override void OnDisappearing()
        {
            if (this.keypad != null)
            {
                this.keypad.OnDismiss -= (s, e) =>
                {
                };
                this.keypad = null;
                Application.Current.Properties["ITKeypad"] = null;
            }
            // Without this commit, quantities entered on rows not yet in the slip would not reach
            // the proposal when the user leaves the page.
            this.AddItemsToSlip();
            this.tbSearch.Clicked -= TbSearch_Clicked;
            this.searchBar.TextChanged -= SearchBar_TextChanged;
            this.tbView.Clicked -= TbView_Clicked;
            this.lstItems.ItemSelected -= LstItems_ItemSelected;
            this.lstItemCategory.FlowItemTapped -= LstItemCategory_FlowItemTapped;
            GC.Collect(0);
            base.OnDisappearing();
        }

        /// <summary>
        /// Forwards notifications to the application object, which must be an NSApplication for the
        /// cast to succeed.
        /// </summary>
        public void OnNotify(mobileNSCoreLib.Objects.NSNotify data)
        {
            (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(data);
        }

        public void RefreshPage()
        {
        }

        /// <summary>
        /// List row: product labels on top, price and balance (plus an image with P0695) on the
        /// left, and a quantity button with a unit picker on the right. All per-row content comes
        /// from bindings to an NSProductTransaction because the list recycles cells.
        /// </summary>
        public class SlipItemTemplate : ViewCell
        {
            private Picker btnUnit;
            private Button btQuantity;

            public SlipItemTemplate()
            {
                NSProposal _slip = (Application.Current.Properties["PROPOSAL"] as NSProposal);

                Label lbl1 = new Label
                {
                    Margin = new Thickness(10, 0, 10, 0),
                    TextColor = Color.FromHex("#696969"),
                    FontSize = FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Default),
                    FontAttributes = FontAttributes.Bold,
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                };
                Label lbl2 = new Label
                {
                    Margin = new Thickness(10, 0, 10, 0),
                    TextColor = Color.FromHex("#696969"),
                    FontSize = FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Small),
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start,
                    LineBreakMode = LineBreakMode.TailTruncation
                };

                Entry txtQuantity = new Entry
                {
                    WidthRequest = 70,
                    IsEnabled = false
                };


                // The disabled entry and this button share the grid cell, so the button sits over
                // the entry and a tap opens the keypad instead of a text editor. CanEditQuantity
                // enables or disables it per row.
                this.btQuantity = new Button { WidthRequest = 75, Style = Core.Helpers.Styles.EntryKeypadButtonStyle };
                this.btQuantity.Command = new Command(() =>
                {
                    BtQuantity_Clicked(this.btQuantity);
                });
                this.btQuantity.SetBinding(VisualElement.IsEnabledProperty, "CanEditQuantity");

                Grid _grdEntryButton = new Grid
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Margin = new Thickness(0, 0, 0, 0),
                    WidthRequest = 70,

                    Children =
                    {
                        txtQuantity, btQuantity
                    }
                };

                this.btnUnit = new Picker
                {
                    Style = Core.Helpers.Styles.PickerStyle,
                    Margin = new Thickness(0)
                };
                // The unit picker is disabled and given a light blue background, so the unit is
                // visible but cannot be changed from the row.
                this.btnUnit.IsEnabled = false;
                if (!this.btnUnit.IsEnabled)
                {
                    this.btnUnit.BackgroundColor = Color.FromHex("#BBDEFB");
                }

                Label lblUPrice = new Label
                {
                    Margin = new Thickness(20, 1, 1, 2),
                    TextColor = Color.FromHex("#9797A0"),
                    FontSize = FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Small),
                };

                Label lblBalance = new Label
                {
                    Margin = new Thickness(20, 1, 1, 2),
                    TextColor = Color.FromHex("#9797A0"),
                    FontSize = FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Small),
                };

                var latt = new Thickness(0, 0, 1, 0);

                StackLayout _pnlItem = null;
                StackLayout _pnlGridLblQte = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(0, 6, 2, 6),
                    Children =
                    {
                        _grdEntryButton, 
                        new Label {Text = "X", VerticalTextAlignment = TextAlignment.Center },
                        btnUnit
                    }
                };


                // With P0695 set, an image bound to ImageUrl is placed beside the price and
                // balance labels.
                if (ParamHelper.GetBoolParameterValue("P0695"))
                {
                    Image _image = new Image();
                    _image.SetBinding(Image.SourceProperty, "ImageUrl");

                    StackLayout _prInfo = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Padding = latt,
                        Spacing = 2,
                        Children =
                        {
                           _image,
                           new StackLayout
                            {
                                HorizontalOptions = LayoutOptions.StartAndExpand,
                                Padding = latt,
                                Spacing = 1,
                                Children =
                                {
                                    lblUPrice,
                                    lblBalance
                                }
                            }
                        }
                    };
                    _pnlItem = _prInfo;
                }
                else
                {
                    StackLayout _prInfo = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        Padding = latt,
                        Spacing = 0,
                        Children =
                        {
                            lblUPrice,
                            lblBalance
                        }
                    };
                    _pnlItem = _prInfo;
                }


                StackLayout pnlContent = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,

                    Spacing = 0,
                    Children =
                    {
                        new StackLayout
                        {
                                Orientation = StackOrientation.Horizontal,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Children =
                                {
                                    new StackLayout
                                    {
                                        Orientation = StackOrientation.Vertical,
                                        HorizontalOptions= LayoutOptions.FillAndExpand,
                                        Padding = new Thickness(0),
                                        Margin = new Thickness(2,0,0,0),
                                        Spacing = 0,
                                        Children =
                                        {
                                            new StackLayout {Orientation = StackOrientation.Horizontal, HorizontalOptions =LayoutOptions.FillAndExpand , Spacing =4, Children = {lbl1} },
                                            lbl2
                                        }
                                    }
                                }
                        },
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            WidthRequest=50,
                            Padding = new Thickness(2,0,0,1),
                            Spacing = 20,
                            Children =
                            {
                                _pnlItem    ,
                                _pnlGridLblQte
                            }
                        }
                    }
                };

                // Bindings resolve against the row's NSProductTransaction. The unit picker lists
                // Units, selects Unit and shows each unit's Name.
                lbl1.SetBinding(Label.TextProperty, "Label1");
                lbl1.SetBinding(VisualElement.BackgroundColorProperty, "BackColorFormatted");
                lbl1.SetBinding(Label.TextColorProperty, "ForeColorFormatted");
                lbl2.SetBinding(Label.TextProperty, "Label2");
                this.btQuantity.SetBinding(Button.TextProperty, "Quantity");
                this.btnUnit.SetBinding(Picker.ItemsSourceProperty, "Units");
                this.btnUnit.SetBinding(Picker.SelectedItemProperty, "Unit");

                this.btnUnit.ItemDisplayBinding = new Binding("Name");

                lblUPrice.SetBinding(Label.TextProperty, "FormattedPrice");
                lblBalance.SetBinding(Label.TextProperty, "FormattedBalance");
                lblBalance.SetBinding(Label.TextColorProperty, "BalanceColor");

                // Narrow strip on the left edge, coloured like the name label's background and
                // shown only when IsVBoxVisible is true.
                BoxView _vbox = new BoxView { WidthRequest = 5, VerticalOptions = LayoutOptions.FillAndExpand, IsVisible = false };

                _vbox.SetBinding(BoxView.ColorProperty, "BackColorFormatted");
                _vbox.SetBinding(VisualElement.IsVisibleProperty, "IsVBoxVisible");

                StackLayout slv = new StackLayout
                {
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),
                    BackgroundColor = Color.Transparent,
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 0,
                    Children = { _vbox, pnlContent }
                };

                // RowColor is bound on both the inner content and the outer row, so the whole cell
                // takes the row colour.
                pnlContent.SetBinding(VisualElement.BackgroundColorProperty, "RowColor");
                slv.SetBinding(VisualElement.BackgroundColorProperty, "RowColor");

                this.View = slv;
            }

            /// <summary>
            /// Opens the shared keypad for this row. A unit that is not divisible gets an integer
            /// keypad; a divisible unit, or no unit, gets a decimal quantity keypad. The keypad
            /// from ITKeypad is reused, or created and stored when missing. The row becomes its
            /// selectedObject and Keypad_OnDismiss is subscribed before the popup is shown.
            /// </summary>
            private async void BtQuantity_Clicked(Button sender)
            {
                NSProductTransaction _it = this.BindingContext as NSProductTransaction;
                bool _isInt = false;
                if (_it.Unit != null)
                {
                    if (!_it.Unit.IsDivisible)
                    {
                        _isInt = true;
                    }
                }

                ppKeypad keypad = Application.Current.Properties["ITKeypad"] as ppKeypad;
                if (keypad == null)
                {
                    if (!_isInt)
                    {
                        keypad = new ppKeypad(enumKeypadType.Quantity);
                    }
                    else
                    {
                        keypad = new ppKeypad(enumKeypadType.Int);
                    }
                    Application.Current.Properties["ITKeypad"] = keypad;
                }

                keypad.selectedObject = _it;

                keypad.isClosing = false;
                if (!_isInt)
                {
                    keypad.ChangeType(enumKeypadType.Quantity);
                }
                else
                {
                    keypad.ChangeType(enumKeypadType.Int);
                }
                keypad.OnDismiss += Keypad_OnDismiss;

                try
                {
                    // Any open popup is closed first. Failures of either popup call are ignored,
                    // so the keypad may simply not appear.
                    await PopupNavigation.Instance.PopAllAsync();
                }
                catch { }
                try
                {
                    await PopupNavigation.Instance.PushAsync(keypad);
                }
                catch { }
            }

            /// <summary>
            /// Checks the typed value against the quantity quotas and, when it passes, writes it
            /// into the row's Quantity. On any rule failure an error is shown and the quantity is
            /// left unchanged. The handler unsubscribes itself first, so each opening handles
            /// exactly one dismissal.
            /// </summary>
            private void Keypad_OnDismiss(object sender, KeypadDismissEvent e)
            {
                ppKeypad keypad = Application.Current.Properties["ITKeypad"] as ppKeypad;
                keypad.OnDismiss -= Keypad_OnDismiss;
                // PRDQTYMAXASFOLD is read as an integer here and as a boolean further down. Above
                // 1, the MDW quota for the product code and unit name applies and the value must
                // lie between Min and Fold inclusive; for example, Min 2 and Fold 10 accept 2 to
                // 10. If no quota is found, no check is made.
                int mdwOrder = ParamHelper.GetIntParameterValue("PRDQTYMAXASFOLD");
                if (mdwOrder > 1)
                {
                    NSProductQtyQuata _nsProdQty = AppVALVIVIO.odService.GetProductQtyQuataMDW(mdwOrder, 
                        (keypad.selectedObject as NSProductTransaction).Code,  
                        (keypad.selectedObject as NSProductTransaction).Unit.Name);
                    if (_nsProdQty != null)
                    {
                        if (keypad.value < _nsProdQty.Min || keypad.value > _nsProdQty.Fold)
                        {
                            (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                            {
                                Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                                Data = string.Format("Min. Max.Miktar kuralına uyulmadı! Min./Max. Miktar {0}{1}", _nsProdQty.Min, _nsProdQty.Fold)
                            });
                            return;
                        }
                    }


                }
                else
                {
                    // Otherwise the product's own quota applies, and only when its Min is above 0.
                    // With Min at 0, the fold check below does not run either.
                    NSProductQtyQuata _nsProdQty = AppVALVIVIO.odService.GetProductQtyQuata((keypad.selectedObject as NSProductTransaction).Product);
                    if (_nsProdQty.Min > 0)
                    {
                        NSProductUnit _nsUnit = null;
                        // The unit named in the messages is the company-specific sales unit when
                        // set, otherwise the product's own sales unit.
                        if ((keypad.selectedObject as NSProductTransaction).eSalesUnit.HasValue)
                        {
                            _nsUnit = (keypad.selectedObject as NSProductTransaction).Units.Find(_u => _u.OID == (keypad.selectedObject as NSProductTransaction).eSalesUnit.Value);
                        }
                        else
                        {
                            _nsUnit = (keypad.selectedObject as NSProductTransaction).Units.Find(_u => _u.OID == (keypad.selectedObject as NSProductTransaction).sSalesUnit);
                        }
                        double _nminQty = (keypad.value * _nsUnit.Denominator / _nsUnit.Numerator * _nsUnit.Numerator / _nsUnit.Denominator);
                        // Values below Min are rejected with the minimum and unit in the message.
                        if (_nminQty < _nsProdQty.Min)
                        {
                            (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                            {
                                Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                                Data= string.Format(AppLocalization.ERR_MINQTYLIMIT, _nsProdQty.Min, _nsUnit.Name)
                            });
                            return;
                        }
                        // With Fold above 0, the boolean parameter decides what Fold means. As a
                        // maximum, values above it are rejected. Otherwise the value must be a
                        // whole multiple of Fold: Fold 6 accepts 12 and rejects 14, because 14 % 6
                        // = 2.
                        if (_nsProdQty.Fold > 0)
                        {
                            if (ParamHelper.GetBoolParameterValue("PRDQTYMAXASFOLD"))
                            {
                                if (_nminQty > _nsProdQty.Fold)
                                {
                                    (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                                    {
                                        Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                                        Data = "Max.Miktar kuralına uyulmadı! Min.Miktar. " + _nsProdQty.Fold + _nsUnit.Name
                                    });
                                    return;
                                }
                            }
                            else
                            {
                                if (_nminQty % _nsProdQty.Fold != 0)
                                {
                                    (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                                    {
                                        Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                                        Data = string.Format(AppLocalization.ERR_PRDFOLDLIMIT, _nsProdQty.Fold, _nsUnit.Name)
                                    });
                                    return;
                                }
                            }

                        }

                    }

                }



                (keypad.selectedObject as NSProductTransaction).Quantity = keypad.value;

                NSProposal _slip = Application.Current.Properties["PROPOSAL"] as NSProposal;

            }

            private void BtnUnit_SelectedIndexChanged(object sender, EventArgs e)
            {
                NSProductTransaction _it = this.BindingContext as NSProductTransaction;
                NSProposal _slip = (Application.Current.Properties["PROPOSAL"] as NSProposal);
            }

            protected override void OnBindingContextChanged()
            {
                NSProductTransaction _it = this.BindingContext as NSProductTransaction;

                base.OnBindingContextChanged();
            }

            protected override void OnDisappearing()
            {
                base.OnDisappearing();
            }
        }

        /// <summary>
        /// Catalog tile: an image bound to ImageUrl on top and a box with the code and single sales
        /// price below, inside a grey-bordered frame, with colours taken from BackColorFormatted
        /// and ForeColorFormatted. Tiles have no quantity control, so quantities are changed
        /// through the tap handler and the detail slide panel.
        /// </summary>
        public class SlipItemCatalogTemplate : DLToolkit.Forms.Controls.FlowViewCell
        {
            public SlipItemCatalogTemplate()
            {
                NSProposal _slip = (Application.Current.Properties["PROPOSAL"] as NSProposal);

                Image _image = new Image
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    Aspect = Aspect.AspectFill
                };
                Label lblName = new Label
                {
                    Margin = new Thickness(10, 0, 10, 0),
                    TextColor = Color.FromHex("#696969"),
                    FontSize = FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Default),
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start
                };
                Label lblCode = new Label
                {
                    TextColor = Color.FromHex("#696969"),
                    FontSize = FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Small),
                    VerticalTextAlignment = TextAlignment.Start,
                    HorizontalTextAlignment = TextAlignment.Start,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                Label lblPrice = new Label
                {
                    Margin = new Thickness(20, 1, 1, 2),
                    TextColor = Color.FromHex("#9797A0"),
                    FontSize = FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.Large),
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.CenterAndExpand
                };

                var latt = new Thickness(0, 0, 1, 0);

                _image.SetBinding(Image.SourceProperty, "ImageUrl");

                StackLayout sl = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.Transparent,
                    Padding = new Thickness(6, 6, 6, 6),
                    Spacing = 0,
                    Children =
                    {
                        lblCode,
                        lblPrice 
                    }
                };

                lblName.SetBinding(Label.TextProperty, "Label1");
                lblCode.SetBinding(Label.TextProperty, "Label2");
                lblCode.SetBinding(Label.TextColorProperty, "ForeColorFormatted");
                lblPrice.SetBinding(Label.TextProperty, "FormattedSalesPriceSingle");
                lblPrice.SetBinding(Label.TextColorProperty, "ForeColorFormatted");

                sl.SetBinding(VisualElement.BackgroundColorProperty, "BackColorFormatted");

                // The image area has a fixed height of 232 inside the 256 row height set on
                // lstItemCategory.
                Grid imgGrid = new Grid
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HeightRequest = 232,
                    Children =
                    {
                        _image
                    }
                };

                StackLayout slv = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(2, 0, 0, 0),
                    Padding = new Thickness(0, 0, 0, 0),

                    Spacing = 0,
                    Children = { imgGrid, sl }
                };

                Frame _frmProdBox = new Frame
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Margin = new Thickness(0, 0, 0, 0),
                    HasShadow = false,
                    BorderColor = Color.Gray,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Content = slv
                };

                this.Content = _frmProdBox;
            }


            protected override void OnBindingContextChanged()
            {
                NSProductTransaction _it = this.BindingContext as NSProductTransaction;
                base.OnBindingContextChanged();
            }
        }
    }
}
