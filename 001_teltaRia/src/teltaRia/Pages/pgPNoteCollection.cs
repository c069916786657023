/*
 * Builds the page for entering a PNote collection for one current account: a form bound to the
 * NSCollection passed in, plus cards showing the account balance and the totals of unsent
 * collections and slips read from the local database. Spec and project code lists load in the
 * background into lists whose order matches the picker items, which BeforeSave uses to turn
 * selected indexes back into code ids. Both toolbar actions need an amount above zero and a true
 * result from BeforeSave's parameter-driven checks. They then either hand off to pgManuelClosure,
 * or save through odService, optionally print, and pop the page; the save-and-new action also
 * pushes a fresh page prefilled from the saved record. Failures are written to odService's system
 * log and shown through the application-level OnNotify.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Helpers;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using teltaRia.Core;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    /// <summary>
    /// Implements INSPage through OnNotify and RefreshPage; one instance edits the single
    /// NSCollection handed to its constructor, which is also the binding context of every input.
    /// </summary>
    public class pgPNoteCollection : ContentPage, INSPage
    {
        #region "Constructors"
        /// <summary>
        /// The source record must carry a CurrAcc, since ConstructUI reads its code, name and
        /// settlement type straight away; the whole layout, toolbar and bindings are built here,
        /// before the page is shown.
        /// </summary>
        public pgPNoteCollection(NSCollection source)
        {
            record = source;
            ConstructUI();
        }
        #endregion

        #region "Fields"
        /// <summary>
        /// Of these controls, only the two pickers are touched outside ConstructUI, by
        /// PopulateSelectionItems; the entries are read back only through their bindings to record.
        /// </summary>
        private Entry edtAmount;
        private Entry edtDescription;
        private Entry edtReceiptNo;
        private Picker pkSpec;
        private Picker pkProject;
        /// <summary>
        /// The object being edited: the toolbar handlers save it, and BeforeSave rewrites its
        /// ProjectCode and SpecCode just before each save.
        /// </summary>
        private NSCollection record;
        /// <summary>
        /// Taken from record.CurrAcc once in ConstructUI; used for the settlement-type checks, the
        /// save call and as the account id on every log entry.
        /// </summary>
        private NSCurrAcc currAcc;
        #endregion

        #region "Properties"
        /// <summary>
        /// Hold the id/name pairs behind pkSpec and pkProject in the same order as the picker
        /// items, so a selected index i maps to list[i].OID; both start empty and are replaced once
        /// PopulateSelectionItems finishes.
        /// </summary>
        private List<npIDName> specList = new List<npIDName>();
        private List<npIDName> projectList = new List<npIDName>();
        #endregion

        #region "Methods"
        private void ConstructUI()
        {
            Title = AppLocalization.BTN_PNOTECOLLECTION;
            this.Icon = null;
            // currAcc must be set here, before the balance lookup below passes it to
            // GetCurrAccBalance.
            currAcc = record.CurrAcc;
            // With the binding context set first, the SetBinding calls at the end of this method
            // attach to record as soon as they are made.
            BindingContext = this.record;

            edtAmount = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Numeric };
            Button btAmount = new Button() { Style = Styles.EntryKeypadButtonStyle };
            btAmount.Clicked += BtAmount_Clicked;
            // A Grid with no row or column definitions puts both children in the same cell, so the
            // keypad button is laid over the amount entry; tapping it opens the keypad popup
            // through BtAmount_Clicked.
            var stAmount = new Grid() { Padding = new Thickness(0, 0, 0, 0), Children = { edtAmount, btAmount } };
           

            // Called synchronously while the page is built; only the element at index 2 of the
            // returned array is shown, in the green balance card.
            double[] CurrAccBalance = AppVALVIVIO.odService.GetCurrAccBalance(currAcc);

            edtDescription = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            edtReceiptNo = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            pkSpec = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand };
            pkProject = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand };
            DatePicker pkDate = new DatePicker { HorizontalOptions = LayoutOptions.FillAndExpand };
            Entry edtPaymentPlace = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            Entry edtAccount = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            Entry edtIBAN = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            Entry edtDebtor = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            Switch IsEndorsement = new Switch();
            // Shows the account as code and name joined by a comma, e.g. code 100 and name Store
            // give "100,Store".
            Label lblName = new Label { Text = record.CurrAcc.Code + "," + record.CurrAcc.Name , FontAttributes = FontAttributes.Bold, };

            // These four totals come from local rows not yet sent (IsSend = 0) and decide which
            // rows of the frCurr card are visible; each starts at zero, so a type with no rows
            // stays hidden.
            double CheckBalance = 0;
            double CreditCardBalance = 0;
            double EBankBalance = 0;
            double CashRegisterBalance = 0;
            // Groups unsent collections by CType and sums Amount * ExRate, so each row gives one
            // type's total weighted by its rate; e.g. two cash rows of 50 at rate 1 and 10 at rate
            // 3 give a Cash total of 80.
            using (IDbQuery que = AppVALVIVIO.dbService.database.CreateQuery($"select CType, SUM(Amount * ExRate) as TotalAmount from ECollection where IsSend = 0 group by CType"))
            {
                while (que.Read())
                {
                    // A null sum is skipped so the casts to double below never see a null; each
                    // non-null row adds to at most one total, and a CType matching none of the
                    // checks adds to none.
                    if (que.GetValueDouble(1) != null)
                    {
                        if (Convert.ToInt32(que.GetValueInt32(0)) == (int)enumCollectionType.Cash)
                            CashRegisterBalance += (double)que.GetValueDouble(1);

                        if (Convert.ToInt32(que.GetValueInt32(0)) == (int)enumCollectionType.CreditCard)
                            CreditCardBalance += (double)que.GetValueDouble(1);

                        // Check and PNote rows both feed CheckBalance, which is why the matching
                        // row is labelled with both names; e.g. Check 100 and PNote 40 show as
                        // 140.
                        if (Convert.ToInt32(que.GetValueInt32(0)) == (int)enumCollectionType.Check || Convert.ToInt32(que.GetValueInt32(0)) == (int)enumCollectionType.PNote)
                            CheckBalance += (double)que.GetValueDouble(1);

                        if (Convert.ToInt32(que.GetValueInt32(0)) == (int)enumCollectionType.EBank)
                            EBankBalance += (double)que.GetValueDouble(1);
                    }
                }
            }

            // Adds unsent, non-cancelled EProductSlip rows with Type 10 and PaymentMethod 0 to the
            // cash total. SUM over no rows still returns one row holding null, so the null check
            // leaves the cash total unchanged in that case.
            using (IDbQuery que = AppVALVIVIO.dbService.database.CreateQuery($"select SUM(GrandTotal) as TotalAmount from EProductSlip where IsSend = 0 and Type = 10 and IsCanceled = 0 and PaymentMethod = 0"))
            {

                if (que.Read())
                {
                    if (que.GetValueDouble(0) != null)
                        CashRegisterBalance += (double)que.GetValueDouble(0);
                }
            }

            // Each amount row is visible only when its total is above zero, so zero or negative
            // totals hide the row while the heading stays. Amounts use the pattern #,##0.00#, so
            // 1234.5 renders as 1,234.50 and 1234.5678 as 1,234.568 under a culture with those
            // separators. The value stored under LCRNC in the application properties follows each
            // amount, and reading it with the indexer requires that key to exist.
            Frame frCurr = new Frame { Margin = new Thickness(10, 6, 10, 6), BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Colors.LightGray,
     Content = new StackLayout { Padding = new Thickness(8, 8, 8, 8), Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Colors.LightGray, Spacing = 20,
                    Children = {
                      new Label(){ Text = AppLocalization.MSG_VISITCOLLECTION, HorizontalOptions = LayoutOptions.FillAndExpand, TextColor = Color.Black, FontAttributes = FontAttributes.Italic },
                      new StackLayout(){ Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = CashRegisterBalance > 0, Children =
                        {
                           new Label(){ Text = AppLocalization.LBL_CASH.ToUpper(), HorizontalOptions = LayoutOptions.Start, TextColor = Color.Black, FontAttributes = FontAttributes.Bold},
                           new Label(){ Text = String.Format("{0:#,##0.00#}{1}", CashRegisterBalance, Application.Current.Properties["LCRNC"]), HorizontalOptions = LayoutOptions.EndAndExpand, TextColor = Color.Black, FontAttributes = FontAttributes.Bold, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium) }
                        }
                      },
                      new StackLayout(){ Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = CreditCardBalance > 0, Children =
                        {
                           new Label(){ Text = AppLocalization.LBL_CREDITC.ToUpper(), HorizontalOptions = LayoutOptions.Start, TextColor = Color.Black, FontAttributes = FontAttributes.Bold},
                           new Label(){ Text = String.Format("{0:#,##0.00#}{1}", CreditCardBalance, Application.Current.Properties["LCRNC"]), HorizontalOptions = LayoutOptions.EndAndExpand, TextColor = Color.Black, FontAttributes = FontAttributes.Bold, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium) }
                        }
                      },
                      new StackLayout(){ Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = CheckBalance > 0, Children =
                        {
                           new Label(){ Text = AppLocalization.LBL_CHECK.ToUpper() + "/" + AppLocalization.LBL_PNOTE.ToUpper(), HorizontalOptions = LayoutOptions.Start, TextColor = Color.Black, FontAttributes = FontAttributes.Bold},
                           new Label(){ Text = String.Format("{0:#,##0.00#}{1}", CheckBalance, Application.Current.Properties["LCRNC"]), HorizontalOptions = LayoutOptions.EndAndExpand, TextColor = Color.Black, FontAttributes = FontAttributes.Bold, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium) }
                        }
                      },
                      new StackLayout(){ Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = EBankBalance > 0, Children =
                        {
                           new Label(){ Text = "BANKA", HorizontalOptions = LayoutOptions.Start, TextColor = Color.Black, FontAttributes = FontAttributes.Bold},
                           new Label(){ Text = String.Format("{0:#,##0.00#}{1}", EBankBalance, Application.Current.Properties["LCRNC"]), HorizontalOptions = LayoutOptions.EndAndExpand, TextColor = Color.Black, FontAttributes = FontAttributes.Bold, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium) }
                        }
                      }
                    }
                }
            };

            // From top to bottom the page holds the account name card, the note detail inputs, the
            // spec and project pickers, and then the green card with the account balance and the
            // frCurr totals nested inside it.
            ScrollView scrollView = new ScrollView
            {
                Content = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    BackgroundColor = Colors.HavyLightGrey,
                    Children =
                    {
                        new Frame { Margin = new Thickness(10, 6, 10, 6), BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow,
                          Content = new StackLayout { Padding = new Thickness(8, 8, 8, 8), Orientation = StackOrientation.Vertical, BackgroundColor = Color.White, Children = { lblName } }
                        },
                       new Frame { Margin = new Thickness(10, 6, 10, 6), BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow,
                          Content = new StackLayout { Padding = new Thickness(8, 8, 8, 8), Orientation = StackOrientation.Vertical, BackgroundColor = Color.White, Children = { 
                             new StackLayout(){ Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_RECEIPTNO.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, edtReceiptNo  },},
                             new StackLayout(){ Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_DESCRIPTION.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, edtDescription  },},
                             new StackLayout(){ Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_DUEDATE.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, pkDate  },},
                             new StackLayout(){ Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_PLACEOFPAYMENT.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, edtPaymentPlace  },},
                             new StackLayout(){ Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_ACCOUNTNO.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, edtAccount  },},
                             new StackLayout(){ Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_IBANNO.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, edtIBAN  },},
                             new StackLayout(){ Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_DEBTOR.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, edtDebtor  },},
                             new StackLayout(){ Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_AMOUNT.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, stAmount  },},
                             new StackLayout(){ Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_ENDORSEMENT.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, IsEndorsement  },}
                          }}
                        },
                       new Frame { Margin = new Thickness(10, 6, 10, 6), BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow,
                          Content = new StackLayout { Padding = new Thickness(8, 8, 8, 8), Orientation = StackOrientation.Vertical, BackgroundColor = Color.White, Children = {
                             new StackLayout(){ Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_SPECCODE.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, pkSpec  },},
                             new StackLayout(){ Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_PROJECTCODE.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, pkProject  },}
                          }}
                        },
                       new Frame { Margin = new Thickness(10, 6, 10, 6), BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.FromHex("#81C784"),
     Content = new StackLayout { Padding = new Thickness(8, 8, 8, 8), Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.FromHex("#81C784"), Spacing = 20,
                    Children = {
                      new StackLayout(){ Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, Children = { new Label() { Text = AppLocalization.LBL_BALANCE.ToUpper(), HorizontalOptions = LayoutOptions.Start, TextColor = Color.Black, FontAttributes = FontAttributes.Bold }, new Label() { Text = String.Format("{0:#,##0.00#}{1}", CurrAccBalance[2], Application.Current.Properties["LCRNC"]), HorizontalOptions = LayoutOptions.EndAndExpand, TextColor = Color.Black, FontAttributes = FontAttributes.Bold, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Large) } },},
                      frCurr
                    }
                    }
                  }
                    }
                }
            };
            Content = scrollView;

            // The save-and-new action is offered only for a new record whose account is not on
            // Manuel settlement; the plain save below is added in every case.
            if (record.IsNew && currAcc.AccountSettlementType != enumCurrAccSettlementType.Manuel)
            {
                // Follows the same flow as the plain save handler, except that after this page is
                // popped a fresh page for the same account is pushed.
                ToolbarItems.Add(new ToolbarItem("", null, async () =>
                {
                    // An amount not above zero never reaches BeforeSave; it is logged as a warning
                    // and reported, and the page stays open.
                    if (record.Amount > 0)
                    {
                        try
                        {
                            // A false result means BeforeSave has already shown the user why,
                            // through a notification or an alert, so nothing more happens here.
                            if (await BeforeSave())
                            {
                                if (currAcc.AccountSettlementType == enumCurrAccSettlementType.Manuel && CollectionUtil.CheckHasCloser(currAcc.OID)) //Manuel ödeme tipi için kapama var ise açık kalemlerle eşleştir
                                {
                                    await Navigation.PushAsync(new pgManuelClosure(currAcc, record, record.OID.ToString(), (double)record.Amount, false));
                                    return;
                                }

                                // The record is saved before any print prompt, so a later print
                                // failure does not undo the save.
                                AppVALVIVIO.odService.SavePNoteCollection(record, currAcc);

                                // The print prompt appears only when parameter P0686 holds a
                                // non-empty string; otherwise the page closes straight after
                                // saving.
                                if (!string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("P0686")))
                                {
                                    if (await this.DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.ASK_PRINT, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                                    {
                                        // A print failure is logged and reported, but the flow
                                        // still goes on to close this page and report the save as
                                        // complete.
                                        try
                                        {
                                            PrintHelper printHelper = new PrintHelper();
                                            printHelper.PrintCollection(record);
                                        }
                                        catch (Exception ex)
                                        {
                                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.PNote, currAcc.OID, "COLLECTION.Saving() => " + ex.Message);
                                            OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                                        }
                                        // This page is popped first. The new page is then pushed
                                        // on the navigation of the NSMasterPage stored under AMP
                                        // in the application properties, not on this page's own
                                        // navigation. Its NSCollection copies the saved record's
                                        // account, bank, currency, code, date and other header
                                        // fields, gets a new OID and a receipt number from
                                        // CollectionUtil.GetNewReceiptNo, and starts with Amount
                                        // 0.
                                        await Navigation.PopAsync();
                                        OnNotify(new NSNotify() { Type = enumNotifyType.Info, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                                        await(Application.Current.Properties["AMP"] as NSMasterPage).Navigation.PushAsync(new pgPNoteCollection(new NSCollection { CurrAcc = record.CurrAcc, VCurrAcc = currAcc, OID = Guid.NewGuid(), Type = enumCollectionType.PNote, ReceiptNumber = CollectionUtil.GetNewReceiptNo(), AccountNo = record.AccountNo, Bank = record.Bank, BankBranch = record.BankBranch, BankIndex = record.BankIndex, BankName = record.BankName, CreditCardPlan = record.CreditCardPlan, CreditCardPlanIndex = record.CreditCardPlanIndex, Currency = record.Currency, CurrencySelectedIndex = record.CurrencySelectedIndex, Debtor = record.Debtor, Description = record.Description, DueDate = record.DueDate, ExRate = record.ExRate, IBANNo = record.IBANNo, PaymentPlace = record.PaymentPlace, ProjectCode = record.ProjectCode, ProjectCodeIndex = record.ProjectCodeIndex, RDate = record.RDate, SerialNo = record.SerialNo, SpecCode = record.SpecCode, SpecCodeSelectedIndex = record.SpecCodeSelectedIndex, Amount = 0 }));
                                    }
                                    else
                                    {
                                        // Declining the print prompt ends the same way as
                                        // printing: pop, report completion, push the new page.
                                        await Navigation.PopAsync();
                                        OnNotify(new NSNotify() { Type = enumNotifyType.Info, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                                        await(Application.Current.Properties["AMP"] as NSMasterPage).Navigation.PushAsync(new pgPNoteCollection(new NSCollection { CurrAcc = record.CurrAcc, VCurrAcc = currAcc, OID = Guid.NewGuid(), Type = enumCollectionType.PNote, ReceiptNumber = CollectionUtil.GetNewReceiptNo(), AccountNo = record.AccountNo, Bank = record.Bank, BankBranch = record.BankBranch, BankIndex = record.BankIndex, BankName = record.BankName, CreditCardPlan = record.CreditCardPlan, CreditCardPlanIndex = record.CreditCardPlanIndex, Currency = record.Currency, CurrencySelectedIndex = record.CurrencySelectedIndex, Debtor = record.Debtor, Description = record.Description, DueDate = record.DueDate, ExRate = record.ExRate, IBANNo = record.IBANNo, PaymentPlace = record.PaymentPlace, ProjectCode = record.ProjectCode, ProjectCodeIndex = record.ProjectCodeIndex, RDate = record.RDate, SerialNo = record.SerialNo, SpecCode = record.SpecCode, SpecCodeSelectedIndex = record.SpecCodeSelectedIndex, Amount = 0 }));
                                    }
                                }
                                else
                                {
                                    // Without a print parameter the same pop, notify and push
                                    // sequence runs right after saving.
                                    await Navigation.PopAsync();
                                    OnNotify(new NSNotify() { Type = enumNotifyType.Info, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                                    await(Application.Current.Properties["AMP"] as NSMasterPage).Navigation.PushAsync(new pgPNoteCollection(new NSCollection { CurrAcc = record.CurrAcc, VCurrAcc = currAcc, OID = Guid.NewGuid(), Type = enumCollectionType.PNote, ReceiptNumber = CollectionUtil.GetNewReceiptNo(), AccountNo = record.AccountNo, Bank = record.Bank, BankBranch = record.BankBranch, BankIndex = record.BankIndex, BankName = record.BankName, CreditCardPlan = record.CreditCardPlan, CreditCardPlanIndex = record.CreditCardPlanIndex, Currency = record.Currency, CurrencySelectedIndex = record.CurrencySelectedIndex, Debtor = record.Debtor, Description = record.Description, DueDate = record.DueDate, ExRate = record.ExRate, IBANNo = record.IBANNo, PaymentPlace = record.PaymentPlace, ProjectCode = record.ProjectCode, ProjectCodeIndex = record.ProjectCodeIndex, RDate = record.RDate, SerialNo = record.SerialNo, SpecCode = record.SpecCode, SpecCodeSelectedIndex = record.SpecCodeSelectedIndex, Amount = 0 }));
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception from BeforeSave, the save or navigation is logged with
                            // the account id and shown. If it happens before the pop, the page
                            // stays open with its values so the user can try again.
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.PNote, currAcc.OID, "COLLECTION.Saving(PN) => " + ex.Message);
                            OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                        }
                    }
                    else
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.PNote, currAcc.OID, "COLLECTION.Saving(PN) => " + AppLocalization.MSG_AMOUNTZERO);
                        OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_AMOUNTZERO });
                    }

                }) { Text = "KAYDET&YENİ", Priority = 2, Order = ToolbarItemOrder.Secondary });

            }

            // Plain save: the same amount check, BeforeSave and save path as the save-and-new
            // action, but it only closes the page afterwards.
            ToolbarItems.Add(new ToolbarItem("", null, async () =>
            {
                if (record.Amount > 0)
                {
                    try
                    {
                        if (await BeforeSave())
                        {
                            // When this branch is taken, pgManuelClosure receives the record, its
                            // OID as text and the amount, and this handler returns without calling
                            // SavePNoteCollection.
                            if (currAcc.AccountSettlementType == enumCurrAccSettlementType.Manuel && CollectionUtil.CheckHasCloser(currAcc.OID)) //Manuel ödeme tipi için kapama var ise açık kalemlerle eşleştir
                            {
                                await Navigation.PushAsync(new pgManuelClosure(currAcc, record, record.OID.ToString(), (double)record.Amount, false));
                                return;
                            }

                            // Runs only after BeforeSave has mapped the picker indexes to
                            // ProjectCode and SpecCode on record.
                            AppVALVIVIO.odService.SavePNoteCollection(record, currAcc);

                            if (!string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("P0686")))
                            {
                                if (await this.DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.ASK_PRINT, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                                {
                                    try
                                    {
                                        PrintHelper printHelper = new PrintHelper();
                                        printHelper.PrintCollection(record);
                                    }
                                    catch (Exception ex)
                                    {
                                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.PNote, currAcc.OID, "COLLECTION.Saving() => " + ex.Message);
                                        OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                                    }
                                    // Reached whether printing succeeded or failed.
                                    await Navigation.PopAsync();
                                    OnNotify(new NSNotify() { Type = enumNotifyType.Info, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                                }
                                else
                                {
                                    await Navigation.PopAsync();
                                    OnNotify(new NSNotify() { Type = enumNotifyType.Info, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                                }
                            }
                            else
                            {
                                await Navigation.PopAsync();
                                OnNotify(new NSNotify() { Type = enumNotifyType.Info, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.PNote, currAcc.OID, "COLLECTION.Saving(PN) => " + ex.Message);
                        OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                    }
                }
                else
                {
                    // Same zero-amount handling as the save-and-new action: a warning log entry
                    // and notification, with no save attempt.
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.PNote, currAcc.OID, "COLLECTION.Saving(PN) => " + AppLocalization.MSG_AMOUNTZERO);
                    OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_AMOUNTZERO });
                }

            })
            { Text = AppLocalization.BTN_SAVE, Priority = 1, Order = ToolbarItemOrder.Secondary });

           // The lookups run on a pool thread and the constructor does not wait for them, so the
           // pickers start empty and fill in after the page is built.
           _ = Task.Run(async () => { await PopulateSelectionItems(); });

            // Each binding targets a property of record; record.Amount is also written directly by
            // the keypad popup.
            edtAmount.SetBinding(Entry.TextProperty, "Amount");
            edtDescription.SetBinding(Entry.TextProperty, "Description");
            edtReceiptNo.SetBinding(Entry.TextProperty, "ReceiptNumber");
            // The picker bindings carry indexes, not ids; BeforeSave turns ProjectCodeIndex and
            // SpecCodeSelectedIndex into ProjectCode and SpecCode using the lists filled by
            // PopulateSelectionItems.
            pkProject.SetBinding(Picker.SelectedIndexProperty, "ProjectCodeIndex");
            pkSpec.SetBinding(Picker.SelectedIndexProperty, "SpecCodeSelectedIndex");
            edtAccount.SetBinding(Entry.TextProperty, "AccountNo");
            edtPaymentPlace.SetBinding(Entry.TextProperty, "PaymentPlace");
            edtIBAN.SetBinding(Entry.TextProperty, "IBANNo");
            edtDebtor.SetBinding(Entry.TextProperty, "Debtor");
            pkDate.SetBinding(DatePicker.DateProperty, "DueDate");
            IsEndorsement.SetBinding(Switch.IsToggledProperty, "IsEnd");
        }

        /// <summary>
        /// Opens the amount keypad as a popup; when it is dismissed, keypad.value is written to
        /// record.Amount.
        /// </summary>
        private void BtAmount_Clicked(object sender, EventArgs e)
        {
            ppKeypad keypad = new ppKeypad(enumKeypadType.Amount);
            keypad.OnDismiss += (s, ev) =>
            {
                keypad.OnDismiss -= (sx, ex) => { };
                this.record.Amount = keypad.value;
            };
            Navigation.PushPopupAsync(keypad);
        }

        /// <summary>
        /// Runs every check that can stop a save and returns false after informing the user, or
        /// true when the save may go ahead. It also writes ProjectCode and SpecCode on record, so
        /// it has to run right before saving.
        /// </summary>
        private async Task<bool> BeforeSave()
        {
            // Both codes are cleared first so that a selection removed since the last attempt
            // leaves no old id behind; an index of -1 leaves the code null.
            record.ProjectCode = null;
            record.SpecCode = null;

            if (record.ProjectCodeIndex != -1)
            {
                // The index must lie inside the list loaded by PopulateSelectionItems; e.g.
                // ProjectCodeIndex 2 takes the OID of the third project entry.
                record.ProjectCode = projectList[record.ProjectCodeIndex].OID;
            }
            if (record.SpecCodeSelectedIndex != -1)
            {
                record.SpecCode = specList[record.SpecCodeSelectedIndex].OID;
            }

            // An OID of -1 counts the same as no project; an empty project blocks the save only
            // when the PRM_PRJCODEMATURITY parameter is true.
            if (record.ProjectCode == null || record.ProjectCode == -1)
            {
                if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_PRJCODEMATURITY))
                {
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.PNote, currAcc.OID, "COLLECTION.Saving(PN) => " + AppLocalization.MSG_PROJECTCODEEMPTY);
                    OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_PROJECTCODEEMPTY });
                    return false;
                }
            }
            // The spec code has no -1 case; an empty spec blocks the save only when
            // PRM_SPECODE1MATURITY is true.
            if (record.SpecCode == null)
            {
                if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE1MATURITY))
                {
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.PNote, currAcc.OID, "COLLECTION.Saving(PN) => " + AppLocalization.MSG_SPECCODE1EMPTY);
                    OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_SPECCODE1EMPTY });
                    return false;
                }
            }

            // The maturity and risk checks below run only when parameter P0562 is true, only for
            // records that are not new, and only when the account's sales order and sales totals
            // together exceed zero.
            if (ParamHelper.GetBoolParameterValue("P0562"))
            {
                if (!record.IsNew) // hareket ilk eklendiği gibi değilse.
                {
                    if (AppVALVIVIO.odService.GetCurrAccSalesOrderTotals(record.CurrAcc.OID) + AppVALVIVIO.odService.GetCurrAccSalesTotals(record.CurrAcc.OID) > 0)
                    {
                        if (record.CurrAcc.RiskActionOnSalesOrder != enumRiskAction.None)
                        {
                            // GetMaturity gets the record's old and new amounts, and its result
                            // decides whether to warn and which message template to use.
                            CurrAccMaturityValues mvals = record.CurrAcc.GetMaturity(enumSlipType.SalesOrder, record.OldAmount, record.Amount);

                            if (mvals.IsWarn == true)
                            {
                                // The first template reports the maturity amount, the average days
                                // and the document count along with the required minimum
                                // collection. When IsAvg is false, the shorter second template,
                                // with only the required minimum and the document count, replaces
                                // it.
                                string message = string.Format(AppLocalization.WARN_MATURITYEXCEEDED, $"{mvals.MaturityAmount:#,##0.00#}" + Application.Current.Properties["LCRNC"] + " / " + mvals.AvgMaturityDay + "gün (" + mvals.DocCount + " belge)", $"{mvals.RequiredMinCollection:#,##0.00#}" + Application.Current.Properties["LCRNC"]);

                                if (mvals.IsAvg == false)
                                {
                                    message = string.Format(AppLocalization.WARN_MATURITYEXCEEDED2, $"{mvals.RequiredMinCollection:#,##0.00#}" + Application.Current.Properties["LCRNC"] + " (" + mvals.DocCount + " belge)");
                                }

                                // WarnUser logs the message first and lets the user continue or
                                // cancel; Block logs, shows the message and always refuses the
                                // save. Any other action moves on to the risk check.
                                if (record.CurrAcc.RiskActionOnSalesOrder == enumRiskAction.WarnUser)
                                {
                                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.OrderSlip, record.CurrAcc.OID, message);
                                    if (!await DisplayAlert(AppLocalization.LBL_WARN, message, AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL))
                                    {
                                        return false;
                                    }
                                }
                                else if (record.CurrAcc.RiskActionOnSalesOrder == enumRiskAction.Block)
                                {
                                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.CashC, record.CurrAcc.OID, message);
                                    this.DisplayAlert(AppLocalization.LBL_WARN, message, AppLocalization.LBL_CLOSE);
                                    return false;
                                }
                            }
                        }

                        // Runs whenever the account has sales order or sales totals, even if
                        // RiskActionOnSalesOrder is None; a risk counts only when its action is
                        // not None and RiskAmount is above zero.
                        npRiskInfo npRInfo = NSProductSlip.IsCollectionRisk(record.CurrAcc, record);
                        if (npRInfo.RiskAction != enumRiskAction.None && npRInfo.RiskAmount > 0)
                        {
                            // Here the log entry is written only if the user cancels, and a
                            // continue answer falls through to return true.
                            if (npRInfo.RiskAction == enumRiskAction.WarnUser)
                            {
                                if (!await this.DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.ASK_RISKEXCEEDED, $"{npRInfo.RiskTotal:#,##0.00#}", $"{npRInfo.RiskAmount:#,##0.00#}"), AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL))
                                {
                                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.OrderSlip, record.CurrAcc.OID, string.Format(AppLocalization.ASK_RISKEXCEEDED, $"{npRInfo.RiskTotal:#,##0.00#}", $"{npRInfo.RiskAmount:#,##0.00#}"));
                                    OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.MSG_ERRWHLSAVE });
                                    return false;
                                }
                            }
                            else if (npRInfo.RiskAction == enumRiskAction.Block)
                            {
                                // Block always ends the save attempt after logging and showing the
                                // risk total and amount.
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.OrderSlip, record.CurrAcc.OID, string.Format(AppLocalization.WARN_RISKEXCEEDED, $"{npRInfo.RiskTotal:#,##0.00#}", $"{npRInfo.RiskAmount:#,##0.00#}"));
                                this.DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.WARN_RISKEXCEEDED, $"{npRInfo.RiskTotal:#,##0.00#}", $"{npRInfo.RiskAmount:#,##0.00#}"), AppLocalization.LBL_CLOSE);
                                return false;
                            }
                        }
                    }

                }
                
            }

            // Reached when no check refused the save, which covers every new record and every case
            // where P0562 is false, once the code checks pass.
            return true;
        }


        /// <summary>
        /// When the TMPCOLLOK application property reads Y as the page reappears, the flag is
        /// cleared and this page pops itself, so one set flag closes only one page. Reading it with
        /// the indexer requires the key to exist.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (Convert.ToString(Application.Current.Properties["TMPCOLLOK"]) == "Y")
            {
                Application.Current.Properties["TMPCOLLOK"] = "";

                Navigation.PopAsync();
            }
        }

        async Task PopulateSelectionItems()
        {
            // ConfigureAwait(false) lets the service calls that follow run off the UI thread.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            var specs = AppVALVIVIO.odService.GetSpecCodes(enumSpecCodeType.tyCheckPNote);
            var projects = AppVALVIVIO.odService.GetProjectCodes();

            // Picker items and the list fields are changed together on the main thread, so
            // BeforeSave, which runs from toolbar taps on that thread, sees items and lists that
            // match.
            Device.BeginInvokeOnMainThread(() =>
            {
            // Clearing first keeps the items from doubling if this runs again for the same page.
            pkSpec.Items.Clear();
            pkProject.Items.Clear();

            specList = specs;
            projectList = projects;

            foreach (var it in specList)
            {
                pkSpec.Items.Add(it.Name);
            }
            foreach (var it in projectList)
            {
                pkProject.Items.Add(it.Name);
            }

            // Set after the items exist so the bound pickers can show the stored codes; a code
            // missing from the list makes FindIndex return -1, which BeforeSave reads as no
            // selection.
            if (record.SpecCode != null)
                record.SpecCodeSelectedIndex = specList.FindIndex(x => x.OID == record.SpecCode.Value);

            if (record.ProjectCode != null)
                record.ProjectCodeIndex = projectList.FindIndex(x => x.OID == record.ProjectCode.Value);
            });
        }

        /// <summary>
        /// Forwards to the application's OnNotify; Application.Current must be an NSApplication for
        /// the cast to succeed.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            ((NSApplication)Application.Current).OnNotify(data);
        }

        public void RefreshPage()
        {

        }
        #endregion
    }
}
