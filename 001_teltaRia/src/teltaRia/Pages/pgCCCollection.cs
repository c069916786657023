/*
 * A form page that records a credit card collection for one current account, which it gets from
 * the NSCollection passed in. The constructor builds the whole UI and binds its entries and
 * pickers to that record. It also shows the account balance and totals of collections and slips
 * not yet sent, read from the local database. A delayed task then fills the three pickers and
 * turns stored codes into picker indexes. When the user saves, BeforeSave turns indexes back into
 * codes and runs parameter-driven checks. Only then is the record saved or handed to the manual
 * closure page, and this page is popped, optionally replaced by a fresh copy for the next entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace teltaRia.Pages
{
    /// <summary>
    /// Page for one credit card collection; INSPage requires OnNotify and RefreshPage, both shown
    /// at the end of the class.
    /// </summary>
    public class pgCCCollection : ContentPage, INSPage
    {
        /// <summary>
        /// Bound to record.Amount; the keypad button layered over it also writes that property.
        /// </summary>
        private Entry edtAmount;
        private Entry edtDescription;
        private Entry edtReceiptNo;
        private Picker pkSpec;
        private Picker pkProject;
        private Picker pkCreditPlan;
        private Switch swEftHavale;
        /// <summary>
        /// The collection being edited; it is also the page's BindingContext, so every binding
        /// below reads and writes this object.
        /// </summary>
        private NSCollection record;
        /// <summary>
        /// Taken from record.CurrAcc in ConstructUI; used for the settlement type checks, the
        /// balance lookup and as the OID in every log entry.
        /// </summary>
        private NSCurrAcc currAcc;
        /// <summary>
        /// Picker row i of pkSpec corresponds to specList[i]; BeforeSave relies on that order to
        /// map SpecCodeSelectedIndex back to an OID.
        /// </summary>
        private List<npIDName> specList = new List<npIDName>();
        /// <summary>
        /// Same index-to-row rule as specList, for pkProject and ProjectCodeIndex.
        /// </summary>
        private List<npIDName> projectList = new List<npIDName>();
        /// <summary>
        /// Same index-to-row rule, for pkCreditPlan and CreditCardPlanIndex.
        /// </summary>
        private List<npIDName> creditCardPlanList = new List<npIDName>();
        /// <summary>
        /// The source must have CurrAcc set, because ConstructUI reads its code, name, balance and
        /// settlement type straight away.
        /// </summary>
        public pgCCCollection(NSCollection source)
        {
            // Stored before ConstructUI runs, since every step of the UI construction reads this
            // field.
            this.record = source;
            this.ConstructUI();
        }
        /// <summary>
        /// Builds the page in one pass: it reads the balance and the unsent totals, lays out the
        /// cards, adds the toolbar buttons and queues the picker load. It sets the bindings last.
        /// </summary>
        private void ConstructUI()
        {
            Title = AppLocalization.BTN_CCCOLLECTION;
            Icon = null;
            currAcc = record.CurrAcc;
            // With the record as BindingContext, the SetBinding calls at the end need only the
            // property names.
            BindingContext = record;

            // Numeric keyboard for direct typing; the button beside it opens the custom keypad
            // popup instead.
            this.edtAmount = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Numeric };
            // Has no text; its look comes entirely from EntryKeypadButtonStyle.
            var btAmount = new Button();
            btAmount.Style = Styles.EntryKeypadButtonStyle;
            btAmount.Clicked += this.BtAmount_Clicked;
            // Both children go into the grid's single default cell, so the button is drawn over
            // the entry rather than beside it.
            Grid gdAmount = new Grid() { Padding = new Thickness(0) };
            gdAmount.Children.Add(edtAmount);
            gdAmount.Children.Add(btAmount);


            // Only element [2] of the returned array is shown, as the balance in the green card.
            double[] currAccBalance = AppVALVIVIO.odService.GetCurrAccBalance(currAcc);

            this.edtDescription = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            this.edtReceiptNo = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };

            this.pkSpec = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand };
            this.pkProject = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand };
            this.pkCreditPlan = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand };

            // Shown as code and name joined by a comma, for example "C001,Example Ltd".
            Label lblCurrAcc = new Label { Text = record.CurrAcc.Code + "," + record.CurrAcc.Name, FontAttributes = FontAttributes.Bold };

            // Running totals for the summary card; a total stays 0 when no matching rows exist,
            // and that hides its row.
            double cash = 0;
            double check_pnote = 0;
            double cash_credit = 0;
            double bank = 0;
            // Sums Amount * ExRate for unsent ECollection rows per CType. For example, two CType 0
            // rows of 100 at rate 1 and 50 at rate 2 add 200 to cash. CTypes 2 and 3 both go into
            // check_pnote. A type with no branch below is ignored.
            using (var q = AppVALVIVIO.dbService.database.CreateQuery("select CType, SUM(Amount * ExRate) as TotalAmount from ECollection where IsSend = 0 group by CType"))
            {
                while (q.Read())
                {
                    // A group whose sum reads as null is skipped, so it adds nothing to any total.
                    if (q.GetValueDouble(1) != null)
                    {
                        if (Convert.ToInt32(q.GetValueInt32(0)) == 0)
                        {
                            cash += (double)q.GetValueDouble(1);
                        }
                        if (Convert.ToInt32(q.GetValueInt32(0)) == 1)
                        {
                            cash_credit += (double)q.GetValueDouble(1);
                        }
                        if (Convert.ToInt32(q.GetValueInt32(0)) == 2 || Convert.ToInt32(q.GetValueInt32(0)) == 3)
                        {
                            check_pnote += (double)q.GetValueDouble(1);
                        }
                        if (Convert.ToInt32(q.GetValueInt32(0)) == 4)
                        {
                            bank += (double)q.GetValueDouble(1);
                        }
                    }
                }
            }
            // Adds the GrandTotal of unsent, uncanceled EProductSlip rows with Type 10 and
            // PaymentMethod 0 to the same cash total shown above.
            using (var q = AppVALVIVIO.dbService.database.CreateQuery("select SUM(GrandTotal) as TotalAmount from EProductSlip where IsSend = 0 and Type = 10 and IsCanceled = 0 and PaymentMethod = 0"))
            {
                if (q.Read())
                {
                    if (q.GetValueDouble(0) != null)
                    {
                        cash += (double)q.GetValueDouble(0);
                    }

                }
            }
            // Summary card placed inside the balance card. Each row is visible only when its total
            // is above 0. The format "#,##0.00#" always shows two decimals and at most three. For
            // example, 1234.5 becomes "1,234.50" and 1234.5678 becomes "1,234.568", with
            // separators set by the current culture. The value stored under the LCRNC application
            // property is appended as a suffix.
            Frame frameTotal = new Frame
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
                    Children =
                    {
                        new Label { Text = AppLocalization.MSG_VISITCOLLECTION, HorizontalOptions=LayoutOptions.FillAndExpand, TextColor=Color.Black, FontAttributes = FontAttributes.Italic},
                        new StackLayout{Orientation=StackOrientation.Horizontal, HorizontalOptions=LayoutOptions.FillAndExpand, IsVisible=cash>0,
                            Children=
                            {
                                new Label { Text = AppLocalization.LBL_CASH.ToUpper(),HorizontalOptions=LayoutOptions.Start,TextColor=Color.Black,FontAttributes=FontAttributes.Bold},
                                new Label { Text = $"{cash:#,##0.00#}{Application.Current.Properties["LCRNC"]}", HorizontalOptions=LayoutOptions.EndAndExpand,TextColor=Color.Black, FontAttributes = FontAttributes.Bold,  FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small)}
                            }
                        },
                        new StackLayout{Orientation=StackOrientation.Horizontal, HorizontalOptions=LayoutOptions.FillAndExpand, IsVisible=cash_credit>0,
                            Children=
                            {
                                new Label { Text = AppLocalization.LBL_CREDITC.ToUpper(),HorizontalOptions=LayoutOptions.Start,TextColor=Color.Black,FontAttributes=FontAttributes.Bold},
                                new Label { Text = $"{cash_credit:#,##0.00#}{Application.Current.Properties["LCRNC"]}", HorizontalOptions=LayoutOptions.EndAndExpand,TextColor=Color.Black, FontAttributes = FontAttributes.Bold,  FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small)}
                            }
                        },
                        new StackLayout{ Orientation=StackOrientation.Horizontal, HorizontalOptions=LayoutOptions.FillAndExpand, IsVisible=check_pnote>0,
                            Children=
                            {
                                new Label { Text = $"{AppLocalization.LBL_CHECK.ToUpper()}/{AppLocalization.LBL_PNOTE.ToUpper()}",HorizontalOptions=LayoutOptions.Start,TextColor=Color.Black,FontAttributes=FontAttributes.Bold},
                                new Label { Text = $"{check_pnote:#,##0.00#}{Application.Current.Properties["LCRNC"]}", HorizontalOptions=LayoutOptions.EndAndExpand,TextColor=Color.Black, FontAttributes = FontAttributes.Bold,  FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small)}
                            }
                        },
                        new StackLayout{Orientation=StackOrientation.Horizontal, HorizontalOptions=LayoutOptions.FillAndExpand, IsVisible=bank>0,
                            Children=
                            {
                                new Label { Text = "BANKA",HorizontalOptions=LayoutOptions.Start,TextColor=Color.Black,FontAttributes=FontAttributes.Bold},
                                new Label { Text = $"{bank:#,##0.00#}{Application.Current.Properties["LCRNC"]}", HorizontalOptions=LayoutOptions.EndAndExpand,TextColor=Color.Black, FontAttributes = FontAttributes.Bold,  FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small)}
                            }
                        }

                    }
                }
            };

            // Cards from top to bottom: account label, spec and project pickers, receipt fields
            // with the amount, then the green balance card holding frameTotal.
            base.Content = new ScrollView
            {
                Content = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    BackgroundColor = Colors.HavyLightGrey,
                    Children =
                        {
                            new Frame
                            {
                                // The same margin, border and shadow are repeated on every card so
                                // that they line up.
                                Margin = new Thickness(10, 6, 10, 6),
                                BorderColor = Colors.OutLineColor,
                                HasShadow = Styles.HasCardGroupShadow,
                                Content = new StackLayout
                                {
                                    Padding = new Thickness(8, 8, 8, 8),
                                    Orientation = StackOrientation.Vertical,
                                    BackgroundColor = Color.White,
                                    Children={lblCurrAcc},
                                }
                            },
                                new Frame
                            {
                                Margin = new Thickness(10, 6, 10, 6),
                                BorderColor = Colors.OutLineColor,
                                HasShadow = Styles.HasCardGroupShadow,
                                Content = new StackLayout
                                {
                                    Padding = new Thickness(8, 8, 8, 8),
                                    Orientation = StackOrientation.Vertical,
                                    BackgroundColor = Color.White,
                                    Children=
                                    {
                                        new StackLayout{ Orientation = StackOrientation.Vertical, Children={new Label { Text = AppLocalization.LBL_SPECCODE.ToUpper(), TextColor=Colors.MediumGrey, FontAttributes = FontAttributes.Bold}, pkSpec} },
                                        new StackLayout{ Orientation = StackOrientation.Vertical, Children={new Label { Text = AppLocalization.LBL_PROJECTCODE.ToUpper(), TextColor=Colors.MediumGrey, FontAttributes = FontAttributes.Bold}, pkProject} }
                                    }
                                }
                            },
                            new Frame
                            {
                                Margin = new Thickness(10, 6, 10, 6),
                                BorderColor = Colors.OutLineColor,
                                HasShadow = Styles.HasCardGroupShadow,
                                Content = new StackLayout
                                {
                                    Padding = new Thickness(8, 8, 8, 8),
                                    Orientation = StackOrientation.Vertical,
                                    BackgroundColor = Color.White,
                                    Children=
                                    {
                                        new StackLayout
                                        {
                                            // Receipt number and description are plain text
                                            // entries bound to ReceiptNumber and Description.
                                            Orientation = StackOrientation.Vertical, Children=
                                            {
                                                new Label { Text = AppLocalization.LBL_RECEIPTNO.ToUpper(), TextColor=Colors.MediumGrey, FontAttributes = FontAttributes.Bold},
                                                edtReceiptNo
                                            }
                                        },
                                        new StackLayout
                                        {
                                            Orientation = StackOrientation.Vertical, Children=
                                            {
                                                new Label { Text = AppLocalization.LBL_DESCRIPTION.ToUpper(), TextColor=Colors.MediumGrey, FontAttributes = FontAttributes.Bold},
                                                edtDescription
                                            }
                                        },
                                        new StackLayout
                                        {
                                            Orientation = StackOrientation.Vertical, Children=
                                            {
                                                new Label { Text = AppLocalization.LBL_CREDITCARDPAYMENTPLAN.ToUpper(), TextColor=Colors.MediumGrey, FontAttributes = FontAttributes.Bold},
                                                pkCreditPlan
                                            }
                                        },
                                        new StackLayout
                                        {
                                            Orientation = StackOrientation.Vertical, Children=
                                            {
                                                new Label { Text = AppLocalization.LBL_AMOUNT.ToUpper(), TextColor=Colors.MediumGrey, FontAttributes = FontAttributes.Bold},
                                                gdAmount
                                            }
                                        }
                                    }
                                }
                            },
                            new Frame
                            {
                                Margin = new Thickness(10, 6, 10, 6),
                                BorderColor = Colors.OutLineColor,
                                HasShadow = Styles.HasCardGroupShadow,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                BackgroundColor = Color.FromHex("#81C784"),
                                Content = new StackLayout
                                {
                                    Padding = new Thickness(8, 8, 8, 8),
                                    Orientation = StackOrientation.Vertical,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    BackgroundColor = Color.FromHex("#81C784"),
                                    Spacing = 20,
                                    Children =
                                    {
                                        new StackLayout{Orientation=StackOrientation.Horizontal, HorizontalOptions=LayoutOptions.FillAndExpand,
                                            Children=
                                            {
                                                new Label { Text = AppLocalization.LBL_BALANCE.ToUpper(),HorizontalOptions=LayoutOptions.Start,TextColor=Color.Black,FontAttributes=FontAttributes.Bold},
                                                new Label { Text = $"{currAccBalance[2]:#,##0.00#}{Application.Current.Properties["LCRNC"]}", HorizontalOptions=LayoutOptions.EndAndExpand,TextColor=Color.Black, FontAttributes = FontAttributes.Bold,  FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium)},
                                            }
                                        },
                                        frameTotal
                                    }
                                }
                            }
                        }
                }
            };
            // The second button, with the text "KAYDET&YENİ", is added only for new records whose
            // account settlement type is not Manuel. After saving, it opens a blank page for the
            // next collection.
            if (this.record.IsNew && this.currAcc.AccountSettlementType != enumCurrAccSettlementType.Manuel)
            {
                // Handler flow: the amount must be above 0, then BeforeSave must pass. Then it
                // saves, optionally prints, pops this page and pushes a new pgCCCollection with
                // the shared fields copied.
                ToolbarItems.Add(new ToolbarItem("", null, async () =>
                {
                    // An amount of 0 or below never reaches BeforeSave; it falls through to the
                    // warning in the else branch.
                    if (this.record.Amount > 0)
                    {
                        try
                        {
                            if (await this.BeforeSave())
                            {
                                if (this.currAcc.AccountSettlementType == enumCurrAccSettlementType.Manuel && CollectionUtil.CheckHasCloser(this.currAcc.OID))
                                {
                                    await Navigation.PushAsync(new pgManuelClosure(this.currAcc, this.record, this.record.OID.ToString(), this.record.Amount, false));
                                    return;
                                }
                                // Writes the record for the account; an exception here jumps to
                                // the outer catch, so no navigation happens and the page stays
                                // open.
                                AppVALVIVIO.odService.SaveCreditCCollection(this.record, this.currAcc);
                                // The print prompt appears only when parameter P0686 has a
                                // non-empty value; otherwise the save finishes without asking.
                                if (!String.IsNullOrEmpty(ParamHelper.GetStringParameterValue("P0686")))
                                {
                                    if (await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.ASK_PRINT, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                                    {
                                        try
                                        {
                                            // A print failure is logged and reported, but the code
                                            // still goes on to pop the page and report that saving
                                            // is complete.
                                            PrintHelper ph = new PrintHelper();
                                            ph.PrintCollection(this.record);
                                        }
                                        catch (Exception ex)
                                        {
                                            AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, Core.Data.ODataService.enumMNo.CreditC, OID: this.currAcc.OID, message: "COLLECTION.Saving() => " + ex.Message);
                                            this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Fail, Data = AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                                        }
                                        // This page is popped first, so the next page is pushed
                                        // through the master page's Navigation, read from the AMP
                                        // application property, rather than this page's.
                                        await Navigation.PopAsync();
                                        this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Info, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                                        // The fresh record keeps the account, bank, plan, project,
                                        // spec code, currency, description and other fields. It
                                        // gets a new OID, a new receipt number from CollectionUtil
                                        // and an Amount of 0, so only the amount has to be entered
                                        // again.
                                        await ((Application.Current.Properties["AMP"] as NSMasterPage).Navigation.PushAsync(new pgCCCollection(new NSCollection() { CurrAcc = record.CurrAcc, VCurrAcc = currAcc, OID = Guid.NewGuid(), Type = enumCollectionType.CreditCard, ReceiptNumber = CollectionUtil.GetNewReceiptNo(), AccountNo = record.AccountNo, Bank = record.Bank, BankBranch = record.BankBranch, BankIndex = record.BankIndex, BankName = record.BankName, CreditCardPlan = record.CreditCardPlan, CreditCardPlanIndex = record.CreditCardPlanIndex, Currency = record.Currency, CurrencySelectedIndex = record.CurrencySelectedIndex, Debtor = record.Debtor, Description = record.Description, DueDate = record.DueDate, ExRate = record.ExRate, IBANNo = record.IBANNo, PaymentPlace = record.PaymentPlace, ProjectCode = record.ProjectCode, ProjectCodeIndex = record.ProjectCodeIndex, RDate = record.RDate, SerialNo = record.SerialNo, SpecCode = record.SpecCode, SpecCodeSelectedIndex = record.SpecCodeSelectedIndex, Amount = 0 })));

                                    }
                                    else
                                    {
                                        // The user declined to print; the navigation is the same
                                        // as after printing.
                                        await Navigation.PopAsync();
                                        this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Info, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                                        await ((Application.Current.Properties["AMP"] as NSMasterPage).Navigation.PushAsync(new pgCCCollection(new NSCollection() { CurrAcc = record.CurrAcc, VCurrAcc = currAcc, OID = Guid.NewGuid(), Type = enumCollectionType.CreditCard, ReceiptNumber = CollectionUtil.GetNewReceiptNo(), AccountNo = record.AccountNo, Bank = record.Bank, BankBranch = record.BankBranch, BankIndex = record.BankIndex, BankName = record.BankName, CreditCardPlan = record.CreditCardPlan, CreditCardPlanIndex = record.CreditCardPlanIndex, Currency = record.Currency, CurrencySelectedIndex = record.CurrencySelectedIndex, Debtor = record.Debtor, Description = record.Description, DueDate = record.DueDate, ExRate = record.ExRate, IBANNo = record.IBANNo, PaymentPlace = record.PaymentPlace, ProjectCode = record.ProjectCode, ProjectCodeIndex = record.ProjectCodeIndex, RDate = record.RDate, SerialNo = record.SerialNo, SpecCode = record.SpecCode, SpecCodeSelectedIndex = record.SpecCodeSelectedIndex, Amount = 0 })));

                                    }
                                }
                                else
                                {
                                    // Reached when P0686 is empty: the same pop, notification and
                                    // fresh page, without a print prompt.
                                    await Navigation.PopAsync();
                                    this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Info, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                                    await ((Application.Current.Properties["AMP"] as NSMasterPage).Navigation.PushAsync(new pgCCCollection(new NSCollection() { CurrAcc = record.CurrAcc, VCurrAcc = currAcc, OID = Guid.NewGuid(), Type = enumCollectionType.CreditCard, ReceiptNumber = CollectionUtil.GetNewReceiptNo(), AccountNo = record.AccountNo, Bank = record.Bank, BankBranch = record.BankBranch, BankIndex = record.BankIndex, BankName = record.BankName, CreditCardPlan = record.CreditCardPlan, CreditCardPlanIndex = record.CreditCardPlanIndex, Currency = record.Currency, CurrencySelectedIndex = record.CurrencySelectedIndex, Debtor = record.Debtor, Description = record.Description, DueDate = record.DueDate, ExRate = record.ExRate, IBANNo = record.IBANNo, PaymentPlace = record.PaymentPlace, ProjectCode = record.ProjectCode, ProjectCodeIndex = record.ProjectCodeIndex, RDate = record.RDate, SerialNo = record.SerialNo, SpecCode = record.SpecCode, SpecCodeSelectedIndex = record.SpecCodeSelectedIndex, Amount = 0 })));

                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception from BeforeSave, the save or the navigation is logged
                            // under CreditC with the account OID and shown as a failure notice;
                            // the page stays open.
                            AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, Core.Data.ODataService.enumMNo.CreditC, OID: this.currAcc.OID, message: "COLLECTION.Saving() => " + ex.Message);
                            this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Fail, Data = AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                        }
                    }
                    else
                    {
                        // A zero or negative amount is logged as a warning and the user is told;
                        // nothing is saved.
                        AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.CreditC, OID: this.currAcc.OID, message: "COLLECTION.Saving() => " + AppLocalization.MSG_AMOUNTZERO);
                        this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Warn, Data = AppLocalization.MSG_AMOUNTZERO });
                    }
                }) { Text = "KAYDET&YENİ", Priority = 2, Order = ToolbarItemOrder.Primary });

            }
            // The plain save button is added for every record, new or existing. It follows the
            // same steps as the save-and-new button but only pops the page afterwards.
            ToolbarItems.Add(new ToolbarItem("", null, async () =>
            {
                if (this.record.Amount > 0)
                {
                    try
                    {
                        if (await this.BeforeSave())
                        {

                            // Accounts with Manuel settlement that CollectionUtil.CheckHasCloser
                            // reports true for are sent to pgManuelClosure with the record, its
                            // OID as a string and the amount. The method returns here, so this
                            // page neither saves nor pops.
                            if (this.currAcc.AccountSettlementType == enumCurrAccSettlementType.Manuel && CollectionUtil.CheckHasCloser(this.currAcc.OID))
                            {
                                await Navigation.PushAsync(new pgManuelClosure(this.currAcc, this.record, this.record.OID.ToString(), this.record.Amount, false));
                                return;
                            }
                            // Saving happens only after BeforeSave has returned true and the
                            // manual closure branch did not apply.
                            AppVALVIVIO.odService.SaveCreditCCollection(this.record, this.currAcc);
                            // Same P0686 rule as in the save-and-new button: a non-empty value
                            // turns on the print prompt.
                            if (!String.IsNullOrEmpty(ParamHelper.GetStringParameterValue("P0686")))
                            {
                                if (await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.ASK_PRINT, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                                {
                                    try
                                    {
                                        // A print error is logged and shown, and the page is still
                                        // popped with the saving-complete notice.
                                        PrintHelper ph = new PrintHelper();
                                        ph.PrintCollection(this.record);
                                    }
                                    catch (Exception ex)
                                    {
                                        AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, Core.Data.ODataService.enumMNo.CreditC, OID: this.currAcc.OID, message: "COLLECTION.Saving() => " + ex.Message);
                                        this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Fail, Data = AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                                    }
                                    // After a successful save the page closes, whatever the print
                                    // result was.
                                    await Navigation.PopAsync();
                                    this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Info, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                                }
                                else
                                {
                                    // The user declined to print; the page closes the same way.
                                    await Navigation.PopAsync();
                                    this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Info, Data = AppLocalization.MSG_SAVINGCOMPLETE });

                                }
                            }
                            else
                            {
                                // No print parameter is set: the page closes straight after
                                // saving.
                                await Navigation.PopAsync();
                                this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Info, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from the save path are logged and shown; the page stays open so
                        // that the user can try again.
                        AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, Core.Data.ODataService.enumMNo.CreditC, OID: this.currAcc.OID, message: "COLLECTION.Saving() => " + ex.Message);
                        this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Fail, Data = AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                    }
                }
                else
                {
                    // Same zero-amount rule as the save-and-new button: log a warning and notify
                    // the user, with no save.
                    AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.CreditC, OID: this.currAcc.OID, message: "COLLECTION.Saving() => " + AppLocalization.MSG_AMOUNTZERO);
                    this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Warn, Data = AppLocalization.MSG_AMOUNTZERO });
                }
            })
            { Text = AppLocalization.BTN_SAVE, Priority = 1, Order = ToolbarItemOrder.Primary });
            // The picker lists load later on the main thread. The Task.Delay inside
            // PopulateSelectionItems makes sure the bindings below are set before any items are
            // added.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await PopulateSelectionItems();
            });



            // Entry.Text and Picker.SelectedIndex bind TwoWay by default, so user edits flow
            // straight into the record that BeforeSave reads.
            this.edtAmount.SetBinding(Entry.TextProperty, nameof(this.record.Amount));
            this.edtDescription.SetBinding(Entry.TextProperty, nameof(this.record.Description));
            this.edtReceiptNo.SetBinding(Entry.TextProperty, nameof(this.record.ReceiptNumber));
            // Picker bindings hold indexes, not codes; BeforeSave turns them into OIDs through the
            // matching lists.
            this.pkProject.SetBinding(Picker.SelectedIndexProperty, nameof(this.record.ProjectCodeIndex));
            this.pkSpec.SetBinding(Picker.SelectedIndexProperty, nameof(this.record.SpecCodeSelectedIndex));
            this.pkCreditPlan.SetBinding(Picker.SelectedIndexProperty, nameof(this.record.CreditCardPlanIndex));
        }
        /// <summary>
        /// Opens the amount keypad popup; the chosen value is written to record.Amount when the
        /// popup is dismissed.
        /// </summary>
        private void BtAmount_Clicked(object sender, EventArgs e)
        {
            var keypad = new Popups.ppKeypad(Popups.enumKeypadType.Amount);
            keypad.OnDismiss += (s, ev) =>
            {
                keypad.OnDismiss -= (sx, ex) =>
                {

                };
                // Assigned from keypad.value on each dismissal, so the value replaces any amount
                // already typed.
                this.record.Amount = keypad.value;
            };
            // Not awaited; the handler returns at once and the amount arrives later through
            // OnDismiss.
            Navigation.PushPopupAsync(keypad);
        }
        /// <summary>
        /// Validates the record before saving and returns false to stop the save. It first turns
        /// the three picker indexes into OIDs, then checks the required codes. For existing records
        /// it also runs the maturity and risk checks. Each false return has already logged a
        /// warning or shown an alert.
        /// </summary>
        async Task<bool> BeforeSave()
        {

            // The codes are cleared first, so an index of -1 (nothing selected) leaves the code
            // null instead of keeping an old value.
            this.record.ProjectCode = null;
            this.record.SpecCode = null;
            this.record.CreditCardPlan = null;
            // Index to OID through the list that filled the picker. For example, ProjectCodeIndex
            // 2 gives projectList[2].OID.
            if (this.record.ProjectCodeIndex != -1) this.record.ProjectCode = this.projectList[this.record.ProjectCodeIndex].OID;
            if (this.record.SpecCodeSelectedIndex != -1) this.record.SpecCode = this.specList[this.record.SpecCodeSelectedIndex].OID;
            if (this.record.CreditCardPlanIndex != -1) this.record.CreditCardPlan = this.creditCardPlanList[this.record.CreditCardPlanIndex].OID;
            // A project code counts as missing when it is null or -1, but missing blocks the save
            // only when PRM_PRJCODEMATURITY is true.
            if (this.record.ProjectCode == null || this.record.ProjectCode == -1)
            {

                if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_PRJCODEMATURITY))
                {
                    AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.CreditC, OID: this.currAcc.OID, message: "COLLECTION.Saving() => " + AppLocalization.MSG_PROJECTCODEEMPTY);
                    this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Warn, Data = AppLocalization.MSG_PROJECTCODEEMPTY });
                    return false;
                }
            }
            // A missing spec code blocks the save only when PRM_SPECODE1MATURITY is true.
            if (this.record.SpecCode == null)
            {
                if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE1MATURITY))
                {
                    AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.CreditC, OID: this.currAcc.OID, message: "COLLECTION.Saving() => " + AppLocalization.MSG_SPECCODE1EMPTY);
                    this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Warn, Data = AppLocalization.MSG_SPECCODE1EMPTY });
                    return false;
                }
            }
            // A credit card plan is always required, with no parameter to turn this check off.
            if (this.record.CreditCardPlan == null)
            {
                AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.CreditC, OID: this.currAcc.OID, message: "COLLECTION.Saving() => " + AppLocalization.MSG_CREDITCARDPLANSELECTED);
                this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Warn, Data = AppLocalization.MSG_CREDITCARDPLANSELECTED });
                return false;
            }
            // The maturity and risk checks run only when parameter P0562 is true and the record is
            // not new; new records skip straight to true.
            if (ParamHelper.GetBoolParameterValue("P0562") && !this.record.IsNew)
            {
                // The checks apply only when the account's sales order total plus sales total is
                // above 0.
                if ((AppVALVIVIO.odService.GetCurrAccSalesOrderTotals(this.record.CurrAcc.OID) + AppVALVIVIO.odService.GetCurrAccSalesTotals(this.record.CurrAcc.OID)) > 0)
                {

                    // RiskActionOnSalesOrder decides how a maturity warning is handled; None skips
                    // the maturity check entirely.
                    if (this.record.CurrAcc.RiskActionOnSalesOrder != enumRiskAction.None)
                    {
                        // GetMaturity gets both the old and new amounts of the record, so an edit
                        // is judged against what it changes.
                        var mk = this.record.CurrAcc.GetMaturity(enumSlipType.SalesOrder, this.record.OldAmount, this.record.Amount);
                        if (mk.IsWarn)
                        {
                            string warn = AppLocalization.WARN_MATURITYEXCEEDED;
                            // The default message is built from the maturity amount with the LCRNC
                            // suffix, the average day count and the document count, followed by
                            // the required minimum collection.
                            string lmsg = string.Format(warn, string.Format("{0:#,##0.00#}", mk.MaturityAmount) + Application.Current.Properties["LCRNC"]?.ToString() + " / " + mk.AvgMaturityDay + "gün (" + mk.DocCount + " belge)", string.Format("{0:#,##0.00#}{1}", mk.RequiredMinCollection, Application.Current.Properties["LCRNC"]));
                            // When IsAvg is false, the shorter WARN_MATURITYEXCEEDED2 message
                            // replaces it and shows only the required minimum and the document
                            // count.
                            if (!mk.IsAvg)
                            {
                                lmsg = string.Format(AppLocalization.WARN_MATURITYEXCEEDED2, string.Format("{0:#,##0.00#}{1} ({2} belge)", mk.RequiredMinCollection, Application.Current.Properties["LCRNC"], mk.DocCount));
                            }
                            // WarnUser logs the message and lets the user choose whether to
                            // continue; Cancel stops the save.
                            if (this.record.CurrAcc.RiskActionOnSalesOrder == enumRiskAction.WarnUser)
                            {
                                AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.OrderSlip, OID: this.record.CurrAcc.OID, message: lmsg);
                                if (!await DisplayAlert(AppLocalization.LBL_WARN, lmsg, AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL))
                                {
                                    return false;
                                }
                            }
                            else if (this.record.CurrAcc.RiskActionOnSalesOrder == enumRiskAction.Block)
                            {
                                // Block logs the message, shows an alert with only a close button
                                // and always stops the save.
                                AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.CashC, OID: this.record.CurrAcc.OID, message: lmsg);
                                DisplayAlert(AppLocalization.LBL_WARN, lmsg, AppLocalization.LBL_CLOSE);
                                return false;
                            }
                        }
                    }

                    // A separate risk check from NSProductSlip runs afterwards. It applies only
                    // when the action is not None and the RiskAmount is above 0.
                    var riskinfo = NSProductSlip.IsCollectionRisk(this.record.CurrAcc, this.record);
                    if (riskinfo.RiskAction != enumRiskAction.None && riskinfo.RiskAmount > 0)
                    {
                        if (riskinfo.RiskAction == enumRiskAction.WarnUser)
                        {
                            // WarnUser asks with the risk total and risk amount; if the user
                            // declines, the message is logged and a save error notice is shown.
                            if (!await DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.ASK_RISKEXCEEDED, string.Format("{0:#,##0.00#}", riskinfo.RiskTotal), string.Format("{0:#,##0.00#}", riskinfo.RiskAmount)), AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL))
                            {
                                AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.OrderSlip, OID: this.record.CurrAcc.OID, message: string.Format(AppLocalization.ASK_RISKEXCEEDED, string.Format("{0:#,##0.00#}", riskinfo.RiskTotal), string.Format("{0:#,##0.00#}", riskinfo.RiskAmount)));
                                this.OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Warn, Data = AppLocalization.MSG_ERRWHLSAVE });
                                return false;
                            }
                        }
                        else if (riskinfo.RiskAction == enumRiskAction.Block)
                        {
                            // Block logs and shows the risk message and always returns false.
                            AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Warn, Core.Data.ODataService.enumMNo.OrderSlip, OID: this.record.CurrAcc.OID, message: string.Format(AppLocalization.WARN_RISKEXCEEDED, string.Format("{0:#,##0.00#}", riskinfo.RiskTotal), string.Format("{0:#,##0.00#}", riskinfo.RiskAmount)));
                            DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.WARN_RISKEXCEEDED, string.Format("{0:#,##0.00#}", riskinfo.RiskTotal), string.Format("{0:#,##0.00#}", riskinfo.RiskAmount)), AppLocalization.LBL_CLOSE);
                            return false;
                        }
                    }
                }
            }
            // Reached when every enabled check has passed.
            return true;
        }
        /// <summary>
        /// Each time the page reappears, it checks the TMPCOLLOK application property. When the
        /// value is "Y", the flag is cleared and this page is popped.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The flag is cleared before popping, so the pop happens once rather than on every
            // later appearance.
            if (Convert.ToString(Application.Current.Properties["TMPCOLLOK"]) == "Y")
            {
                Application.Current.Properties["TMPCOLLOK"] = "";
                this.Navigation.PopAsync();
            }

        }
        /// <summary>
        /// Loads the spec codes, project codes and credit card plans, fills the pickers in list
        /// order and sets the record's indexes from the codes it already holds.
        /// </summary>
        private async Task PopulateSelectionItems()
        {

            // Forces the method to yield before touching the pickers, so the constructor finishes
            // and the bindings exist first.
            await Task.Delay(TimeSpan.FromMilliseconds(10)); ;
            // Only the spec and project pickers are cleared before they are refilled.
            this.pkSpec.Items.Clear();
            this.pkProject.Items.Clear();
            // Each list replaces the field wholesale; later index lookups in BeforeSave use these
            // new lists.
            this.specList = AppVALVIVIO.odService.GetSpecCodes(Core.Data.enumSpecCodeType.tyARAP);
            this.projectList = AppVALVIVIO.odService.GetProjectCodes();
            this.creditCardPlanList = AppVALVIVIO.odService.GetCreditCardPlans();
            // The plan index is set before the plan items are added; it is changed only when the
            // stored plan OID is found in the list.
            if (this.record.CreditCardPlan != null)
            {
                var tmpidx = this.creditCardPlanList.FindIndex(o => o.OID == this.record.CreditCardPlan);
                if (tmpidx != -1)
                {
                    this.record.CreditCardPlanIndex = tmpidx;
                }
            }
            // Items are added in list order, which keeps picker row i matched to list element i.
            foreach (var o in this.specList)
            {
                this.pkSpec.Items.Add(o.Name);
            }
            foreach (var o in this.projectList)
            {
                this.pkProject.Items.Add(o.Name);
            }
            foreach (var o in this.creditCardPlanList)
            {
                this.pkCreditPlan.Items.Add(o.Name);
            }
            // FindIndex returns -1 when the stored code is not in the list, and BeforeSave treats
            // -1 as nothing selected.
            if (this.record.SpecCode != null)
            {
                this.record.SpecCodeSelectedIndex = this.specList.FindIndex(x => x.OID == this.record.SpecCode.Value);

            }
            // Same lookup for the project code; a code missing from the list gives -1.
            if (this.record.ProjectCode != null)
            {
                this.record.ProjectCodeIndex = this.projectList.FindIndex(x => x.OID == this.record.ProjectCode.Value);
            }

        }

        /// <summary>
        /// Passes the notice to the running NSApplication, which displays it; every warning and
        /// failure on this page goes through here.
        /// </summary>
        public void OnNotify(mobileNSCoreLib.Objects.NSNotify data)
        {
            ((Application.Current as mobileNSCoreLib.NSApplication)).OnNotify(data);
        }
        /// <summary>
        /// Empty body, so a refresh request leaves the page as it is.
        /// </summary>
        public void RefreshPage()
        {

        }

    }
}
