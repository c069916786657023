/*
 * Builds a data-entry page for a single expense record held in an NSCollection. The record is the
 * binding context, so typed text and picker choices are written straight into it. The constructor
 * lays out the form, adds a save toolbar action and queues the loading of the expense, spec-code
 * and project-code lists. Those lists stay in fields so that BeforeSave can turn the picker
 * indexes stored in the record back into OIDs. Saving needs a set cash parameter, a positive
 * amount and BeforeSave's checks to pass; it then hands the record to the service, pops the page
 * and notifies. The amount is entered through a keypad popup.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace teltaRia.Pages.Startup
{
    public class pgExpenseEntry : ContentPage, INSPage
    {
        Entry edtAmount, edtDescription, edtReceiptNo;
        Picker pkSpec, pkProject, pkExpense;
        NSCollection record;
        /// <summary>
        /// These lists run parallel to the picker items: picker index i stands for list[i]. The
        /// spec and project lists get a placeholder with OID -1 at position 0, but the expense list
        /// has no placeholder.
        /// </summary>
        List<npIDName> specList = new List<npIDName>(), projectList = new List<npIDName>(), expenseList = new List<npIDName>();

        /// <summary>
        /// The caller's record is kept by reference, so every edit on this page changes that same
        /// object.
        /// </summary>
        public pgExpenseEntry(NSCollection source)
        {
            record = source;
            ConstructUI();
        }

        void ConstructUI()
        {

            Title = AppLocalization.LBL_EXPENSEENTRY;
            Icon = null;
            BindingContext = record;

            // Logs the opening of the page under the Expense module, with -1 in the numeric
            // argument.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Expense, -1, AppLocalization.LBL_EXPENSEENTRY);

            #region I1 Elements
            edtAmount = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Keyboard = Keyboard.Numeric
            };
            // This button shares grid cell 0,0 with the amount entry and is added after it, so it
            // lies on top and takes the taps. A tap opens the keypad popup instead of the soft
            // keyboard.
            Button btAmount = new Button
            {
                Style = Styles.EntryKeypadButtonStyle
            };
            btAmount.Clicked += BtAmount_Clicked;

            var btnAmount = new Grid()
            {
                Padding = new Thickness(00, 00, 00, 00),
                Children = {
                    edtAmount,
                    // hidden button over entry
                    btAmount
                }
            };

            edtDescription = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Keyboard = Keyboard.Text
            };

            edtReceiptNo = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Keyboard = Keyboard.Text
            };

            pkSpec = new Picker()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            pkProject = new Picker() 
            { 
                HorizontalOptions = LayoutOptions.FillAndExpand 
            };

            pkExpense = new Picker()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            #endregion

            #region I1 Layout
            ScrollView slViewMob = new ScrollView();

            var slMain = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Colors.HavyLightGrey,
                Children = {
                    new Frame {
                        Margin = new Thickness(10,6,10,6),
                        BorderColor = Colors.OutLineColor,
                        HasShadow = Styles.HasCardGroupShadow,
                        Content = new StackLayout{
                            Padding = new Thickness(8,8,8,8),
                            Orientation = StackOrientation.Vertical,
                            BackgroundColor = Color.White,
                            Children = {
                                new StackLayout{ 
                                    Orientation = StackOrientation.Vertical,
                                    Children = {
                                        new Label {
                                            Text = "MASRAF".ToUpper(),
                                            TextColor = Colors.MediumGrey,
                                            FontAttributes = FontAttributes.Bold
                                        },
                                        pkExpense
                                    }
                                },
                                new StackLayout{ 
                                    Orientation = StackOrientation.Vertical, 
                                    Children = {
                                        new Label {
                                            Text = AppLocalization.LBL_SPECCODE.ToUpper(),
                                            TextColor = Colors.MediumGrey,
                                            FontAttributes = FontAttributes.Bold
                                        },
                                        pkSpec
                                    }
                                },
                                new StackLayout{
                                    Orientation = StackOrientation.Vertical,
                                    Children = {
                                        new Label {
                                            Text = AppLocalization.LBL_PROJECTCODE.ToUpper(),
                                            TextColor = Colors.MediumGrey,
                                            FontAttributes = FontAttributes.Bold
                                        },
                                        pkProject
                                    }
                                },
                            }
                        }
                    },
                    new Frame {
                        Margin = new Thickness(10,6,10,6),
                        BorderColor = Colors.OutLineColor,
                        HasShadow = Styles.HasCardGroupShadow,
                        Content = new StackLayout{
                            Padding = new Thickness(8,8,8,8),
                            Orientation = StackOrientation.Vertical,
                            BackgroundColor = Color.White,
                            Children = {
                                new StackLayout{
                                    Orientation = StackOrientation.Vertical,
                                    Children = {
                                        new Label {
                                            Text = AppLocalization.LBL_RECEIPTNO.ToUpper(),
                                            TextColor = Colors.MediumGrey,
                                            FontAttributes = FontAttributes.Bold
                                        },
                                        edtReceiptNo
                                    }
                                },
                                new StackLayout{
                                    Orientation = StackOrientation.Vertical,
                                    Children = {
                                        new Label {
                                            Text = AppLocalization.LBL_DESCRIPTION.ToUpper(),
                                            TextColor = Colors.MediumGrey,
                                            FontAttributes = FontAttributes.Bold
                                        },
                                        edtDescription
                                    }
                                },
                                new StackLayout{
                                    Orientation = StackOrientation.Vertical,
                                    Children = {
                                        new Label {
                                            Text = AppLocalization.LBL_AMOUNT.ToUpper(),
                                            TextColor = Colors.MediumGrey,
                                            FontAttributes = FontAttributes.Bold
                                        },
                                        btnAmount
                                    }
                                }
                            }
                        }
                    }
                }
            };
            #endregion
            slViewMob.Content = slMain;

            Content = slViewMob;

            #region I1 Add ToolBarItem
            ToolbarItems.Add(new ToolbarItem("", Icon = null, async () =>
            {
                // The parameter check comes before the amount check. While parameter P1199 is
                // empty, saving is refused with a warning whatever the record holds.
                if (string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("P1199")))
                {
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = "Masraf Kasa kodu tanımsız!" });

                }
                else  if (record.Amount > 0)
                {
                    try
                    {
                        // BeforeSave shows its own warning when it returns false, and nothing is
                        // saved in that case.
                        if (BeforeSave())
                        {
                            AppVALVIVIO.odService.SaveExpense(record);
                            // The page is popped only after SaveExpense returns, and the
                            // completion message follows, so the user sees it after returning to
                            // the previous page.
                            await Navigation.PopAsync();

                            OnNotify(new NSNotify { Type = enumNotifyType.Information, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception thrown by BeforeSave, SaveExpense or PopAsync ends up here.
                        // It is logged with its message and shown as an error, and the page stays
                        // open.
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Expense, -1, "Expense.Saving() => " + ex.Message);
                        OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                    }
                }
                else
                {
                    // A zero or negative amount is logged as a warning and blocks the save.
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Expense, -1, "Expense.Saving() => " + AppLocalization.MSG_AMOUNTZERO);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_AMOUNTZERO });
                }
            })
            { Text = AppLocalization.BTN_SAVE, Priority = 1, Order = ToolbarItemOrder.Primary });
            #endregion

            #region I1 Populate Lists
            // The list loading is posted to the main thread rather than run inside the
            // constructor. The pickers start empty and get filled once the service lists arrive.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await PopulateSelectionItems();
            });
            #endregion

            // Set Layout Bindings
            edtAmount.SetBinding(Entry.TextProperty, "Amount");
            edtDescription.SetBinding(Entry.TextProperty, "Description");
            edtReceiptNo.SetBinding(Entry.TextProperty, "ReceiptNumber");

            // SelectedIndex is bound to index properties on the record, which BeforeSave reads.
            // For example, picking the second project item stores 1, which maps to projectList[1],
            // the first real project, because index 0 is the N/A placeholder.
            pkProject.SetBinding(Picker.SelectedIndexProperty, "ProjectCodeIndex");
            pkSpec.SetBinding(Picker.SelectedIndexProperty, "SpecCodeSelectedIndex");
            // The expense picker has no placeholder, so index 0 here is already the first expense
            // definition.
            pkExpense.SetBinding(Picker.SelectedIndexProperty, "CreditCardPlanIndex");

        }

        /// <summary>
        /// Opens the amount keypad. When it is dismissed, the keypad's value is copied into
        /// record.Amount, and that is the only way this page sets the amount apart from the entry
        /// binding.
        /// </summary>
        void BtAmount_Clicked(object sender, EventArgs e)
        {
            Pages.Popups.ppKeypad keypad = new Pages.Popups.ppKeypad(Pages.Popups.enumKeypadType.Amount);

            keypad.OnDismiss += (object s, Pages.Popups.KeypadDismissEvent ev) =>
            {
                keypad.OnDismiss -= (object sx, Pages.Popups.KeypadDismissEvent ex) =>
                {
                };

                record.Amount = keypad.value;
            };

            // The push is not awaited, so the click handler returns at once and the amount is
            // assigned later, from the dismiss handler.
            Navigation.PushPopupAsync(keypad);

        }

        /// <summary>
        /// Turns the stored picker indexes into OIDs and checks the required fields. ProjectCode,
        /// SpecCode and Currency are cleared first, so an index of -1 leaves them null.
        /// CreditCardPlan is not cleared, so a value the source record already had stays when its
        /// picker has no selection. The checks run in order (project, spec, expense), and the first
        /// one that fails shows one warning and returns false.
        /// </summary>
        bool BeforeSave()
        {
            #region SpecCode, ProjectCode, Expense

            record.ProjectCode = null;
            record.SpecCode = null;
            record.Currency = null;

            // A non-negative index is used directly against the list loaded in
            // PopulateSelectionItems. This relies on the picker items and the list having the same
            // order.
            if (record.ProjectCodeIndex != -1)
            {
                record.ProjectCode = projectList[record.ProjectCodeIndex].OID;
            }

            if (record.SpecCodeSelectedIndex != -1)
            {
                record.SpecCode = specList[record.SpecCodeSelectedIndex].OID;
            }

            if (record.CreditCardPlanIndex != -1)
            {
                record.CreditCardPlan= expenseList[record.CreditCardPlanIndex].OID;
            }

            // The N/A placeholder gives OID -1, which counts the same as null. For example,
            // ProjectCodeIndex 0 yields projectList[0].OID = -1, and if PRM_PRJCODEMATURITY is
            // true the save is blocked.
            if ((record.ProjectCode == null || record.ProjectCode == -1) && ParamHelper.GetBoolParameterValue(ParamHelper.PRM_PRJCODEMATURITY))
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.CashC, -1, "Expense.Saving() => " + AppLocalization.MSG_PROJECTCODEEMPTY);
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_PROJECTCODEEMPTY });
                return false;
            }

            // The same rule applies to the spec code, switched on by PRM_SPECODE1MATURITY: a null
            // or -1 code blocks saving only when that parameter is true.
            if ((record.SpecCode == null || record.SpecCode == -1) && ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE1MATURITY))
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.CashC, -1, "Expense.Saving() => " + AppLocalization.MSG_SPECCODE1EMPTY);
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_SPECCODE1EMPTY });
                return false;
            }

            // Only a null value blocks here, because the expense list has no -1 placeholder.
            // Choosing an expense is always required, unlike the parameter-driven checks above.
            if (record.CreditCardPlan == null)
            {
                OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = "Masraf seçilmeli!" });
                return false;
            }


            #endregion
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// populate entry selection item lists
        /// </summary>
        async Task PopulateSelectionItems()
        {
            try
            {
                // The items are cleared first, so a repeated call does not add the names twice.
                pkSpec.Items.Clear();
                pkProject.Items.Clear();
                pkExpense.Items.Clear();

                // Awaiting the short delay hands control back to the posting code before the
                // service lists are fetched.
                await Task.Delay(TimeSpan.FromMilliseconds(10));

                // The expense definitions are used exactly as returned, with nothing inserted. So
                // a picker index equals the list position, and nothing can be unselected by
                // choice.
                expenseList = AppVALVIVIO.odService.GetExpanseDefs();


                specList = AppVALVIVIO.odService.GetSpecCodes(enumSpecCodeType.tyARAP);
                // Putting the N/A entry at position 0 keeps picker positions matched to list
                // positions. It also gives users an explicit "none" choice that BeforeSave reads
                // as OID -1.
                specList.Insert(0, new npIDName() { OID = -1, Name = AppLocalization.LBL_NA });

                projectList = AppVALVIVIO.odService.GetProjectCodes();
                projectList.Insert(0, new npIDName() { OID = -1, Name = AppLocalization.LBL_NA });

                foreach (npIDName i in specList)
                {
                    pkSpec.Items.Add(i.Name);
                }
                foreach (npIDName i in projectList)
                {
                    pkProject.Items.Add(i.Name);
                }

                foreach (npIDName i in expenseList)
                {
                    pkExpense.Items.Add(i.Name);
                }


                // Codes already in the record are turned into picker indexes. For example,
                // SpecCode 7 sitting at specList position 3 gives SpecCodeSelectedIndex 3. An OID
                // that is not in the list makes FindIndex return -1, which leaves no selection.
                if (record.SpecCode != null)
                {
                    record.SpecCodeSelectedIndex = specList.FindIndex(x => x.OID == record.SpecCode.Value);
                }

                if (record.ProjectCode != null)
                {
                    record.ProjectCodeIndex = projectList.FindIndex(x => x.OID == record.ProjectCode.Value);
                }

                // The expense index is found in the list without a placeholder, so a match at
                // position 0 means the first expense definition.
                if (record.CreditCardPlan != null)
                {
                    record.CreditCardPlanIndex= expenseList.FindIndex(x => x.OID == record.CreditCardPlan.Value);
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading is only shown as an error message. The pickers may
                // then be empty or partly filled.
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = ex.Message });
            }
        }
        /// <summary>
        /// Notifications are forwarded to the running application, which is cast to NSApplication.
        /// The page shows none itself.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Xamarin.Forms.Application.Current as mobileNSCoreLib.NSApplication).OnNotify(data);
        }

        public void RefreshPage()
        {
        }
    }
}
