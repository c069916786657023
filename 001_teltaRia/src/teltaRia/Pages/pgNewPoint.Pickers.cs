/*
 * Builds and drives a form for entering a new account point: ConstructUI reads field rules from
 * the local CCRule table and lays the built controls out as grouped cards, then adds save, verify
 * and SMS-code buttons. Category choice is a five-level cascade in which the fields cat1 to cat5
 * hold the chosen node at each level. Each level's action sheet lists the children of the level
 * above, so a level can only be picked after the one before it. Each remove button clears its
 * level and every deeper one. Tax office choice goes through a list page that reports back through
 * PushTaxOfficeSelection.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using Plugin.Geolocator;
using Plugin.Media;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public partial class pgNewPoint : ContentPage, INSPage, IVerificationPage
    {
        /// <summary>
        /// Opens the tax office list and hands it this page; the choice comes back through
        /// PushTaxOfficeSelection rather than as a return value.
        /// </summary>
        private async void PkTaxOfficeID_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ppTaxOfficeList(this));
        }

        /// <summary>
        /// Stores the chosen tax office on the bound record and shows its name on the picker.
        /// </summary>
        public void PushTaxOfficeSelection(npIDName taxOfficeID)
        {
            record.TaxOfficeID = taxOfficeID;
            pkTaxOfficeID.Text = taxOfficeID.Name;
        }

        /// <summary>
        /// Shows every top-level category as an action sheet entry; the sheet has no title and no
        /// cancel entry.
        /// </summary>
        private async void PkCategory_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                var createConfig = new ActionSheetConfig();

                createConfig.SetTitle(null);
                createConfig.SetCancel(null, null);
                foreach (var c in categories)
                {
                    // Each entry's action captures its own category c, so tapping an entry acts on
                    // that category only.
                    createConfig.Add(c.Name, () =>
                    {
                        // Names longer than _maxstrlen are cut to fit the picker: if _maxstrlen
                        // were 10, a 14-character name would keep its first 10 characters.
                        pkCategory.Text = c.Name.Length > _maxstrlen ? c.Name.Substring(0, _maxstrlen) : c.Name;
                        // Looks the chosen node up by OID, starting from each root in categories
                        // in turn and stopping at the first match, so cat1 holds the node with its
                        // Children.
                        foreach (npCategory c1 in categories)
                        {
                            cat1 = ConditionHelper.FindnpCategory(c1, c.OID);
                            if (cat1 != null)
                            {
                                break;
                            }
                        }

                        // A new first-level choice makes any deeper choice invalid, so level 2 is
                        // shown only when the node has children, levels 3 to 5 are hidden and
                        // their text and remove buttons are reset.
                        btCatRemove.IsVisible = true;
                        stackCat2.IsVisible = cat1.Children.Count > 0;
                        stackCat3.IsVisible = false;
                        stackCat4.IsVisible = false;
                        stackCat5.IsVisible = false;
                        pkCategory2.Text = "";
                        pkCategory3.Text = "";
                        pkCategory4.Text = "";
                        pkCategory5.Text = "";
                        btCat2Remove.IsVisible = false;
                        btCat3Remove.IsVisible = false;
                        btCat4Remove.IsVisible = false;
                        btCat5Remove.IsVisible = false;
                    });

                }
                UserDialogs.Instance.ActionSheet(createConfig);
            });
        }

        /// <summary>
        /// Lists the children of cat1, so this picker needs a first-level choice before it is used.
        /// </summary>
        private async void PkCategory2_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                var createConfig = new ActionSheetConfig();

                createConfig.SetTitle(null);
                createConfig.SetCancel(null, null);
                foreach (var c in cat1.Children)
                {
                    createConfig.Add(c.Name, () =>
                    {
                        pkCategory2.Text = c.Name.Length > _maxstrlen ? c.Name.Substring(0, _maxstrlen) : c.Name;
                        // The lookup searches from the roots of categories, not from cat1, and
                        // matches on OID alone.
                        foreach (npCategory c1 in categories)
                        {
                            cat2 = ConditionHelper.FindnpCategory(c1, c.OID);
                            if (cat2 != null)
                            {
                                break;
                            }
                        }

                        btCat2Remove.IsVisible = true;
                        // Same rule as the level above: show level 3 only if cat2 has children and
                        // reset levels 4 and 5.
                        stackCat3.IsVisible = cat2.Children.Count > 0;
                        stackCat4.IsVisible = false;
                        stackCat5.IsVisible = false;
                        pkCategory3.Text = "";
                        pkCategory4.Text = "";
                        pkCategory5.Text = "";
                        btCat3Remove.IsVisible = false;
                        btCat4Remove.IsVisible = false;
                        btCat5Remove.IsVisible = false;
                    });
                }
                UserDialogs.Instance.ActionSheet(createConfig);
            });
        }

        /// <summary>
        /// Third level of the cascade; lists the children of cat2 and stores the choice in cat3.
        /// </summary>
        private async void PkCategory3_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                var createConfig = new ActionSheetConfig();

                createConfig.SetTitle(null);
                createConfig.SetCancel(null, null);
                foreach (var c in cat2.Children)
                {
                    createConfig.Add(c.Name, () =>
                    {
                        pkCategory3.Text = c.Name.Length > _maxstrlen ? c.Name.Substring(0, _maxstrlen) : c.Name;
                        foreach (npCategory c1 in categories)
                        {
                            cat3 = ConditionHelper.FindnpCategory(c1, c.OID);
                            if (cat3 != null)
                            {
                                break;
                            }
                        }

                        btCat3Remove.IsVisible = true;
                        // Opens level 4 only when cat3 has children and clears any level 4 or 5
                        // choice left on screen.
                        stackCat4.IsVisible = cat3.Children.Count > 0;
                        stackCat5.IsVisible = false;

                        pkCategory4.Text = "";
                        pkCategory5.Text = "";
                        btCat4Remove.IsVisible = false;
                        btCat5Remove.IsVisible = false;
                    });
                }
                UserDialogs.Instance.ActionSheet(createConfig);
            });
        }

        /// <summary>
        /// Fourth level; lists the children of cat3 and stores the choice in cat4.
        /// </summary>
        private async void PkCategory4_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                var createConfig = new ActionSheetConfig();

                createConfig.SetTitle(null);
                createConfig.SetCancel(null, null);
                foreach (var c in cat3.Children)
                {
                    createConfig.Add(c.Name, () =>
                    {

                        pkCategory4.Text = c.Name.Length > _maxstrlen ? c.Name.Substring(0, _maxstrlen) : c.Name;
                        foreach (npCategory c1 in categories)
                        {
                            cat4 = ConditionHelper.FindnpCategory(c1, c.OID);
                            if (cat4 != null)
                            {
                                break;
                            }
                        }
                        btCat4Remove.IsVisible = true;
                        // Level 5 is shown only if cat4 has children; its text and remove button
                        // are reset.
                        stackCat5.IsVisible = cat4.Children.Count > 0;
                        pkCategory5.Text = "";
                        btCat5Remove.IsVisible = false;
                    });
                }
                UserDialogs.Instance.ActionSheet(createConfig);
            });
        }

        /// <summary>
        /// Fifth and deepest level; lists the children of cat4 and stores the choice in cat5, with
        /// no level below to open.
        /// </summary>
        private async void PkCategory5_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                var createConfig = new ActionSheetConfig();

                createConfig.SetTitle(null);
                createConfig.SetCancel(null, null);
                foreach (var c in cat4.Children)
                {
                    createConfig.Add(c.Name, () =>
                    {
                        pkCategory5.Text = c.Name.Length > _maxstrlen ? c.Name.Substring(0, _maxstrlen) : c.Name;
                        foreach (npCategory c1 in categories)
                        {
                            cat5 = ConditionHelper.FindnpCategory(c1, c.OID);
                            if (cat5 != null)
                            {
                                break;
                            }
                        }

                        btCat5Remove.IsVisible = true;
                    });
                }
                UserDialogs.Instance.ActionSheet(createConfig);
            });
        }

        /// <summary>
        /// Clears the whole cascade: all five texts, the stacks for levels 2 to 5, every remove
        /// button and cat1 to cat5.
        /// </summary>
        private void BtCatRemove_Clicked(object sender, EventArgs e)
        {
            pkCategory.Text = "";
            pkCategory2.Text = "";
            pkCategory3.Text = "";
            pkCategory4.Text = "";
            pkCategory5.Text = "";
            stackCat2.IsVisible = false;
            stackCat3.IsVisible = false;
            stackCat4.IsVisible = false;
            stackCat5.IsVisible = false;
            btCatRemove.IsVisible = false;
            btCat2Remove.IsVisible = false;
            btCat3Remove.IsVisible = false;
            btCat4Remove.IsVisible = false;
            btCat5Remove.IsVisible = false;
            // Nulling the stored nodes keeps the level pickers from listing children of a choice
            // the user has removed.
            cat1 = null;
            cat2 = null;
            cat3 = null;
            cat4 = null;
            cat5 = null;
        }

        /// <summary>
        /// Clears level 2 and everything below it; level 1 and cat1 stay as they are.
        /// </summary>
        private void BtCat2Remove_Clicked(object sender, EventArgs e)
        {
            pkCategory2.Text = "";
            pkCategory3.Text = "";
            pkCategory4.Text = "";
            pkCategory5.Text = "";
            stackCat3.IsVisible = false;
            stackCat4.IsVisible = false;
            stackCat5.IsVisible = false;
            btCat2Remove.IsVisible = false;
            btCat3Remove.IsVisible = false;
            btCat4Remove.IsVisible = false;
            btCat5Remove.IsVisible = false;
            cat2 = null;
            cat3 = null;
            cat4 = null;
            cat5 = null;
        }

        /// <summary>
        /// Clears level 3 and below and hides the level 3 stack along with levels 4 and 5; cat1 and
        /// cat2 stay set.
        /// </summary>
        private void BtCat3Remove_Clicked(object sender, EventArgs e)
        {
            pkCategory3.Text = "";
            pkCategory4.Text = "";
            pkCategory5.Text = "";
            stackCat3.IsVisible = false;
            stackCat4.IsVisible = false;
            stackCat5.IsVisible = false;
            btCat3Remove.IsVisible = false;
            btCat4Remove.IsVisible = false;
            btCat5Remove.IsVisible = false;
            cat3 = null;
            cat4 = null;
            cat5 = null;
        }

        /// <summary>
        /// Clears levels 4 and 5 and their stored nodes.
        /// </summary>
        private void BtCat4Remove_Clicked(object sender, EventArgs e)
        {
            pkCategory4.Text = "";
            pkCategory5.Text = "";
            stackCat4.IsVisible = false;
            stackCat5.IsVisible = false;
            btCat4Remove.IsVisible = false;
            btCat5Remove.IsVisible = false;
            cat4 = null;
            cat5 = null;
        }

        /// <summary>
        /// Clears only the last level.
        /// </summary>
        private void BtCat5Remove_Clicked(object sender, EventArgs e)
        {
            pkCategory5.Text = "";
            stackCat5.IsVisible = false;
            btCat5Remove.IsVisible = false;
            cat5 = null;
        }

        /// <summary>
        /// Builds the whole page: logs the visit, binds the record, loads categories, creates one
        /// control per CCRule row, then adds the action buttons, wraps everything in a scroll view
        /// and adds a cancel toolbar item.
        /// </summary>
        public async void ConstructUI()
        {

            bool isDebugMode = AppVALVIVIO.IsDebugMode;

            AppVALVIVIO.odService.AddSystemLog(enumLogType.info, ODataService.enumMNo.M400, null, AppLocalization.LBL_NEWPOINT);

            Title = AppLocalization.LBL_NEWPOINT;

            var stack = new StackLayout()
            {
                Margin = new Thickness(8, 10, 8, 10),
            };

            // The record is bound before the controls are built, so controls from BuildControl
            // that bind to it see the current values.
            BindingContext = record;

            // PopulateCategories runs through Task.Run and is awaited, so categories is filled
            // before any control is built.
            await Task.Run(() =>
            {
                PopulateCategories();
            });

            int numberofrow = 0;

            // numberofrow becomes the CCRule Type in the query: 0 when a potential customer is
            // being saved as a customer with verification, otherwise 1 when _availablecurracc is
            // set and 0 when it is not.
            if (record.Type == enumCurrAccType.PotentialCustomer && _type == enumFieldCurrAccRuleCurrAccType.Customer && !_isnoverify)
            {
                numberofrow = 0;
            }
            else
            {
                numberofrow = _availablecurracc ? 1 : 0;
            }
 

            // Placeholders: {0} is the current company's OID, {1} the rule type above and {2} the
            // numeric _type; rules with no company, or with CTypeCritria 0, also match. The
            // ordering by GroupIndex lets the loop below group rows by comparing each row with the
            // previous one.
            string queryString = String.Format("select * from CCRule where Type = {1} and CTypeCritria in (0, {2}) and (Company is null or Company = {0}) order by GroupIndex asc, Priority asc ", 
                (Application.Current.Properties["ACMP"] as NSCompany).OID,
                numberofrow, (int)_type);
            using (var query = AppVALVIVIO.dbService.database.CreateQuery(queryString))
            {
                while (query.Read())
                {
                    bool fieldenabled = true;
                    bool fieldRequired = false;
                    int lastgroupindex = 0;
                    string validationCondition = null;

                    if (string.IsNullOrEmpty(validationCondition))
                    {
                        // Column 8 supplies the validation condition passed to BuildControl.
                        validationCondition = query.GetValueString(8);
                    }

                    // A group index of -1 is treated as 0, so those rows share a card with group
                    // 0.
                    if (query.GetValueInt32(6) != -1)
                    {
                        lastgroupindex = (int)query.GetValueInt32(6);
                    }

                    // Column 3 is the enabled flag and column 4 the required flag; reading .Value
                    // expects a non-null value in both.
                    if (query.GetValueBool(3).Value == false)
                    {
                        fieldenabled = false;
                    }

                    if (query.GetValueBool(4).Value == true)
                    {
                        fieldRequired = true;
                    }

                    if (fieldRequired == true)
                    {
                        // Required fields are recorded by field id from column 2; only for field
                        // 80 is the extra id from column 10 kept, other fields get -1.
                        mandatoryList.Add(new MandoItem() { Field = (int)query.GetValueInt32(2), AddFieldId = ((int)query.GetValueInt32(2)) == 80 ? (int)query.GetValueInt32(10) : -1 });
                    }

                    // Because rows come sorted by group index, a change in index starts a new
                    // white card inside a framed outline, and later rows with the same index go
                    // into that card through lastStack.
                    if (_lastgroupindex != lastgroupindex)
                    {
                        _lastgroupindex = lastgroupindex;
                        lastStack = new StackLayout()
                        {
                            Padding = new Thickness(8, 8, 8, 8),
                            Orientation = StackOrientation.Vertical,
                            BackgroundColor = Color.White
                        };
                        stack.Children.Add(new Frame()
                        {
                            OutlineColor = Colors.OutLineColor,
                            HasShadow = Styles.HasCardGroupShadow,
                            Content = lastStack
                        });
                        // BuildControl gets the field id, flags, condition and columns 10 and 12;
                        // a null result adds nothing to the card.
                        StackLayout state = BuildControl((int)query.GetValueInt32(2), fieldenabled, fieldRequired, validationCondition, query.GetValueInt32(10), query.GetValueString(12));
                        if (state != null)
                        {
                            lastStack.Children.Add(state);
                        }
                    }
                    else
                    {
                        StackLayout state = BuildControl((int)query.GetValueInt32(2), fieldenabled, fieldRequired, validationCondition, query.GetValueInt32(10), query.GetValueString(12));
                        if (state != null)
                        {
                            lastStack.Children.Add(state);
                        }
                    }

                }
            }


            // Shows a tax office that is already on the record; nothing happens if either the
            // record value or the picker is null.
            if (record.TaxOfficeID != null && pkTaxOfficeID != null) pkTaxOfficeID.Text = record.TaxOfficeID.Name;

            // The save button picks one of three save paths when tapped.
            btNew = new Button()
            {
                Text = AppLocalization.BTN_SAVE.ToUpper(),
                Style = Styles.ButtonStyleThemeGreen,
                Command = new Command(() =>
                {
                    // The verified save paths are used only when an account is available and
                    // parameter P0890 is on; otherwise it is a plain save.
                    if (_availablecurracc == true && ParamHelper.GetBoolParameterValue("P0890"))
                    {
                        // TaxType 2 is handled as 5, so types 1 and 2 both lead to
                        // UpdateButtonClicked when the phone changed.
                        int customerType = record.TaxType;
                        if (customerType == 2)
                        {
                            customerType = 5;
                        }
                        // Compares with the phone number held in oldPhoneNumber: for example
                        // TaxType 2 with a changed number calls UpdateButtonClicked, TaxType 3
                        // with a changed number, or any type with the same number, calls
                        // SaveUpdateVerificatedButtonClicked.
                        if (!oldPhoneNumber.Equals(record.MobilePhone))
                        {
                            if (customerType == 1 || customerType == 5)
                            {
                                UpdateButtonClicked();
                            }
                            else
                            {
                                SaveUpdateVerificatedButtonClicked();
                            }
                        }
                        else
                        {
                            SaveUpdateVerificatedButtonClicked();
                        }
                    }
                    else
                    {
                        SaveButtonClicked();
                    }
                })
            };

            // The verify button runs CheckButtonClicked.
            btCheck = new Button()
            {
                Text = AppLocalization.BTN_VERIFICATE.ToUpper(),
                Style = Styles.ButtonStyleThemeOrange,
                Command = new Command(() =>
                {
                    CheckButtonClicked();

                })
            };

            // The SMS code button starts hidden in every branch below.
            btVerification = new Button()
            {
                Text = AppLocalization.LBL_SMSVERCOCODE.ToUpper(),
                Style = Styles.ButtonStyleThemeGray,
                Command = new Command(() =>
                {

                    // Reads _verificationresult when tapped, so that field must hold a result with
                    // SMSID and Code before the button can be used.
                    Navigation.PushPopupAsync(new ppSMSVerification(_verificationresult.SMSID, this, _verificationresult.Code), false);

                })
            };

            // For a potential customer outside the no-verify mode, P0890 decides between showing
            // only the verify button and showing only the save button; the customer-type branch
            // and the branch after it give the same result.
            if (record.Type == enumCurrAccType.PotentialCustomer && _type == enumFieldCurrAccRuleCurrAccType.Customer && !_isnoverify)
            {
                if (teltaRia.Core.Helpers.ParamHelper.GetBoolParameterValue("P0890"))
                {
                    btNew.IsVisible = false;
                    btCheck.IsVisible = true;
                    btVerification.IsVisible = false;
                }
                else
                {
                    btNew.IsVisible = true;
                    btCheck.IsVisible = false;
                    btVerification.IsVisible = false;
                }
            }
            else if (record.Type == enumCurrAccType.PotentialCustomer && !_isnoverify)
            {
                if (teltaRia.Core.Helpers.ParamHelper.GetBoolParameterValue("P0890"))
                {
                    btNew.IsVisible = false;
                    btCheck.IsVisible = true;
                    btVerification.IsVisible = false;
                }
                else
                {
                    btNew.IsVisible = true;
                    btCheck.IsVisible = false;
                    btVerification.IsVisible = false;
                }
            }
            else
            {
                // Every other case, including _isnoverify, shows only the save button.
                btNew.IsVisible = true;
                btCheck.IsVisible = false;
                btVerification.IsVisible = false;
            }



            // The buttons share one transparent row added after all field cards, so they appear at
            // the bottom of the form.
            stack.Children.Add(new StackLayout()
            {
                BackgroundColor = Color.Transparent,
                Padding = new Thickness(8, 8, 8, 8),
                Children = { btNew, btCheck, btVerification}
            });


            // Replaces the page content with a scroll view holding every card and the button row.
            Content = new ScrollView()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.HavyLightGrey,
                Content = stack
            };

            // The cancel toolbar item asks for confirmation before leaving the page.
            ToolbarItems.Add(new ToolbarItem()
            {
                Icon = null,
                Text = AppLocalization.BTN_CANCEL.ToUpper(),
                Order = ToolbarItemOrder.Primary,
                Command = new Command(async () =>
                {

                    // Answering no keeps the user on the form.
                    if (await DisplayAlert(AppLocalization.LBL_EXIT, AppLocalization.ASK_NOTCOMPLETE, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                    {
                        // Leaving goes through the master page stored under the AMP key: the
                        // account list when _isnoverify or _availablecurracc is set, otherwise the
                        // route list in Sfa mode.
                        if (_isnoverify)
                        {
                            (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgCurrAcc());
                        }
                        else
                        {
                            if (_availablecurracc)
                            {
                                (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgCurrAcc());
                            }
                            else
                            {
                                (Application.Current.Properties["AMP"] as NSMasterPage).NavigatePage(new pgRouteList(false, enumRouteListOpenMode.Sfa));

                            }
                        }

                    }
                })
            });

            bool isDebugMode2 = AppVALVIVIO.IsDebugMode;
        }
    }
}
