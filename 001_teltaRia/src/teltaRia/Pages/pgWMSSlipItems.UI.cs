/*
 * Builds the whole screen for editing the items of the product slip stored in the shared
 * application properties, inside ConstructUI, which has to run before the page is used. It reads
 * the slip and the product filter from Application.Current.Properties and lays out a barcode bar,
 * a hidden text search bar and a recycled list, with a translucent busy overlay on top. The
 * toolbar depends on the platform and the slip type. Sort, discount calculation, report, Excel
 * import and serial actions all change the shared slip, filter or sortType and then call
 * RefreshItems or push another page. A slide menu for the product tree is attached last.
 */
using Acr.UserDialogs;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Rg.Plugins.Popup.Extensions;
using SlideOverKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public partial class pgWMSSlipItems : MenuContainerPage, INSPage
    {
        /// <summary>
        /// Expects an NSProductSlip under "SLIP" and an npProductFilter under "PRFL" in
        /// Application.Current.Properties; both are read with an as cast, so a missing or mistyped
        /// entry leaves the field null and the first member access throws.
        /// </summary>
        public void ConstructUI()
        {
            Title = AppLocalization.LBL_SLIPITEMS;

            slip = Application.Current.Properties["SLIP"] as NSProductSlip;
            // Only purchase invoices, empty slips, warehouse receipts and warehouse transfers get
            // IsWMS set here. For other types the flag keeps whatever value the slip already had.
            if (slip.Type == enumSlipType.PurchaseInvoice || slip.Type == enumSlipType.Empty || slip.Type == enumSlipType.WarehouseReceive || slip.Type == enumSlipType.WarehouseTransfer)
            {
                slip.IsWMS = true;
            }

            filterObject = Application.Current.Properties["PRFL"] as npProductFilter;
            // The barcode bar shows only when boolean parameter P0946 is on, while the text search
            // bar below always starts hidden.
            barcodeBar = new SearchBar { Placeholder = AppLocalization.MSG_ENTERBARCODE, IsVisible = ParamHelper.GetBoolParameterValue("P0946") };
            // On submit the typed code is awaited through ProcessBarcode first and only then
            // cleared, so the bar is ready for the next scan without the handler losing the text
            // it works on.
            barcodeBar.SearchCommand = new Command(async () =>
            {
                await ProcessBarcode(barcodeBar.Text);
                barcodeBar.Text = null;
            });

            searchBar = new SearchBar
            {
                Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                IsVisible = false
            };
            // Marks the shared filter object as changed before refreshing, the same pattern the
            // sort options use, so the list is rebuilt instead of reused.
            searchBar.SearchCommand = new Command(() =>
            {
                filterObject.IsChanged = true;
                RefreshItems();
            });

            // Both bars get a fixed 40-unit height on Android only; other platforms keep the
            // SearchBar default.
            if (Device.RuntimePlatform == "Android")
            {
                barcodeBar.HeightRequest = 40;
                searchBar.HeightRequest = 40;
            }

            // When parameter P0695 is on, string parameters P0696 and P0697 are copied into the
            // "IIMGP" and "IIMGF" properties, where other code can read them without going back to
            // the parameter store.
            if ( ParamHelper.GetBoolParameterValue("P0695"))
            {
                Application.Current.Properties["IIMGP"] = ParamHelper.GetStringParameterValue("P0696");
                Application.Current.Properties["IIMGF"] = ParamHelper.GetStringParameterValue("P0697");
            }

            // RecycleElement reuses cell instances as rows scroll, so SlipItemTemplate has to
            // rebind fully from its binding context. Rows are fixed height because HasUnevenRows
            // is false.
            lstItems = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                BackgroundColor = Color.FromHex("#EAEAEA"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = false,
                ItemTemplate = new DataTemplate(typeof(SlipItemTemplate)),
                IsGroupingEnabled = false
            };

            // The row height follows the same P0695 switch: 164 units when it is on, 92 otherwise.
            if( ParamHelper.GetBoolParameterValue("P0695"))
            {
                lstItems.RowHeight = 164;
            } else
            {
                lstItems.RowHeight = 92;
            }

            var contentHolder = new StackLayout
            {
                BackgroundColor = Colors.HavyLightGrey,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { barcodeBar, searchBar, lstItems }
            };

            // The indicator sits inside stackind, which starts invisible, so showing or hiding
            // stackind shows or hides the spinner together with its dimmed backdrop.
            indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Transparent,
            };
            
            stackind = new StackLayout
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba( 0 , 0, 0,30),
                Children = { indicator },
            };

            // With AbsoluteLayoutFlags.All every bound is proportional, and a size of 1 by 1 makes
            // the view cover the whole AbsoluteLayout. Both children are sized this way so the
            // overlay exactly covers the content.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(contentHolder, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(contentHolder, AbsoluteLayoutFlags.All);

            // stackind comes after contentHolder in Children, so it is drawn on top and, once
            // visible, covers the list.
            Content = new AbsoluteLayout
            {
                Children = { contentHolder, stackind }
            };

            // The filter button works as a toggle. If the slide menu is open it calls
            // HideMenuAction and stops. Otherwise it prepares the menu for the product tree view
            // and opens it through ShowMenuAction.
            ToolbarItems.Add(new ToolbarItem("", null, () =>
            {
                if ( SlideMenu.IsShown)
                {
                    HideMenuAction?.Invoke();
                    return;
                }

                // The end of ConstructUI already creates slideMenuView, so this branch only builds
                // a new menu if the field is null when the button is tapped.
                if( slideMenuView == null)
                {
                    slideMenuView = new pgWMSSlipItemSlideMenu(this);
                }
                slideMenuView.BeforeShow(SlipItemSlideType.ProductTree, null);
                ShowMenuAction?.Invoke();
            })
            {
                Text = AppLocalization.LBL_FILTER,
                Priority = 1,
                Order = ToolbarItemOrder.Primary
            });

            // The search item is kept in the tbSearch field and gets no handler here, so any tap
            // behaviour has to be wired to that field elsewhere.
            tbSearch = new ToolbarItem
            {
                Icon = ic_search_light,
                Priority = 3,
                Order = ToolbarItemOrder.Primary
            };

            ToolbarItems.Add(tbSearch);

            ToolbarItems.Add(new ToolbarItem
            {
                Icon = "ic_action_more_vert.png",
                Priority = 10,
                Order = ToolbarItemOrder.Secondary
            });

            // On iOS the toolbar items are built with an empty constructor action, and the real
            // work is put in a separate Command. Every other platform passes the handler straight
            // to the constructor and also gets the Excel import and serial items.
            if (Device.RuntimePlatform == "iOS")
            {
                var tbSortItem = new ToolbarItem("", null, () =>
                {
                }){
                     Text = AppLocalization.LBL_SORT,
                    Order = ToolbarItemOrder.Secondary
                };

                // The action sheet is built and shown from Task.Run. Each option sets sortType,
                // flags the filter as changed and calls RefreshItems.
                tbSortItem.Command = new Command(async () =>
                {
                    await Task.Run(() =>
                    {
                        ActionSheetConfig confg = new ActionSheetConfig();
                        confg.SetTitle(null);
                        confg.SetCancel(AppLocalization.BTN_CANCEL.ToUpper());
                        confg.Add(AppLocalization.LBL_BYCODE.ToUpper(), () =>
                        {
                            sortType = enumProductListSort.byCode;
                            filterObject.IsChanged = true;
                            RefreshItems();
                        });

                        confg.Add(AppLocalization.LBL_BYNAME, () =>
                        {
                            sortType = enumProductListSort.byName;
                            filterObject.IsChanged = true;
                            RefreshItems();
                        });

                        confg.Add(AppLocalization.LBL_BYCAT, () =>
                        {
                            sortType = enumProductListSort.byCategory;
                            filterObject.IsChanged = true;
                            RefreshItems();
                        });

                        confg.Add(AppLocalization.LBL_BYPRICE, () =>
                        {
                            // The label LBL_BYPRICE maps to byPriceDesc and LBL_BYPRICEASC maps to
                            // byPrice, so the plain price option sorts highest first.
                            sortType = enumProductListSort.byPriceDesc;
                            filterObject.IsChanged = true;
                            RefreshItems();
                        });

                        confg.Add(AppLocalization.LBL_BYPRICEASC, () =>
                        {
                            sortType = enumProductListSort.byPrice;
                            filterObject.IsChanged = true;
                            RefreshItems();
                        });

                        confg.Add(AppLocalization.LBL_NONE, () =>
                        {
                            sortType = enumProductListSort.None;
                            filterObject.IsChanged = true;
                            RefreshItems();
                        });

                        UserDialogs.Instance.ActionSheet(confg);
                    });
                });

                ToolbarItems.Add(tbSortItem);
                // Discount calculation, available conditions and optional campaigns are left out
                // for empty slips, warehouse receipts, warehouse transfers and cycle count slips.
                if (slip.Type != enumSlipType.Empty && slip.Type != enumSlipType.WarehouseReceive && slip.Type != enumSlipType.WarehouseTransfer && slip.Type != enumSlipType.CycleCountSlip)
                {
                    var tbCalcItem = new ToolbarItem("", null, () =>
                    {
                    })
                    {
                        Text = AppLocalization.BTN_CALCDISCOUNTS,
                        Order = ToolbarItemOrder.Secondary
                    };

                    tbCalcItem.Command = new Command(async () =>
                    {
                        // All of the calculation runs on a thread-pool thread. UI work such as the
                        // alert, RefreshItems and navigation is marshalled back through
                        // Device.BeginInvokeOnMainThread.
                        await Task.Run(async () =>
                        {
                            UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING, MaskType.Black);
                            // AddItemsToSlipSilent runs before CalculateDiscounts, and totals are
                            // calculated after discounts, so the totals include the discount
                            // results.
                            AddItemsToSlipSilent();

                            slip.CalculateDiscounts(false);
                            slip.CalculateSlipTotals(false);

                            foreach (NSProductTransaction item in slip.Items)
                            {
                                if (item != null)
                                {
                                    // Only lines that have no maturity group yet and at least one
                                    // maturity option get one. Lines that already have a group
                                    // keep it.
                                    if (item.MaturityGroup == null && item.MaturityList.Count > 0)
                                    {
                                        // Once the options are sorted by MaturityDay ascending,
                                        // the loop stops at the first option that is above 0 and
                                        // not below slip.DueDay, which is the smallest qualifying
                                        // day. Example: days 30, 60, 90 with slip.DueDay 45 picks
                                        // 60.
                                        item.MaturityList = item.MaturityList.OrderBy(o => o.MaturityDay).ToList();
                                        int max = 0;
                                        int indx = -1;
                                        for (int i = 0; i < item.MaturityList.Count; i++)
                                        {
                                            if (item.MaturityList[i].MaturityDay > max && item.MaturityList[i].MaturityDay >= slip.DueDay)
                                            {
                                                indx = i;
                                                max = item.MaturityList[i].MaturityDay;
                                                break;
                                            }
                                        }

                                        if (indx != -1)
                                        {
                                            item.MaturityGroup = item.MaturityList[indx];
                                            item.DueDay = item.MaturityGroup.MaturityDay;
                                        }
                                        else
                                        {
                                            // If no option qualifies, the line falls back to the
                                            // largest day. Example: days 30, 60, 90 with
                                            // slip.DueDay 120 picks 90. The line's DueDay is then
                                            // set to match the chosen group in both cases.
                                            item.MaturityGroup = item.MaturityList[item.MaturityList.Count - 1];
                                            item.DueDay = item.MaturityGroup.MaturityDay;
                                        }
                                    }
                                }
                            }
                            
                            UserDialogs.Instance.HideLoading();
                            (Application.Current.Properties["PRFL"] as npProductFilter).IsChanged = true;
                            // Each newly added free product becomes a line of the form "* name"
                            // followed by CRLF. The alert is shown only when at least one was
                            // added.
                            string msgs = "";
                            for (int i = 0; i < slip.newAddedFreeProducts.Count; i++)
                            {
                                msgs += "* " + slip.newAddedFreeProducts[i] + "\r\n";
                            }

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                if (!string.IsNullOrEmpty(msgs))
                                {
                                    DisplayAlert(AppLocalization.LBL_FREE, msgs, AppLocalization.LBL_CLOSE);
                                }

                                RefreshItems();
                            });

                            // If any discount template is still not applied after the calculation,
                            // the discount selection page is pushed on the main thread so the user
                            // can pick among them.
                            if (slip.DiscountTemplates.Where(o => o.IsApplied == false).ToList().Count > 0)
                            {
                                Device.BeginInvokeOnMainThread(async () => await Navigation.PushAsync(new pgDiscountSelection()));
                            }
                        });
                    });

                    ToolbarItems.Add(tbCalcItem);

                    var btnOC = new ToolbarItem("", null, () =>
                    {
                    })
                    {
                        Text = AppLocalization.LBL_AVAILABLECONDITIONS,
                        Order = ToolbarItemOrder.Secondary
                    };

                    // Opens the condition list for the slip's current account.
                    btnOC.Command = new Command(() =>
                    {
                        Navigation.PushAsync(new pgConditionList(slip.CurrAcc));
                    });

                    ToolbarItems.Add(btnOC);

                    var btnCMPN = new ToolbarItem("", null, () =>
                    {
                    })
                    {
                        Text = AppLocalization.BTN_AVAILABLEOC,
                        Order = ToolbarItemOrder.Secondary
                    };

                    btnCMPN.Command = new Command(() =>
                    {
                        Navigation.PushAsync(new pgOptionalCampaign());
                    });

                    ToolbarItems.Add(btnCMPN);
                }

                var btnAllTotals = new ToolbarItem("", null, () =>
                {

                })
                {
                    Text = AppLocalization.LBL_ASLIPITEMS,
                    Order = ToolbarItemOrder.Secondary
                };

                // Before opening the slip items report, RP_SLIPID is cleared, RP_SLIP_TBPRF is set
                // to "X" and RP_SLIP_DESC is set to the account's code and name joined by a comma.
                // For example, code C01 and name Shop give "C01,Shop", and a slip without an
                // account gives an empty string.
                btnAllTotals.Command = new Command(() =>
                {
                    Application.Current.Properties["RP_SLIPID"] = "";
                    Application.Current.Properties["RP_SLIP_DESC"] = slip.CurrAcc == null ? "" : slip.CurrAcc.Code + "," + slip.CurrAcc.Name;
                    Application.Current.Properties["RP_SLIP_TBPRF"] = "X";
                    try
                    {
                        // Items are added and totals recalculated first, so the report page opens
                        // on up-to-date totals.
                        AddItemsToSlipSilent();

                        slip.CalculateSlipTotals(false);
                        Navigation.PushAsync(new pgReportView(enumReport.SlipItems));
                    }
                    catch (Exception ex)
                    {
                        // HideLoading is wrapped in its own try so that a failure there cannot
                        // stop the original exception message from reaching OnNotify.
                        try
                        {
                            UserDialogs.Instance.HideLoading();
                        }
                        catch (Exception)
                        {
                        }

                        OnNotify(new NSNotify
                        {
                            Type = enumNotifyType.Error,
                            Data = ex.Message
                        });
                    }
                });

                ToolbarItems.Add(btnAllTotals);
            }
            else
            {
                // This is the same sort action sheet as the iOS variant, but its handler is passed
                // directly to the ToolbarItem constructor.
                ToolbarItems.Add(new ToolbarItem("", null, async () =>
                {
                    await Task.Run(() =>
                    {
                        ActionSheetConfig confg = new ActionSheetConfig();
                        confg.SetTitle(null);
                        confg.SetCancel(AppLocalization.BTN_CANCEL.ToUpper());
                        confg.Add(AppLocalization.LBL_BYCODE.ToUpper(), () =>
                        {
                            sortType = enumProductListSort.byCode;
                            filterObject.IsChanged = true;
                            RefreshItems();
                        });

                        confg.Add(AppLocalization.LBL_BYNAME, () =>
                        {
                            sortType = enumProductListSort.byName;
                            filterObject.IsChanged = true;
                            RefreshItems();
                        });

                        confg.Add(AppLocalization.LBL_BYCAT, () =>
                        {
                            sortType = enumProductListSort.byCategory;
                            filterObject.IsChanged = true;
                            RefreshItems();
                        });

                        confg.Add(AppLocalization.LBL_BYPRICE, () =>
                        {
                            sortType = enumProductListSort.byPriceDesc;
                            filterObject.IsChanged = true;
                            RefreshItems();
                        });

                        confg.Add(AppLocalization.LBL_BYPRICEASC, () =>
                        {
                            sortType = enumProductListSort.byPrice;
                            filterObject.IsChanged = true;
                            RefreshItems();
                        });

                        confg.Add(AppLocalization.LBL_NONE, () =>
                        {
                            sortType = enumProductListSort.None;
                            filterObject.IsChanged = true;
                            RefreshItems();
                        });

                        UserDialogs.Instance.ActionSheet(confg);
                    });
                })
                {
                    Text = AppLocalization.LBL_SORT,
                    Order = ToolbarItemOrder.Secondary
                });

                // The same slip types as on iOS are excluded from discount calculation, condition
                // and campaign items.
                if (slip.Type != enumSlipType.Empty && slip.Type != enumSlipType.WarehouseReceive && slip.Type != enumSlipType.WarehouseTransfer && slip.Type != enumSlipType.CycleCountSlip)
                {
                    ToolbarItems.Add(new ToolbarItem("", null, async () =>
                    {
                        // This is the same background discount and maturity pass as the iOS item:
                        // silent item add, discounts, totals, then maturity groups for ungrouped
                        // lines, followed by main-thread alert, refresh and discount selection.
                        await Task.Run(async () =>
                        {
                            UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING, MaskType.Black);
                            AddItemsToSlipSilent();

                            slip.CalculateDiscounts(false);
                            slip.CalculateSlipTotals(false);

                            foreach (NSProductTransaction item in slip.Items)
                            {
                                if (item != null)
                                {
                                    if (item.MaturityGroup == null && item.MaturityList.Count > 0)
                                    {
                                        // Sorting ascending and then taking the first day that is
                                        // above 0 and at or after slip.DueDay selects the nearest
                                        // qualifying maturity. The last, largest, option is the
                                        // fallback.
                                        item.MaturityList = item.MaturityList.OrderBy(o => o.MaturityDay).ToList();
                                        int max = 0;
                                        int indx = -1;
                                        for (int i = 0; i < item.MaturityList.Count; i++)
                                        {
                                            if (item.MaturityList[i].MaturityDay > max && item.MaturityList[i].MaturityDay >= slip.DueDay)
                                            {
                                                indx = i;
                                                max = item.MaturityList[i].MaturityDay;
                                                break;
                                            }
                                        }

                                        if (indx != -1)
                                        {
                                            item.MaturityGroup = item.MaturityList[indx];
                                            item.DueDay = item.MaturityGroup.MaturityDay;
                                        }
                                        else
                                        {
                                            item.MaturityGroup = item.MaturityList[item.MaturityList.Count - 1];
                                            item.DueDay = item.MaturityGroup.MaturityDay;
                                        }
                                    }
                                }
                            }

                            UserDialogs.Instance.HideLoading();
                            (Application.Current.Properties["PRFL"] as npProductFilter).IsChanged = true;
                            string msgs = "";
                            for (int i = 0; i < slip.newAddedFreeProducts.Count; i++)
                            {
                                msgs += "* " + slip.newAddedFreeProducts[i] + "\r\n";
                            }

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                if (!string.IsNullOrEmpty(msgs))
                                {
                                    DisplayAlert(AppLocalization.LBL_FREE, msgs, AppLocalization.LBL_CLOSE);
                                }

                                RefreshItems();
                            });

                            // Any template with IsApplied false sends the user on to
                            // pgDiscountSelection after the refresh has been queued.
                            if (slip.DiscountTemplates.Where(o => o.IsApplied == false).ToList().Count > 0)
                            {
                                Device.BeginInvokeOnMainThread(async () => await Navigation.PushAsync(new pgDiscountSelection()));
                            }
                        });
                    })
                    {
                        Text = AppLocalization.BTN_CALCDISCOUNTS,
                        Order = ToolbarItemOrder.Secondary
                    });

                    ToolbarItems.Add(new ToolbarItem("", null, () =>
                    {
                        Navigation.PushAsync(new pgConditionList(slip.CurrAcc));
                    })
                    {
                        Text = AppLocalization.LBL_AVAILABLECONDITIONS,
                        Order = ToolbarItemOrder.Secondary
                    });

                    ToolbarItems.Add(new ToolbarItem("", null, () =>
                    {
                        // A full garbage collection across all generations is forced right before
                        // the optional campaign page is pushed.
                        GC.Collect(GC.MaxGeneration);
                        Navigation.PushAsync(new pgOptionalCampaign());
                    })
                    {
                        Text = AppLocalization.BTN_AVAILABLEOC,
                        Order = ToolbarItemOrder.Secondary
                    });
                }

                // Excel import is added only on Android.
                if (Device.RuntimePlatform == "Android")
                {
                    ToolbarItems.Add(new ToolbarItem("", null, async () =>
                    {
                        // A null result from the picker, meaning nothing was chosen, falls through
                        // to the no-file-selected warning at the end.
                        FileData file = await CrossFilePicker.Current.PickFile();
                        if (file != null)
                        {
                            // When the picker returns a path but no name, a made-up name is set
                            // from the path ending so the extension check and the service call
                            // below get a file name. A path ending in "xlsx" becomes "a.xlsx", and
                            // any other path becomes "a.xls".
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

                            // The comparison is ordinal and therefore case-sensitive, so only
                            // lowercase "xls" or "xlsx" endings are accepted.
                            if (file.FileName.EndsWith("xls", StringComparison.Ordinal) || file.FileName.EndsWith("xlsx", StringComparison.Ordinal))
                            {
                                try
                                {
                                    UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);
                                    List<string> _error = new List<string>();
                                    int _success = 0;
                                    // The file content is sent Base64-encoded together with its
                                    // name to the REST service, which returns the parsed rows. A
                                    // null result adds nothing and ends with the no-record-found
                                    // warning.
                                    List<NSExcelItem> _items = AppVALVIVIO.restServiceManager.GetExcelItems(file.FileName, Convert.ToBase64String(file.DataArray));
                                    if (_items != null)
                                    {
                                        foreach (NSExcelItem _it in _items)
                                        {
                                            // A product code that does not resolve to a
                                            // transaction is recorded as an error in the form
                                            // "code, unit".
                                            NSProductTransaction _fnd = AppVALVIVIO.odService.AddProductTransaction(_it.ProductCode);
                                            if (_fnd != null)
                                            {
                                                // A row matching an existing non-free line with the
                                                // same code and unit name adds its quantity to that
                                                // line rather than creating a second line. Example:
                                                // an existing 5 plus an imported 3 gives 8.
                                                var _idx = slip.Items.Find(x => x.Code == _fnd.Code && x.UnitName == _it.UnitName  && x.IsFree == false);
                                                if (_idx != null)
                                                {
                                                    _idx.Quantity += _it.Quantity;
                                                    _success++;
                                                    _fnd = null;
                                                }
                                                else
                                                {
                                                    _fnd.Quantity = _it.Quantity;
                                                    // When the "UNTACCS" property is true and the row's
                                                    // unit differs from the product's default, the unit
                                                    // is looked up by name in the product's Units. An
                                                    // unknown unit name drops the row as an error. When
                                                    // the property is false, the default unit is kept
                                                    // whatever the row says.
                                                    if (Convert.ToBoolean(Application.Current.Properties["UNTACCS"]))
                                                    {
                                                        int _indx = -1;
                                                        if (_fnd.UnitName != _it.UnitName)
                                                        {
                                                            _indx = _fnd.Units.FindIndex(x => x.Name == _it.UnitName);
                                                            if (_indx != -1)
                                                            {
                                                                _fnd.Unit = _fnd.Units[_indx];
                                                            }
                                                            else
                                                            {
                                                                _fnd = null;
                                                            }
                                                        }
                                                    }

                                                    if (_fnd != null)
                                                    {
                                                        slip.Items.Add(_fnd);
                                                        _success++;
                                                    }
                                                    else
                                                    {
                                                        _error.Add(_it.ProductCode + ", " + _it.UnitName);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                _error.Add(_it.ProductCode + ", " + _it.UnitName);
                                            }
                                        }
                                    }

                                    // The loading dialog is closed before any notification is
                                    // shown, on the success path and in the catch below.
                                    UserDialogs.Instance.HideLoading();
                                    if (_error.Count > 0)
                                    {
                                        // Failed rows are joined with " / " after each entry.
                                        // Example: errors "A1, KG" and "B2, PC" give "A1, KG / B2,
                                        // PC / ".
                                        string _str = "";
                                        for (int i = 0; i < _error.Count; i++)
                                        {
                                            _str += _error[i] + " / ";
                                        }

                                        // There are four possible outcomes. Partial success gives
                                        // a warning with the success and error counts plus the
                                        // list. Errors only give a warning with the list.
                                        // Successes only give an information message with the
                                        // count. A run with neither gives the no-record warning.
                                        if (_success > 0)
                                        {
                                            OnNotify(new NSNotify
                                            {
                                                Type = enumNotifyType.Warning,
                                                Data = string.Format(AppLocalization.WARN_NRECORDXNOTFOUND, _success, _error.Count) + "\r\n" + _str
                                            });
                                        }
                                        else
                                        {
                                            OnNotify(new NSNotify
                                            {
                                                Type = enumNotifyType.Warning,
                                                Data = AppLocalization.WARN_RECORDSNOTFOUND + "\r\n" + _str
                                            });
                                        }
                                    }
                                    else if (_success > 0)
                                    {
                                        OnNotify(new NSNotify
                                        {
                                            Type = enumNotifyType.Information,
                                            Data = string.Format(AppLocalization.WARN_NRECORDADDED, _success)
                                        });
                                    }
                                    else
                                    {
                                        OnNotify(new NSNotify
                                        {
                                            Type = enumNotifyType.Warning,
                                            Data = AppLocalization.WARN_NORECORDFOUNDED
                                        });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any exception during import closes the loading dialog and
                                    // reports LBL_ERRWHLPOP followed by the exception message as a
                                    // warning.
                                    UserDialogs.Instance.HideLoading();
                                    OnNotify(new NSNotify
                                    {
                                        Type = enumNotifyType.Warning,
                                        Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message
                                    });
                                }
                            }
                            else
                            {
                                OnNotify(new NSNotify
                                {
                                    Type = enumNotifyType.Warning,
                                    Data = AppLocalization.WARN_NOFILESELECTED
                                });
                            }
                        }
                        else
                        {
                            OnNotify(new NSNotify
                            {
                                Type = enumNotifyType.Warning,
                                Data = AppLocalization.WARN_NOFILESELECTED
                            });
                        }
                    })
                    {
                        Text = AppLocalization.LBL_IMPORTFROMEXCEL,
                        Order = ToolbarItemOrder.Secondary
                    });
                }

                // The report item runs the same sequence as on iOS: report properties, silent item
                // add, totals, and then the slip items report page.
                ToolbarItems.Add(new ToolbarItem("", null, () =>
                {
                    Application.Current.Properties["RP_SLIPID"] = "";
                    Application.Current.Properties["RP_SLIP_DESC"] = slip.CurrAcc == null ? "" : slip.CurrAcc.Code + "," + slip.CurrAcc.Name;
                    Application.Current.Properties["RP_SLIP_TBPRF"] = "X";
                    try
                    {
                        AddItemsToSlipSilent();

                        slip.CalculateSlipTotals(false);
                        Navigation.PushAsync(new pgReportView(enumReport.SlipItems));
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            UserDialogs.Instance.HideLoading();
                        }
                        catch (Exception)
                        {
                        }

                        OnNotify(new NSNotify
                        {
                            Type = enumNotifyType.Error,
                            Data = ex.Message
                        });
                    }
                })
                {
                    Text = AppLocalization.LBL_ASLIPITEMS,
                    Order = ToolbarItemOrder.Secondary
                });

                // Serial entry is offered for sales invoices, sales returns and dispatches, empty
                // slips, warehouse receipts, warehouse transfers and cycle count slips.
                if (slip.Type == enumSlipType.SalesInvoice ||
                    slip.Type == enumSlipType.SalesReturnInvoice ||
                    slip.Type == enumSlipType.SalesReturnDispatch ||
                    slip.Type == enumSlipType.SalesDispatch ||
                    slip.Type == enumSlipType.Empty ||
                    slip.Type == enumSlipType.WarehouseReceive || 
                    slip.Type == enumSlipType.WarehouseTransfer ||
                    slip.Type == enumSlipType.CycleCountSlip )
                {
                    ToolbarItems.Add(new ToolbarItem("", null, () =>
                    {
                        int _wr = -1;
                        // Transfers use the second warehouse and every other type uses the first.
                        // Reading .Value requires the chosen warehouse to be set, otherwise it
                        // throws.
                        if(slip.Type != enumSlipType.WarehouseTransfer )
                        {
                            _wr = slip.Warehouse.Value;
                        } else
                        {
                            _wr = slip.Warehouse2.Value;
                        }

                        // The serial popup gets the slip, the chosen warehouse and this page, so
                        // it can work on the same slip object the list shows.
                        Navigation.PushPopupAsync(new teltaRia.Pages.Popups.ppSerial(slip, _wr, this));
                    })
                    {
                        Text = AppLocalization.LBL_ADDSERIAL,
                        Order = ToolbarItemOrder.Secondary
                    });
                }
            }

            // The slide menu is created and attached last, after the toolbar exists. This also
            // fills slideMenuView before the filter button can first be tapped.
            slideMenuView = new pgWMSSlipItemSlideMenu(this);
            SlideMenu = slideMenuView;
            
        }
    }
}
