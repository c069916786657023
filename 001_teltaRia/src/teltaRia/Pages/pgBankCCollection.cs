/*
 * Builds a page for entering a bank collection, sent as "Eft" or "Havale", against one current
 * account. It shows the account's balance and the totals of collections not yet sent, then saves
 * the entry. ConstructUI lays out the form, binds its controls to the shared NSCollection record
 * and leaves the filling of the spec, project and plan pickers to PopulateSelectionItems. Both
 * toolbar actions copy the transfer choice into PaymentPlace and run BeforeSave, which turns
 * picker indexes into codes and applies the required-field and risk checks. The record then goes
 * either to pgManuelClosure or to the OData service, which saves it, after which the page may
 * print and then pops. The save-and-new action then opens a fresh page prefilled from the saved
 * record.
 */
using DevExpress.Mobile.DataGrid.Theme;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Pages;
using mobileNSCoreLib.ServiceHelpers;
using mobileNSCoreLib.Printing;
using mobileNSCoreLib.UI;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.StyleSheets;
using Xamarin.Forms.Xaml;
using ZXing;

namespace teltaRia.Pages
{
    /// <summary>
    /// The page itself is the only type here; it implements INSPage through OnNotify and
    /// RefreshPage and keeps all edited data in the one NSCollection it receives.
    /// </summary>
    public class pgBankCCollection : ContentPage, INSPage
    {
        /// <summary>
        /// Amount entry; its Text is bound to record.Amount at the end of ConstructUI, and the
        /// keypad button beside it writes to the same property.
        /// </summary>
        Entry edtAmount;
        /// <summary>
        /// Free-text description, bound to record.Description.
        /// </summary>
        Entry edtDescription;
        /// <summary>
        /// Receipt number entry, bound to record.ReceiptNumber; save-and-new fills this for the
        /// next page through CollectionUtil.GetNewReceiptNo.
        /// </summary>
        Entry edtReceiptNo;
        /// <summary>
        /// Each picker's SelectedIndex is bound to an index property on record, and its items are
        /// filled in the same order as the matching list below, so an index means the same entry in
        /// both.
        /// </summary>
        Picker pkSpec, pkProject, pkCreditPlan;
        /// <summary>
        /// Holds two fixed items, "Havale" at index 0 and "Eft" at index 1; it is not bound, so the
        /// save handlers copy its choice into record.PaymentPlace by hand.
        /// </summary>
        Picker pkEftHavale;

        /// <summary>
        /// The record being edited; it is also the BindingContext, so every binding and every save
        /// path reads and writes this one object.
        /// </summary>
        NSCollection record;
        /// <summary>
        /// Taken from record.CurrAcc in ConstructUI and used for balance lookup, settlement type
        /// checks, logging and the save call.
        /// </summary>
        NSCurrAcc currAcc;
        /// <summary>
        /// Parallel to pkSpec.Items; BeforeSave reads specList[SpecCodeSelectedIndex].OID, so this
        /// list and the picker must be filled from the same data in the same order.
        /// </summary>
        List<npIDName> specList = new List<npIDName>();
        /// <summary>
        /// Parallel to pkProject.Items, read by BeforeSave through ProjectCodeIndex.
        /// </summary>
        List<npIDName> projectList = new List<npIDName>();
        /// <summary>
        /// Parallel to pkCreditPlan.Items, read by BeforeSave through CreditCardPlanIndex; the
        /// picker is labelled "HESAP NO" on screen.
        /// </summary>
        List<npIDName> creditCardPlanList = new List<npIDName>();

        /// <summary>
        /// The source must not be null and must carry a CurrAcc, because ConstructUI reads
        /// record.CurrAcc straight away.
        /// </summary>
        public pgBankCCollection(NSCollection source)
        {
            // Stored before ConstructUI runs, since the layout, the bindings and both toolbar
            // handlers all read this field.
            record = source;

            // All controls, queries and toolbar items are built once here; nothing is rebuilt
            // later, so the totals and balance shown reflect the moment the page was created.
            ConstructUI();
        }

        /// <summary>
        /// Builds the whole page in one pass: it sets the title and binding context, creates the
        /// controls, sums the unsent collections, lays everything out, adds the toolbar actions,
        /// schedules picker loading and finally binds the controls to record properties.
        /// </summary>
        private void ConstructUI()
        {
            Title = "EFT/HAVALE TAHSİLAT";
            Icon = null;
            // Cached so the handlers below use the same account object the page opened with.
            currAcc = record.CurrAcc;

            // Set before the SetBinding calls at the end of this method so those bindings resolve
            // against record immediately.
            this.BindingContext = record; 
            // Header

            edtAmount = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand , Keyboard = Keyboard.Numeric };
            // Opens the numeric keypad popup; see BtAmount_Clicked.
            Button btAmount = new Button { Style = Styles.EntryKeypadButtonStyle };
            btAmount.Clicked += BtAmount_Clicked;
            // Neither child gets a Row or Column, so both sit in cell 0,0 and the keypad button is
            // drawn over the entry.
            Grid lstGrid = new Grid
            {
                Padding = new Thickness(0, 0, 0, 0),
                Children = {
                    edtAmount,
                    btAmount
                }
            };
            
            // Fetched once for the account; the value at index 2 is shown in the green balance
            // card below.
            var balances = AppVALVIVIO.odService.GetCurrAccBalance(currAcc);

            // Description and receipt number use the text keyboard, while the amount entry uses
            // the numeric one.
            edtDescription = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard=Keyboard.Text };
            edtReceiptNo = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            pkSpec = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand }; 
            pkProject = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand };
            pkCreditPlan = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand };
            pkEftHavale = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand };
            // Item order matters: index 1 is treated as "Eft" and anything else as "Havale" by the
            // save handlers.
            pkEftHavale.Items.Add("Havale");
            pkEftHavale.Items.Add("Eft");
            // Only the exact string "Eft" selects index 1; null, empty or any other value falls
            // back to index 0 ("Havale").
            if (record.PaymentPlace == "Eft") pkEftHavale.SelectedIndex = 1; else pkEftHavale.SelectedIndex = 0;
            // Shows the account code and name joined by a comma, e.g. code 120.01 and name ACME
            // gives "120.01,ACME".
            Label lblAccount = new Label { 
                Text = record.CurrAcc.Code + "," + record.CurrAcc.Name, 
                FontAttributes = FontAttributes.Bold
            };

            // Çek/Senet
            double amountC = 0, amountD = 0, amountR =0, amountE = 0;
            // Sums Amount times ExRate per CType over every ECollection row with IsSend = 0,
            // across all accounts since there is no account filter. For example, rows of CType 2
            // totalling 150 and CType 3 totalling 50 both land in amountR, giving 200.
            using (var q = AppVALVIVIO.dbService.database.CreateQuery($"select CType, SUM(Amount * ExRate) as TotalAmount from ECollection where IsSend = 0 group by CType"))
                while (q.Read())
                {
                    // A group whose sum is null is skipped, so each bucket stays at 0 unless some
                    // row adds a value.
                    if (q.GetValueDouble(1).HasValue)
                    {
                        // CType 0 feeds amountC, shown under LBL_CASH; CType 1 feeds amountD under
                        // LBL_CREDITC; CType 2 and 3 share amountR under the check/note label;
                        // CType 4 feeds amountE under "BANKA". Any other CType is ignored.
                        if (Convert.ToInt32(q.GetValueInt32(0)) == 0) amountC += (double)q.GetValueDouble(1);
                        if (Convert.ToInt32(q.GetValueInt32(0)) == 1) amountD += (double)q.GetValueDouble(1);
                        if (Convert.ToInt32(q.GetValueInt32(0)) == 2 || Convert.ToInt32(q.GetValueInt32(0)) == 3) amountR += (double)q.GetValueDouble(1);
                        if (Convert.ToInt32(q.GetValueInt32(0)) == 4) amountE += (double)q.GetValueDouble(1);
                    }
                }

            // Adds the unsent, not cancelled EProductSlip rows with Type 10 and PaymentMethod 0 to
            // amountC, so the LBL_CASH row shows their GrandTotal together with CType 0
            // collections.
            using (var q = AppVALVIVIO.dbService.database.CreateQuery($"select SUM(GrandTotal) as TotalAmount from EProductSlip where IsSend = 0 and Type = 10 and IsCanceled = 0 and PaymentMethod = 0"))
                if (q.Read())
                {
                    // SUM returns one row, which is null when no slip matches, and the HasValue
                    // check leaves amountC unchanged in that case.
                    if (q.GetValueDouble(0).HasValue) amountC += (double)q.GetValueDouble(0);
                }

            // Eklenmemiş ödemeler - Nakit
            Frame frameSum = new Frame
            {
                Margin = new Thickness(10, 6, 10, 6),
                BorderColor = Colors.OutLineColor,
                HasShadow = Styles.HasCardGroupShadow,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.LightGray,
                Content = new StackLayout
                {
                    Padding = new Thickness(8, 8, 8, 8),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Colors.LightGray,
                    Spacing = 20,
                    Children = {
                                    new Label { Text = Resx.AppLocalization.MSG_VISITCOLLECTION,
                                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                                    TextColor = Color.Black,
                                                    FontAttributes = FontAttributes.Italic,
                                                },
                                    new StackLayout
                                    {
                                        Orientation = StackOrientation.Horizontal,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        IsVisible = amountC > 0,
                                        Children = {
                                        new Label { Text = Resx.AppLocalization.LBL_CASH.ToUpper(),
                                                        HorizontalOptions = LayoutOptions.Start,
                                                        TextColor = Color.Black,
                                                        FontAttributes = FontAttributes.Bold
                                                   },
                                        new Label { Text = string.Format("{0:#,##0.00#}{1}",amountC, Application.Current.Properties["LCRNC"]),
                                                        HorizontalOptions = LayoutOptions.EndAndExpand,
                                                        TextColor = Color.Black,
                                                        FontAttributes = FontAttributes.Bold,
                                                      FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small)}
                                    }},
                                    new StackLayout
                                    {
                                        Orientation = StackOrientation.Horizontal,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        IsVisible = amountD > 0,
                                        Children = {
                                        new Label { Text = Resx.AppLocalization.LBL_CREDITC.ToUpper(),
                                                        HorizontalOptions = LayoutOptions.Start,
                                                        TextColor = Color.Black,
                                                        FontAttributes = FontAttributes.Bold
                                                   },
                                        new Label { Text = string.Format("{0:#,##0.00#}{1}",amountD, Application.Current.Properties["LCRNC"]),
                                                        HorizontalOptions = LayoutOptions.EndAndExpand,
                                                        TextColor = Color.Black,
                                                        FontAttributes = FontAttributes.Bold,
                                                      FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small)}
                                    }},
                                    new StackLayout
                                    {
                                        Orientation = StackOrientation.Horizontal,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        IsVisible = amountR > 0,
                                        Children = {
                                        new Label { Text = Resx.AppLocalization.LBL_CHECK.ToUpper() + "/" + Resx.AppLocalization.LBL_PNOTE.ToUpper(),
                                                        HorizontalOptions = LayoutOptions.Start,
                                                        TextColor = Color.Black,
                                                        FontAttributes = FontAttributes.Bold
                                                   },
                                        new Label { Text = string.Format("{0:#,##0.00#}{1}",amountR, Application.Current.Properties["LCRNC"]),
                                                        HorizontalOptions = LayoutOptions.EndAndExpand,
                                                        TextColor = Color.Black,
                                                        FontAttributes = FontAttributes.Bold,
                                                      FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small)}
                                    }},
                                    new StackLayout
                                    {
                                        Orientation = StackOrientation.Horizontal,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        IsVisible = amountE > 0,
                                        Children = {
                                        new Label { Text = "BANKA",
                                                        HorizontalOptions = LayoutOptions.Start,
                                                        TextColor = Color.Black,
                                                        FontAttributes = FontAttributes.Bold
                                                   },
                                        new Label { Text = string.Format("{0:#,##0.00#}{1}",amountE, Application.Current.Properties["LCRNC"]),
                                                        HorizontalOptions = LayoutOptions.EndAndExpand,
                                                        TextColor = Color.Black,
                                                        FontAttributes = FontAttributes.Bold,
                                                      FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small)}
                                    }}
                    }

                }

            };

            // frameSum, built above, shows one row per bucket only when its total is above zero,
            // each formatted with "#,##0.00#" followed by the LCRNC property; for example 1234.5
            // becomes "1,234.50" under a culture using comma grouping. The scroller stacks, from
            // top to bottom, the account card, the spec and project card, the entry card and the
            // green balance card that also holds frameSum.
            ScrollView scroller = new ScrollView
            {
                Content = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    BackgroundColor = Colors.HavyLightGrey,
                    Children = {
                        new Frame { Margin = new Thickness(10, 6, 10, 6), BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, Content = new StackLayout
                        {
                            Padding = new Thickness(8, 8, 8, 8),
                            Orientation = StackOrientation.Vertical,
                            BackgroundColor = Color.White,
                            Children =
                            {
                                lblAccount
                            }
                        }
                    },
                        new Frame { Margin = new Thickness(10, 6, 10, 6), BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, Content = new StackLayout
                        {
                            Padding = new Thickness(8, 8, 8, 8),
                            Orientation = StackOrientation.Vertical,
                            BackgroundColor = Color.White,
                            Children =
                            {
                                new StackLayout {Orientation = StackOrientation.Vertical, Children = {
                                    new Label {Text = Resx.AppLocalization.LBL_SPECCODE.ToUpper(), TextColor = Core.Helpers.Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                    pkSpec }
                                },
                                new StackLayout {Orientation = StackOrientation.Vertical, Children = {
                                    new Label {Text = Resx.AppLocalization.LBL_PROJECTCODE.ToUpper(), TextColor = Core.Helpers.Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                    pkProject }
                                }
                            }
                        }
                    },
                        new Frame { Margin = new Thickness(10, 6, 10, 6), BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, Content = new StackLayout
                        {
                            Padding = new Thickness(8, 8, 8, 8),
                            Orientation = StackOrientation.Vertical,
                            BackgroundColor = Color.White,
                            Children =
                            {
                                new StackLayout {Orientation = StackOrientation.Vertical, Children = {
                                    new Label {Text = Resx.AppLocalization.LBL_RECEIPTNO.ToUpper(), TextColor = Core.Helpers.Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                    edtReceiptNo }
                                },
                                new StackLayout {Orientation = StackOrientation.Vertical, Children = {
                                    new Label {Text = Resx.AppLocalization.LBL_DESCRIPTION.ToUpper(), TextColor = Core.Helpers.Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                    edtDescription }
                                },
                                new StackLayout {Orientation = StackOrientation.Vertical, Children = {
                                    
                                    pkEftHavale,
                                    new Label {Text = "HESAP NO", TextColor = Core.Helpers.Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                    pkCreditPlan }                                    
                                },
                                new StackLayout {Orientation = StackOrientation.Vertical, Children = {
                                    new Label {Text = Resx.AppLocalization.LBL_AMOUNT.ToUpper(), TextColor = Core.Helpers.Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                    lstGrid }
                                }
                            }
                        }
                    },
                        new Frame { Margin = new Thickness(10, 6, 10, 6), BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.FromHex("#81C784"), Content = new StackLayout
                        {
                            Padding = new Thickness(8, 8, 8, 8),
                            Orientation = StackOrientation.Vertical,
                            HorizontalOptions =  LayoutOptions.FillAndExpand,
                            BackgroundColor = Color.FromHex("#81C784"),
                            Spacing = 20,
                            Children =
                            {
                                new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand,
                                    Children = {
                                        new Label { Text = Resx.AppLocalization.LBL_BALANCE.ToUpper(),
                                                        HorizontalOptions = LayoutOptions.Start,
                                                        TextColor = Color.Black,
                                                        FontAttributes = FontAttributes.Bold
                                                   },
                                        new Label { Text = string.Format("{0:#,##0.00#}{1}",balances[2], Application.Current.Properties["LCRNC"]),
                                                        HorizontalOptions = LayoutOptions.EndAndExpand,
                                                        TextColor = Color.Black,
                                                        FontAttributes = FontAttributes.Bold,
                                                        FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium)}
                                }},
                                frameSum
                            }
                        }
                    }
                }
                }
            };

            // Only the scroller is page content; the toolbar items added next belong to the page
            // and stay outside the scroll area.
            this.Content = scroller;

            // This if has no braces, so it guards only the first ToolbarItems.Add. Save-and-new
            // therefore appears only for a new record on an account whose settlement type is not
            // Manuel, while the plain save item below is always added.
            if(record.IsNew && currAcc.AccountSettlementType != enumCurrAccSettlementType.Manuel)
            this.ToolbarItems.Add(new ToolbarItem("", null, async () => {
                // A zero or negative amount never reaches BeforeSave; the else branch at the end
                // logs and shows MSG_AMOUNTZERO instead.
                if (record.Amount > 0)
                {
                    try
                    {
                        // PaymentPlace must be set before BeforeSave and the save call, because
                        // both receive the record and the picker is not bound to it.
                        if (pkEftHavale.SelectedIndex == 1) record.PaymentPlace = "Eft"; else record.PaymentPlace = "Havale";
                        // A false result means a check already logged or showed its own message,
                        // so nothing is saved and the page stays open.
                        if (await BeforeSave())
                        {
                            // For a Manuel account with a closer, the record is handed to
                            // pgManuelClosure unsaved and this handler returns, so
                            // SaveBankCCollection, printing and the new page are all skipped here.
                            if (currAcc.AccountSettlementType == enumCurrAccSettlementType.Manuel && CollectionUtil.CheckHasCloser(currAcc.OID))
                            {
                                // Pushed on top of this page; when it is popped, OnAppearing runs
                                // again here and may close this page through the TMPCOLLOK flag.
                                await Navigation.PushAsync(new pgManuelClosure(currAcc, record, record.OID.ToString(), record.Amount, false));
                                return;
                            }
                            // Runs before any print prompt, so a later print failure cannot undo
                            // the saved collection.
                            AppVALVIVIO.odService.SaveBankCCollection(record, currAcc);
                            // The print prompt appears only when the P0686 parameter has a
                            // non-empty value; otherwise the flow goes straight to the else branch
                            // that pops and opens a new page.
                            if (!string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("P0686")))
                            {
                                // The page waits for the user's choice; yes prints, and no still
                                // pops and opens a new page.
                                var answer = await DisplayAlert(Resx.AppLocalization.LBL_WARN, Resx.AppLocalization.ASK_PRINT, Resx.AppLocalization.BTN_YES, Resx.AppLocalization.BTN_NO);
                                if (answer)
                                {
                                    // A print error is caught here on its own so the flow still
                                    // pops the page and opens the next one; the save has already
                                    // happened.
                                    try
                                    {
                                        PrintHelper printHelper = new PrintHelper();
                                        printHelper.PrintCollection(record);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Logged under enumMNo.Check with the same
                                        // "COLLECTION.Saving()" prefix used by the save errors.
                                        AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, ODataService.enumMNo.Check, currAcc.OID, "COLLECTION.Saving() => " + ex.Message);
                                        OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Error, Data = Resx.AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                                    }

                                    // This page is popped first, then the next page is pushed
                                    // through the master page, so the new entry page replaces this
                                    // one rather than stacking on it.
                                    await Navigation.PopAsync();
                                    // Shown through OnNotify, which forwards to the NSApplication
                                    // handler.
                                    OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Info, Data = Resx.AppLocalization.MSG_SAVINGCOMPLETE });
                                

                                    // The push goes through the NSMasterPage stored under the AMP
                                    // property because this page has just been popped. The new
                                    // NSCollection keeps the account, bank, plan, currency, codes,
                                    // description and payment place of the saved record, and gets
                                    // a new OID, a fresh receipt number and Amount 0. For example,
                                    // after saving 500 as "Eft", the next page opens with "Eft"
                                    // selected and an amount of 0.
                                    await ((Application.Current.Properties["AMP"] as NSMasterPage).Navigation.PushAsync(
            new pgBankCCollection(new NSCollection
            {
                CurrAcc = record.CurrAcc,
                VCurrAcc = currAcc,
                OID = Guid.NewGuid(),
                Type = enumCollectionType.Bank,
                ReceiptNumber = CollectionUtil.GetNewReceiptNo(),
                AccountNo = record.AccountNo,
                Bank = record.Bank,
                BankBranch = record.BankBranch,
                BankIndex = record.BankIndex,
                BankName = record.BankName,
                CreditCardPlan = record.CreditCardPlan,
                CreditCardPlanIndex = record.CreditCardPlanIndex,
                Currency = record.Currency,
                CurrencySelectedIndex = record.CurrencySelectedIndex,
                Debtor = record.Debtor,
                Description = record.Description,
                DueDate = record.DueDate,
                ExRate = record.ExRate,
                IBANNo = record.IBANNo,
                PaymentPlace = record.PaymentPlace,
                ProjectCode = record.ProjectCode,
                ProjectCodeIndex = record.ProjectCodeIndex,
                RDate = record.RDate,
                SerialNo = record.SerialNo,
                SpecCode = record.SpecCode,
                SpecCodeSelectedIndex = record.SpecCodeSelectedIndex,
                Amount = 0
            })));
                                }
                                else
                                {
                                    // Same pop, notify and new page sequence as the print branch,
                                    // taken when the user declines printing.
                                    await Navigation.PopAsync();
                                    OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Info, Data = Resx.AppLocalization.MSG_SAVINGCOMPLETE });
                                    // Builds the same prefilled NSCollection as the print branch;
                                    // a field added to one copy has to be added to all three.
                                    await ((Application.Current.Properties["AMP"] as NSMasterPage).Navigation.PushAsync(
            new pgBankCCollection(new NSCollection
            {
                CurrAcc = record.CurrAcc,
                VCurrAcc = currAcc,
                OID = Guid.NewGuid(),
                Type = enumCollectionType.Bank,
                ReceiptNumber = CollectionUtil.GetNewReceiptNo(),
                AccountNo = record.AccountNo,
                Bank = record.Bank,
                BankBranch = record.BankBranch,
                BankIndex = record.BankIndex,
                BankName = record.BankName,
                CreditCardPlan = record.CreditCardPlan,
                CreditCardPlanIndex = record.CreditCardPlanIndex,
                Currency = record.Currency,
                CurrencySelectedIndex = record.CurrencySelectedIndex,
                Debtor = record.Debtor,
                Description = record.Description,
                DueDate = record.DueDate,
                ExRate = record.ExRate,
                IBANNo = record.IBANNo,
                PaymentPlace = record.PaymentPlace,
                ProjectCode = record.ProjectCode,
                ProjectCodeIndex = record.ProjectCodeIndex,
                RDate = record.RDate,
                SerialNo = record.SerialNo,
                SpecCode = record.SpecCode,
                SpecCodeSelectedIndex = record.SpecCodeSelectedIndex,
                Amount = 0
            })));
                                }

                            }
                            else
                            {
                                // Taken when P0686 is empty: no print prompt, then the same pop,
                                // notify and new page sequence.
                                await Navigation.PopAsync();
                                OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Info, Data = Resx.AppLocalization.MSG_SAVINGCOMPLETE });
                                // Third copy of the prefilled NSCollection for the next entry;
                                // keep it in step with the two above.
                                await ((Application.Current.Properties["AMP"] as NSMasterPage).Navigation.PushAsync(
            new pgBankCCollection(new NSCollection
            {
                CurrAcc = record.CurrAcc,
                VCurrAcc = currAcc,
                OID = Guid.NewGuid(),
                Type = enumCollectionType.Bank,
                ReceiptNumber = CollectionUtil.GetNewReceiptNo(),
                AccountNo = record.AccountNo,
                Bank = record.Bank,
                BankBranch = record.BankBranch,
                BankIndex = record.BankIndex,
                BankName = record.BankName,
                CreditCardPlan = record.CreditCardPlan,
                CreditCardPlanIndex = record.CreditCardPlanIndex,
                Currency = record.Currency,
                CurrencySelectedIndex = record.CurrencySelectedIndex,
                Debtor = record.Debtor,
                Description = record.Description,
                DueDate = record.DueDate,
                ExRate = record.ExRate,
                IBANNo = record.IBANNo,
                PaymentPlace = record.PaymentPlace,
                ProjectCode = record.ProjectCode,
                ProjectCodeIndex = record.ProjectCodeIndex,
                RDate = record.RDate,
                SerialNo = record.SerialNo,
                SpecCode = record.SpecCode,
                SpecCodeSelectedIndex = record.SpecCodeSelectedIndex,
                Amount = 0
            })));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches any exception from BeforeSave, the save call or navigation, logs
                        // it under enumMNo.CreditC and shows MSG_ERRWHLSAVE with the exception
                        // text; the page stays open with the record as entered.
                        AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, Core.Data.ODataService.enumMNo.CreditC, currAcc.OID, "COLLECTION.Saving() => " + ex.Message);
                        OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Error, Data = Resx.AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                    }
                }
                else
                {
                    // Logged as a warning, not an error, and nothing is saved.
                    AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.CreditC, currAcc.OID, "COLLECTION.Saving() => " + Resx.AppLocalization.MSG_AMOUNTZERO);
                    OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Warn, Data = Resx.AppLocalization.MSG_AMOUNTZERO });
                }
            }) { Text = "KAYDET&YENİ", Priority = 2, Order = ToolbarItemOrder.Primary });
            // Plain save: it runs the same steps as save-and-new up to the pop, but opens no new
            // page. Because it is always added, it is the only save path for records that are not
            // new, and only those records pass the risk checks in BeforeSave.
            this.ToolbarItems.Add(new ToolbarItem(Resx.AppLocalization.BTN_SAVE, null, async () => {
                // Same amount guard as save-and-new; a zero or negative amount only warns.
                if (record.Amount > 0)
                {
                    try
                    {
                        // Copies the picker choice, index 1 giving "Eft" and otherwise "Havale",
                        // before validation and saving read the record.
                        if (pkEftHavale.SelectedIndex == 1) record.PaymentPlace = "Eft"; else record.PaymentPlace = "Havale";
                        // Stops here without saving when any required field or risk check refuses.
                        if (await BeforeSave())
                        {
                            // Same hand-off to pgManuelClosure as in save-and-new; it returns
                            // before this handler saves or pops anything.
                            if (currAcc.AccountSettlementType == enumCurrAccSettlementType.Manuel && CollectionUtil.CheckHasCloser(currAcc.OID))
                            {
                                // The record, its OID as text and its amount go to the closure
                                // page, which takes over from here.
                                await Navigation.PushAsync(new pgManuelClosure(currAcc, record, record.OID.ToString(), record.Amount, false));
                                return;
                            }
                            // Persists the record for currAcc; everything after this point only
                            // concerns printing and navigation.
                            AppVALVIVIO.odService.SaveBankCCollection(record, currAcc);
                            // A non-empty P0686 value enables the print question; an empty one
                            // skips it.
                            if (!string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("P0686")))
                            {
                                // Waits for yes or no; both answers end with the page popped.
                                var answer = await DisplayAlert(Resx.AppLocalization.LBL_WARN, Resx.AppLocalization.ASK_PRINT, Resx.AppLocalization.BTN_YES, Resx.AppLocalization.BTN_NO);
                                if (answer)
                                {
                                    try
                                    {
                                        // A new PrintHelper is created for each print; its
                                        // exceptions are caught just below so the page still
                                        // closes.
                                        PrintHelper printHelper = new PrintHelper();
                                        printHelper.PrintCollection(record);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A print failure is logged and shown, but the collection
                                        // stays saved and the flow continues to the pop.
                                        AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, ODataService.enumMNo.Check, currAcc.OID, "COLLECTION.Saving() => " + ex.Message);
                                        OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Error, Data = Resx.AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                                    }

                                    // Returns to the previous page after printing, or after a
                                    // print error.
                                    await Navigation.PopAsync();
                                    OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Info, Data = Resx.AppLocalization.MSG_SAVINGCOMPLETE });

                                }
                                else
                                {
                                    // Declined printing: the page simply closes and reports
                                    // success.
                                    await Navigation.PopAsync();
                                    OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Info, Data = Resx.AppLocalization.MSG_SAVINGCOMPLETE });

                                }

                            }
                            else
                            {
                                // No print parameter set: the page closes and reports success.
                                await Navigation.PopAsync();
                                OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Info, Data = Resx.AppLocalization.MSG_SAVINGCOMPLETE });

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in validation, saving or navigation is logged and shown, and
                        // the page stays open.
                        AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, Core.Data.ODataService.enumMNo.CreditC, currAcc.OID, "COLLECTION.Saving() => " + ex.Message);
                        OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Error, Data = Resx.AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                    }
                }
                else
                {
                    // Same zero-amount warning as save-and-new.
                    AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.CreditC, currAcc.OID, "COLLECTION.Saving() => " + Resx.AppLocalization.MSG_AMOUNTZERO);
                    OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Warn, Data = Resx.AppLocalization.MSG_AMOUNTZERO });
                }
            }) { Priority = 1, Order = ToolbarItemOrder.Primary });

            // Picker loading is queued on the main thread so it runs after this constructor
            // returns; until it completes the three lists are empty and the pickers have no items.
            Device.BeginInvokeOnMainThread(async () => { await PopulateSelectionItems(); }); // async yapıyoruz

            // Entry.Text binds two-way by default, so typed text is converted into record.Amount
            // and the other entries write back to their properties the same way.
            edtAmount.SetBinding(Entry.TextProperty, "Amount");
            edtDescription.SetBinding(Entry.TextProperty, "Description");
            edtReceiptNo.SetBinding(Entry.TextProperty, "ReceiptNumber");
            // Picker indexes are bound rather than codes; BeforeSave maps each index back to an
            // OID through the matching list, and -1 means nothing chosen.
            pkProject.SetBinding(Picker.SelectedIndexProperty, "ProjectCodeIndex");
            pkSpec.SetBinding(Picker.SelectedIndexProperty, "SpecCodeSelectedIndex");
            pkCreditPlan.SetBinding(Picker.SelectedIndexProperty, "CreditCardPlanIndex");
        }

        /// <summary>
        /// Opens the amount keypad as a popup; the entered value reaches the record only when the
        /// popup is dismissed.
        /// </summary>
        private void BtAmount_Clicked(object sender, EventArgs e)
        {
            // enumKeypadType.Amount selects the keypad's amount mode.
            ppKeypad keypad = new ppKeypad(enumKeypadType.Amount);
            keypad.OnDismiss += (s, ev) =>
            {
                keypad.OnDismiss -= (sx, ex) => { };

                // Writes straight to record.Amount; edtAmount is bound to that same property, and
                // the save handlers read it for their amount check.
                record.Amount = keypad.value;
            };
            // Not awaited, so the handler returns at once and the value arrives later through
            // OnDismiss.
            Navigation.PushPopupAsync(keypad);
        }

        /// <summary>
        /// Turns the picker indexes into codes on record and decides whether saving may go on. It
        /// returns false after showing a message or after the user cancels a warning, and true when
        /// every check passes. It is awaited by both toolbar handlers before anything is saved.
        /// </summary>
        private async Task<bool> BeforeSave()
        {
            // All three codes are cleared first, so a picker left at -1 saves as null rather than
            // keeping an earlier code.
            record.ProjectCode = null;
            record.SpecCode = null;
            record.CreditCardPlan = null;
            // Index to OID through the list filled in PopulateSelectionItems; for example
            // projectList [A with OID 7, B with OID 9] and ProjectCodeIndex 1 gives ProjectCode 9.
            if (record.ProjectCodeIndex != -1) record.ProjectCode = projectList[record.ProjectCodeIndex].OID;
            if (record.SpecCodeSelectedIndex != -1) record.SpecCode = specList[record.SpecCodeSelectedIndex].OID;
            if (record.CreditCardPlanIndex != -1) record.CreditCardPlan = creditCardPlanList[record.CreditCardPlanIndex].OID;

            // A project code is required only when the PRM_PRJCODEMATURITY parameter is true.
            if ((record.ProjectCode == null || record.ProjectCode == -1) && ParamHelper.GetBoolParameterValue(ParamHelper.PRM_PRJCODEMATURITY))
            {
                AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.CreditC, currAcc.OID, "COLLECTION.Saving() => " + Resx.AppLocalization.MSG_PROJECTCODEEMPTY);
                OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Warn, Data = Resx.AppLocalization.MSG_PROJECTCODEEMPTY });
                return false;
            }

            // A spec code is required only when the PRM_SPECODE1MATURITY parameter is true.
            if (record.SpecCode == null && ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE1MATURITY))
            {
                AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.CreditC, currAcc.OID, "COLLECTION.Saving() => " + Resx.AppLocalization.MSG_SPECCODE1EMPTY);
                OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Warn, Data = Resx.AppLocalization.MSG_SPECCODE1EMPTY });
                return false;
            }

            // A credit card plan, shown as "HESAP NO", is required on every save, with no
            // parameter to switch it off.
            if (record.CreditCardPlan == null)
            {
                AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.CreditC, currAcc.OID, "COLLECTION.Saving() => " + Resx.AppLocalization.MSG_CREDITCARDPLANSELECTED);
                OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Warn, Data = Resx.AppLocalization.MSG_CREDITCARDPLANSELECTED });
                return false;
            }

            // Risk checks run only when the P0562 parameter is true, the record is not new and the
            // account's sales order total plus sales total is above zero. For example, totals of 0
            // and 0 skip every check below and allow the save.
            if (ParamHelper.GetBoolParameterValue("P0562") && !record.IsNew && (AppVALVIVIO.odService.GetCurrAccSalesOrderTotals(record.CurrAcc.OID) + AppVALVIVIO.odService.GetCurrAccSalesTotals(record.CurrAcc.OID)) > 0)
            {


                // Siparişe göre vade kontrolü
                if (record.CurrAcc.RiskActionOnSalesOrder != enumRiskAction.None)
                {
                    // Passes the record's old and new amounts so the maturity result can reflect
                    // the change this collection makes.
                    var matDetail = record.CurrAcc.GetMaturity(enumSlipType.SalesOrder, record.OldAmount, record.Amount);
                    // A maturity warning is raised only when IsWarn is true; otherwise the check
                    // falls through to the collection risk test below.
                    if (matDetail.IsWarn == true)
                    {
                        // The default message shows the maturity amount with the LCRNC suffix, the
                        // average days and the document count, then the minimum collection
                        // required.
                        string wMessage =  string.Format(Resx.AppLocalization.WARN_MATURITYEXCEEDED,
                          string.Format("{0:#,##0.00#}", matDetail.MaturityAmount) + Application.Current.Properties["LCRNC"]?.ToString()
                          + " / " + matDetail.AvgMaturityDay.ToString() + "gün (" + matDetail.DocCount.ToString() + " belge)",
                          string.Format("{0:#,##0.00#}{1}", matDetail.RequiredMinCollection, Application.Current.Properties["LCRNC"])
                          );

                        // When the result is not average based, the message is replaced by
                        // WARN_MATURITYEXCEEDED2, which shows only the minimum collection and the
                        // document count.
                        if (!matDetail.IsAvg)
                        {
                            wMessage = string.Format(Resx.AppLocalization.WARN_MATURITYEXCEEDED2,
                            string.Format("{0:#,##0.00#}{1} ({2} belge)", matDetail.RequiredMinCollection, Application.Current.Properties["LCRNC"], matDetail.DocCount)
                            );
                        }

                        // WarnUser lets the user go on; choosing cancel stops the save.
                        if (record.CurrAcc.RiskActionOnSalesOrder == enumRiskAction.WarnUser)
                        {
                            AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, ODataService.enumMNo.OrderSlip, record.CurrAcc.OID, wMessage);

                            // DisplayAlert returns true for BTN_CONTINUE, so only cancel returns
                            // false here.
                            if (!await DisplayAlert(Resx.AppLocalization.LBL_WARN, wMessage, Resx.AppLocalization.BTN_CONTINUE, Resx.AppLocalization.BTN_CANCEL))
                            {
                                return false;
                            }
                        }
                        else if (record.CurrAcc.RiskActionOnSalesOrder == enumRiskAction.Block)
                        {
                            // Block refuses the save whatever the user does: the alert offers only
                            // a close button and the method returns false straight away.
                            AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.CashC, record.CurrAcc.OID, wMessage);
                            DisplayAlert(Resx.AppLocalization.LBL_WARN, wMessage, Resx.AppLocalization.LBL_CLOSE);
                            return false;
                        }
                    }
                }

                // The collection risk check runs whether or not the maturity check warned,
                // provided the user continued past it.
                var rskInfo = NSProductSlip.IsCollectionRisk(record.CurrAcc, record);
                // The check reacts only when an action is set and RiskAmount is above zero; a zero
                // or negative RiskAmount lets the save go on.
                if (rskInfo.RiskAction != enumRiskAction.None && rskInfo.RiskAmount > 0)
                {
                    // WarnUser shows ASK_RISKEXCEEDED with the risk total and risk amount, and
                    // continuing lets the save proceed.
                    if (rskInfo.RiskAction == enumRiskAction.WarnUser)
                    {
                        if (!await DisplayAlert(Resx.AppLocalization.LBL_WARN, string.Format(Resx.AppLocalization.ASK_RISKEXCEEDED, string.Format("{0:#,##0.00#}", rskInfo.RiskTotal), string.Format("{0:#,##0.00#}", rskInfo.RiskAmount)), Resx.AppLocalization.BTN_CONTINUE, Resx.AppLocalization.BTN_CANCEL))
                        {
                            // Only a cancelled warning is logged, together with a generic
                            // MSG_ERRWHLSAVE notice.
                            AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.OrderSlip, record.CurrAcc.OID, string.Format(Resx.AppLocalization.ASK_RISKEXCEEDED, string.Format("{0:#,##0.00#}", rskInfo.RiskTotal), string.Format("{0:#,##0.00#}", rskInfo.RiskAmount)));
                            OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Warn, Data = Resx.AppLocalization.MSG_ERRWHLSAVE });
                            return false;
                        }
                    }
                    else if (rskInfo.RiskAction == enumRiskAction.Block)
                    {
                        // Block logs and shows WARN_RISKEXCEEDED with the same two figures, then
                        // refuses the save.
                        AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.OrderSlip, record.CurrAcc.OID, string.Format(Resx.AppLocalization.WARN_RISKEXCEEDED, string.Format("{0:#,##0.00#}", rskInfo.RiskTotal), string.Format("{0:#,##0.00#}", rskInfo.RiskAmount)));
                        DisplayAlert(Resx.AppLocalization.LBL_WARN, string.Format(Resx.AppLocalization.WARN_RISKEXCEEDED, string.Format("{0:#,##0.00#}", rskInfo.RiskTotal), string.Format("{0:#,##0.00#}", rskInfo.RiskAmount)), Resx.AppLocalization.LBL_CLOSE);
                        return false; // devam etme
                    }
                }


            }
            // Reached when every required code is present and no risk or maturity check refused.
            return true;
        }

        /// <summary>
        /// Runs on first display and again whenever a page pushed on top, such as pgManuelClosure,
        /// is popped.
        /// </summary>
        protected override void OnAppearing()
        {
            // The base call runs before the flag check so the normal appearing behaviour happens
            // even when the page is about to close.
            base.OnAppearing();

            // Kapanışlardan gelen refresh işaretini kullanıyoruz
            if (Convert.ToString(Application.Current.Properties["TMPCOLLOK"]) == "Y")
            {
                // The flag is reset before the pop so it closes only this one page and does not
                // trigger again on a later appearance; the TMPCOLLOK key is read through the
                // indexer without a check, so it is expected to already exist in Properties.
                Application.Current.Properties["TMPCOLLOK"] = "";
                // Not awaited; the page closes without waiting for the navigation to finish.
                Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Loads the three code lists, fills the pickers in list order and maps any codes already
        /// on the record back to picker indexes, so a prefilled record opens with its earlier
        /// choices selected.
        /// </summary>
        private async Task PopulateSelectionItems()
        {
            // The short delay, resumed on the captured context, lets ConstructUI's work finish
            // before the pickers are filled.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(true);

            // Spec and project items are cleared before refilling, so their picker positions line
            // up with the freshly loaded lists.
            pkSpec.Items.Clear();
            pkProject.Items.Clear();
            specList = AppVALVIVIO.odService.GetSpecCodes(enumSpecCodeType.tyARAP);
            projectList = AppVALVIVIO.odService.GetProjectCodes();

            // Plans come from GetCreditCardPlansForBank, which is separate from the spec and
            // project lookups.
            creditCardPlanList = AppVALVIVIO.odService.GetCreditCardPlansForBank();
            if (record.CreditCardPlan != null)
            {
                // A stored plan OID that is not in the list leaves CreditCardPlanIndex as it was.
                var ix = creditCardPlanList.FindIndex(o => o.OID == record.CreditCardPlan);
                if (ix != -1) { record.CreditCardPlanIndex = ix; }
            }

            // Items are added in list order, which keeps picker index n pointing at specList[n]
            // for BeforeSave.
            foreach (npIDName r in specList)
            {
                pkSpec.Items.Add( r.Name);
            }
            foreach (npIDName r in projectList)
            {
                pkProject.Items.Add(r.Name);
            }
            // Plan names go into pkCreditPlan in the same order as creditCardPlanList.
            foreach (npIDName r in creditCardPlanList)
            {
                pkCreditPlan.Items.Add(r.Name);
            }

            // Runs after the items exist so the bound SelectedIndex can take the value; a code not
            // found in the list gives FindIndex -1, which clears the selection.
            if (record.SpecCode != null)
                record.SpecCodeSelectedIndex = specList.FindIndex(x => x.OID == record.SpecCode.Value);
            // Same mapping for the project code; an unknown code leaves the picker empty, and a
            // required project code then fails in BeforeSave.
            if (record.ProjectCode != null)
                record.ProjectCodeIndex = projectList.FindIndex(x => x.OID == record.ProjectCode.Value);
        }

        /// <summary>
        /// Forwards every notice to the application; Application.Current must be an NSApplication
        /// for the call to go through.
        /// </summary>
        public void OnNotify(mobileNSCoreLib.Objects.NSNotify data)
        {
            (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(data);
        }

        /// <summary>
        /// Satisfies INSPage; calling it has no effect on this page.
        /// </summary>
        public void RefreshPage()
        {
        }
    }
}
