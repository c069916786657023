/*
 * Builds and runs a form for entering one collection against a current account. The constructor
 * lays out the whole page once and binds its entries and pickers to the NSCollection passed in,
 * then fills the pickers from the data service on the main thread. The keypad popups, and the
 * currency picker's change handler when iskuyum is set, write Amount and ExRate into that record
 * and rewrite the base amount label. Both toolbar save handlers check parameters and the amount,
 * then call BeforeSave, which maps picker indices to codes and runs the limit, mandatory-code,
 * maturity and risk checks. On success they save through odService and pop the page, and the
 * save-and-new handler then pushes a fresh copy of this page that has a zero amount.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Xamarin.Forms;
using teltaRia.Core.Data;
using static teltaRia.Core.Data.ODataService;
using teltaRia.Core.Helpers;
using teltaRia.Pages.Popups;
using Rg.Plugins.Popup.Extensions;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using mobileNSCoreLib.Db;
using System.Net.Http;

namespace teltaRia.Pages
{
    public class pgCashCollection : ContentPage, INSPage
    {


		/// <summary>
		/// These entries get their values from the record through bindings set at the end of
		/// ConstructUI, not from any explicit read at save time.
		/// </summary>
		Entry edtAmount, edtDescription, edtReceiptNo;
		/// <summary>
		/// Each picker's item order matches the list field of the same kind, so a picker index is a
		/// position in specList, projectList or currencyList.
		/// </summary>
		Picker pkSpec, pkProject, pkCurrency;
        Entry edtExRate;
        /// <summary>
        /// The collection being edited. It is also the page's BindingContext, so edits in bound
        /// controls land here and the save handlers pass this same object to SaveCashCollection.
        /// </summary>
        NSCollection record;
        /// <summary>
        /// Shows Amount multiplied by ExRate as plain text. It has no binding; only the keypad
        /// callbacks and the currency handler rewrite it.
        /// </summary>
        Label edtBaseAmount;
        /// <summary>
        /// Set in ConstructUI when parameter P0440 equals "02". Only then is
        /// PkCurrency_SelectedIndexChanged attached, so picking a currency fills ExRate from
        /// HaremAltinServis data.
        /// </summary>
        bool iskuyum;
        /// <summary>
        /// Taken from record.CurrAcc in ConstructUI and used for logging, balance lookup and the
        /// settlement-type checks around saving.
        /// </summary>
        private NSCurrAcc currAcc;
        /// <summary>
        /// These start empty and are replaced in PopulateSelectionItems. Until that runs,
        /// BeforeSave and the currency handler index into empty lists.
        /// </summary>
        private List<npIDName> specList = new List<npIDName>();
        private List<npIDName> projectList = new List<npIDName>();
        private List<npIDName> currencyList = new List<npIDName>();

        /// <summary>
        /// Builds the entire page immediately. Nothing here reloads the layout later, so parameter
        /// values are read only once per page instance.
        /// </summary>
        public pgCashCollection(NSCollection source)
        {
            this.record = source;
            this.ConstructUI();


        }

        /// <summary>
        /// Runs once from the constructor. It reads the account, logs the page opening, computes
        /// the unsent totals and balance for the summary cards, builds the control tree, adds the
        /// toolbar items, schedules the picker fill and finally binds the controls to the record.
        /// </summary>
        private void ConstructUI()
        {
            this.Title = AppLocalization.BTN_CASHCOLLECTION;
            this.Icon = null;
			currAcc = record.CurrAcc;
            this.BindingContext = record;
            // Writes a system log entry of type Print for this account each time the page is
            // built, including every save-and-new reopen.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Print, enumMNo.CashC, currAcc.OID, AppLocalization.BTN_CASHCOLLECTION, null, null);
            // The amount can be typed here or set through the keypad button next to it; both paths
            // end up in record.Amount.
            edtAmount = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Numeric};            
            Button btAmount = new Button { Style = Core.Helpers.Styles.EntryKeypadButtonStyle };
            btAmount.Clicked += BtAmount_Clicked;            
            // No Row or Column is set on either child, so the entry and the keypad button share
            // the grid's single cell and are drawn on top of each other.
            Grid g1 = new Grid()
            {
                Padding = new Thickness(0, 0, 0, 0),
                Children = { edtAmount ,btAmount}
            };

            edtExRate = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Numeric };           
            Button btExRate = new Button { Style = Core.Helpers.Styles.EntryKeypadButtonStyle };
            btExRate.Clicked += BtExRate_Clicked;            
            // Boolean parameter P0561 decides whether the exchange rate can be edited at all; the
            // entry copies the button's state so both are enabled or disabled together.
            btExRate.IsEnabled=(ParamHelper.GetBoolParameterValue("P0561"));
            edtExRate.IsEnabled=btExRate.IsEnabled;
            Grid g3 = new Grid()
            {
                Padding = new Thickness(0, 0, 0, 0),
                Children = { edtExRate, btExRate}
            };

            // Holds the account balance values for the summary card near the bottom, which uses
            // only element 2 of the result.
            var balances =AppVALVIVIO.odService.GetCurrAccBalance(currAcc);

            edtDescription = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            edtReceiptNo = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };

            pkSpec = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand };
            pkProject = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand }; 
            pkCurrency = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand };
            // Only the exact string "02" turns iskuyum on. Any other value, including empty,
            // leaves the currency handler unattached.
            if(ParamHelper.GetStringParameterValue("P0440")=="02")
            {
                iskuyum = true;
                pkCurrency.SelectedIndexChanged += PkCurrency_SelectedIndexChanged;
            }

            // These four totals feed the summary card f2. Each row of that card is shown only when
            // its total is above zero.
            double totalAmount = 0;
            double doviz = 0;
            double credit = 0;
            double cheque = 0;

            // Sums Amount times ExRate per CType over every ECollection row not yet sent (IsSend =
            // 0). The query has no account filter, so the totals cover all unsent collections on
            // the device. For example, CType 0 rows of 100 at rate 1 and 50 at rate 2 give 200.
            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(string.Format($"select CType, SUM(Amount * ExRate) as TotalAmount from ECollection where IsSend = 0 group by CType")))
            {
                while (q.Read())
                {
                    // A group whose SUM is null, for example when all its Amount or ExRate values
                    // are null, is skipped rather than added as zero.
                    if (q.GetValueDouble(1) != null)
                    {
                        if (Convert.ToInt32(q.GetValueInt32(0)) == 0) {totalAmount += (double)q.GetValueDouble(1);}
                        if (Convert.ToInt32(q.GetValueInt32(0)) == 1) { doviz += (double)q.GetValueDouble(1); }
                        // CType 2 and 3 are both added to the cheque total; any CType other than 0
                        // to 4 is read but not counted anywhere.
                        if (Convert.ToInt32(q.GetValueInt32(0)) == 2 || Convert.ToInt32(q.GetValueInt32(0)) == 3) { cheque += (double)q.GetValueDouble(1); }
                        if (Convert.ToInt32(q.GetValueInt32(0)) == 4) { credit += (double)q.GetValueDouble(1); }
                    }
                }
            }
            // Adds unsent, uncanceled EProductSlip rows with Type 10 and PaymentMethod 0 to the
            // same totalAmount as CType 0 collections, so the first summary row combines both
            // sources.
            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(string.Format($"select SUM(GrandTotal) as TotalAmount from EProductSlip where IsSend = 0 and Type = 10 and IsCanceled = 0 and PaymentMethod = 0")))
            {
                if (q.Read())
                {
                    if (q.GetValueDouble(0) != null)
                    {
                        totalAmount += (double)q.GetValueDouble(0);
                    }
                }
            }


            // Summary card of the unsent totals computed above. Amounts use the "#,##0.00#" format
            // plus the currency suffix stored in the application property "LCRNC". For example,
            // 1234.5 gives "1,234.50" and 1234.5678 gives "1,234.568" in a culture that uses a
            // comma group separator.
            Frame f2 = new Frame
            {
                Margin = new Thickness(10, 6, 10, 6),
                BorderColor = Core.Helpers.Colors.OutLineColor,
                HasShadow = Core.Helpers.Styles.HasCardGroupShadow,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Core.Helpers.Colors.LightGray,
                Content = new StackLayout
				{
					Padding = new Thickness(8, 8, 8, 8),
					Orientation = StackOrientation.Vertical,
					HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Core.Helpers.Colors.LightGray,
                    Spacing = 20,
					Children = {
                        new Label { Text = AppLocalization.MSG_VISITCOLLECTION,HorizontalOptions = LayoutOptions.FillAndExpand, TextColor = Color.Black, FontAttributes = FontAttributes.Italic},
                        new StackLayout{
                            IsVisible = totalAmount > 0,Orientation= StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand,
                            Children = {
                                new Label { Text = AppLocalization.LBL_CASH.ToUpper(),HorizontalOptions = LayoutOptions.Start, TextColor = Color.Black, FontAttributes = FontAttributes.Bold},
                                new Label { Text = $@"{totalAmount:#,##0.00#}{AppVALVIVIO.Current.Properties["LCRNC"]}" ,HorizontalOptions = LayoutOptions.EndAndExpand, TextColor = Color.Black, FontAttributes = FontAttributes.Bold,FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal)}
                            }
                        },new StackLayout{IsVisible = doviz>0,
                            Orientation= StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Children = {
                                new Label { Text = AppLocalization.LBL_CREDITC.ToUpper(),HorizontalOptions = LayoutOptions.Start, TextColor = Color.Black, FontAttributes = FontAttributes.Bold},
                                new Label { Text =  string.Format( $@"{doviz:#,##0.00#}{ AppVALVIVIO.Current.Properties["LCRNC"]}"),HorizontalOptions = LayoutOptions.EndAndExpand, TextColor = Color.Black, FontAttributes = FontAttributes.Bold,FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal)}
                            } },
                        new StackLayout{
                            IsVisible = cheque>0, Orientation= StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand,
                            Children = {
                                new Label { Text = AppLocalization.LBL_CHECK.ToUpper() +"/"+ AppLocalization.LBL_PNOTE.ToUpper(),HorizontalOptions = LayoutOptions.Start, TextColor = Color.Black, FontAttributes = FontAttributes.Bold},
                                new Label { Text = string.Format($@"{cheque:#,##0.00#}{AppVALVIVIO.Current.Properties["LCRNC"]}"),HorizontalOptions = LayoutOptions.EndAndExpand, TextColor = Color.Black, FontAttributes = FontAttributes.Bold,FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal)}
                            }
                        },
                        new StackLayout{
                            IsVisible = credit>0,Orientation= StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand,
                            Children = {
                                new Label { Text ="BANKA",HorizontalOptions = LayoutOptions.Start, TextColor = Color.Black, FontAttributes = FontAttributes.Bold},
                                new Label { Text =  string.Format(  $@"{credit:#,##0.00#}{ AppVALVIVIO.Current.Properties["LCRNC"]}"),HorizontalOptions = LayoutOptions.EndAndExpand, TextColor = Color.Black, FontAttributes = FontAttributes.Bold,FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal)}
                            }
                        },
                    }
				}
            };

            // Starts as "--" until the first keypad entry or currency choice computes a value.
            edtBaseAmount = new Label { Text = "--", HorizontalOptions = LayoutOptions.Start, TextColor = Color.Black ,FontSize= FontSizeHelper.GetFontSize(NSFontSize.Medium)};

            // Page layout from top to bottom: account header card, code pickers card, entry card,
            // then the balance and unsent-totals card.
            Content = new ScrollView()
            {
                Content = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    BackgroundColor = Core.Helpers.Colors.HavyLightGrey,
                    Children = {
                        new Frame
                        {
                            // Header card that shows the account code and name taken directly from
                            // record.CurrAcc.
                            Margin = new Thickness(10, 6, 10, 6),
                            BorderColor = Core.Helpers.Colors.OutLineColor,
                            HasShadow = Core.Helpers.Styles.HasCardGroupShadow,
                            Content = new StackLayout
                            {
                                Padding= new Thickness(8,8,8,8),
                                Orientation = StackOrientation.Vertical,
                                BackgroundColor = Color.White,
                                Children = {
                                    new Label { Text = @record.CurrAcc.Code+","+@record.CurrAcc.Name,FontAttributes=FontAttributes.Bold },
                                }
                            }
                        },
                        new Frame
                        {
                            Margin = new Thickness(10, 6, 10, 6),
                            BorderColor = Core.Helpers.Colors.OutLineColor,
                            HasShadow = Core.Helpers.Styles.HasCardGroupShadow,
                            Content = new StackLayout
                            {
                                Padding= new Thickness(8,8,8,8),
                                Orientation = StackOrientation.Vertical,
                                BackgroundColor = Color.White,
                                Children = {
                                 new StackLayout{
                                    // Spec code and project code pickers. Their items arrive later
                                    // from PopulateSelectionItems, so they are empty when the page
                                    // first appears.
                                    Orientation = StackOrientation.Vertical,
                                    Children = {
                                        new Label { Text = AppLocalization.LBL_SPECCODE.ToUpper(), TextColor = Core.Helpers.Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        pkSpec
                                    }
                                },
                                new StackLayout{
                                    Orientation = StackOrientation.Vertical,
                                    Children = {
                                        new Label { Text = AppLocalization.LBL_PROJECTCODE.ToUpper(), TextColor = Core.Helpers.Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        pkProject
                                    }
                                },
                            }
                            }
                        },
                        new Frame
                        {
                            Margin = new Thickness(10, 6, 10, 6),
                            BorderColor = Core.Helpers.Colors.OutLineColor,
                            HasShadow = Core.Helpers.Styles.HasCardGroupShadow,
                            Content = new StackLayout
                            {
								Padding = new Thickness(8, 8, 8, 8),
								Orientation = StackOrientation.Vertical,
                                BackgroundColor = Color.White,
                                Children = {
                                    new StackLayout
									{
										// Receipt number entry, bound to ReceiptNumber, which the
										// save-and-new handler pre-fills from
										// CollectionUtil.GetNewReceiptNo().
										Orientation = StackOrientation.Vertical,
										Children =
										{
                                            new Label
											{
												Text = AppLocalization.LBL_RECEIPTNO.ToUpper(),TextColor=Core.Helpers.Colors.MediumGrey,FontAttributes=FontAttributes.Bold
                                            },edtReceiptNo

											}
                                     },new StackLayout
									{
										Orientation = StackOrientation.Vertical,
										Children =
										{
                                            new Label
											{
												Text = AppLocalization.LBL_DESCRIPTION.ToUpper(),TextColor=Core.Helpers.Colors.MediumGrey,FontAttributes=FontAttributes.Bold
                                            },edtDescription

											}
                                     },new StackLayout{
                                                Orientation=StackOrientation.Vertical,
                                                Children = {
                                                    new Label
                                                    {
                                                        // Amount row; g1 holds the amount entry and its
                                                        // keypad button.
                                                        Text = AppLocalization.LBL_AMOUNT.ToUpper(),TextColor=Core.Helpers.Colors.MediumGrey,FontAttributes=FontAttributes.Bold
                                                    },g1

                                                }
                                     },
                                new StackLayout{
                                    Orientation=StackOrientation.Vertical,
                                    IsVisible = ParamHelper.GetBoolParameterValue("P0560"),
                                    Children = {
                                        new Label
                                        {
                                            // Boolean parameter P0560 hides or shows the currency
                                            // picker. When it is hidden the picker still keeps its
                                            // binding and its value is still mapped in BeforeSave.
                                            Text = AppLocalization.LBL_CURRENCY.ToUpper(),TextColor=Core.Helpers.Colors.MediumGrey,FontAttributes=FontAttributes.Bold
                                        },pkCurrency
                                    }
                                },
                                new StackLayout{
                                    Orientation=StackOrientation.Vertical,
                                    IsVisible = ParamHelper.GetBoolParameterValue("P0560"),
                                    Children = {
                                        new Label
                                        {
                                            // Exchange rate row, governed by the same P0560
                                            // parameter, followed by the computed base amount
                                            // label.
                                            Text = AppLocalization.LBL_EXRATE.ToUpper(),TextColor=Core.Helpers.Colors.MediumGrey,FontAttributes=FontAttributes.Bold
                                        }, g3
                                        , new Label
                                        {
                                            Text = "Baz Tutar",TextColor=Core.Helpers.Colors.MediumGrey,FontAttributes=FontAttributes.Bold
                                        }, edtBaseAmount
                                    }
                                }
                            }
                            }
                        },
                        new Frame
                        {
                            Margin = new Thickness(10, 6, 10, 6),
                            BorderColor = Core.Helpers.Colors.OutLineColor,
                            HasShadow = Core.Helpers.Styles.HasCardGroupShadow,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            BackgroundColor = Color.FromHex("#81C784"),
                            Content = new StackLayout
                            {
								Padding = new Thickness(8, 8, 8, 8),
								Orientation = StackOrientation.Vertical,
								HorizontalOptions = LayoutOptions.FillAndExpand,
                                BackgroundColor = Color.FromHex("#81C784"),
                                Spacing = 20,
								Children = {
                                    new StackLayout{
                                        // Balance row that shows balances[2] with the same number
                                        // format and currency suffix as the summary rows.
                                        Orientation = StackOrientation.Horizontal,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
										Children = {
                                            new Label { Text = AppLocalization.LBL_BALANCE.ToUpper() ,HorizontalOptions = LayoutOptions.Start, TextColor = Color.Black, FontAttributes = FontAttributes.Bold},
                                            new Label { Text = $@"{balances[2]:#,##0.00#}{ AppVALVIVIO.Current.Properties["LCRNC"]}",HorizontalOptions = LayoutOptions.EndAndExpand, TextColor = Color.Black, FontAttributes = FontAttributes.Bold,FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium)}
										}
                                 },f2
								}
							}
                        }
                    }
            }
        };

            // The save-and-new button exists only for new records whose account settlement type is
            // not Manuel. Existing records, or accounts with Manuel settlement, get only the plain
            // save button.
            if (record.IsNew && currAcc.AccountSettlementType != enumCurrAccSettlementType.Manuel)
            {
            // Save-and-new handler. It validates, saves, optionally prints, pops this page and
            // then opens a fresh collection page for the same account.
            this.ToolbarItems.Add(new ToolbarItem("", null, new Action(async () =>
            {
                // A blank P0311 parameter blocks saving with a warning before any amount or record
                // check runs.
                if (string.IsNullOrEmpty(Core.Helpers.ParamHelper.GetStringParameterValue("P0311")))
                {
                    OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = AppLocalization.WARN_DEFSAFEDNOTDEFINED });
                }
                else
                {
                    // A zero or negative amount never reaches BeforeSave; it is logged as a
                    // warning and reported to the user.
                    if (record.Amount > 0)
                    {
                        try
                        {
                            // BeforeSave writes the selected codes into the record and may show
                            // dialogs; a false result ends the handler silently because BeforeSave
                            // has already notified the user.
                            if (await this.BeforeSave())
                            {
                                // For Manuel settlement accounts where
                                // CollectionUtil.CheckHasCloser reports true, control passes to
                                // pgManuelClosure with this record and its amount, and nothing is
                                // saved here.
                                if (currAcc.AccountSettlementType == enumCurrAccSettlementType.Manuel && CollectionUtil.CheckHasCloser(currAcc.OID))
                                {
                                    await this.Navigation.PushAsync(new pgManuelClosure(currAcc, record, record.OID.ToString(), (double)record.Amount, false));
                                    return;
                                }
                                // The collection is saved before the print question, so a print
                                // failure or a No answer does not undo the save.
                                AppVALVIVIO.odService.SaveCashCollection(record, currAcc);
                                // A non-empty P0686 parameter enables the print prompt after
                                // saving.
                                if (!string.IsNullOrEmpty(Core.Helpers.ParamHelper.GetStringParameterValue("P0686")))
                                {
                                    // Only a Yes answer enters this block. A No answer falls
                                    // through to the pop-and-reopen steps further down, so both
                                    // answers end on a new page.
                                    if (await this.DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.ASK_PRINT, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                                    {
                                        try
                                        {
                                            // Printing has its own try block, so an error here is
                                            // logged and shown while the flow still goes on to pop
                                            // and reopen.
                                            var prnt = new Core.Helpers.PrintHelper();
                                            prnt.PrintCollection(record);
                                        }
                                        catch (Exception ex)
                                        {
                                            // The log text carries the same "COLLECTION.Saving()"
                                            // prefix as save errors, so print failures appear in
                                            // the log next to save failures.
                                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, enumMNo.CashC, currAcc.OID, $"COLLECTION.Saving() => {ex.Message}", null, null);
                                            OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = $"{AppLocalization.MSG_ERRWHLSAVE }-{ex.Message}" });
                                        }
                                        // This page is popped before the new one is pushed, so the
                                        // stack holds one collection page rather than a chain.
                                        await this.Navigation.PopAsync();
                                        OnNotify(new NSNotify { Type = enumNotifyType.Ok, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                                        // The new page is pushed through the NSMasterPage stored
                                        // under the application property "AMP", not through this
                                        // page's Navigation, which it has just popped itself from.
                                        // The new record keeps the bank, plan, currency, rate,
                                        // description and code fields, gets a new OID and receipt
                                        // number, and starts at Amount 0.
                                        await ((((((Application)AppVALVIVIO.Current).Properties)["AMP"] as NSMasterPage).Navigation)).PushAsync(new pgCashCollection(new NSCollection
                                        {
                                            CurrAcc = record.CurrAcc,
                                            VCurrAcc = currAcc,
                                            OID = Guid.NewGuid(),
                                            Type = enumCollectionType.Cash,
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
                                            Amount = 0,

                                        }));
                                        // Returning here keeps the no-print path below from
                                        // popping and pushing a second time.
                                        return;
                                    }

                                }

                                // Reached when P0686 is blank or the user declines printing; it
                                // ends with the same pop and reopen as the print path.
                                await this.Navigation.PopAsync();
                                OnNotify(new NSNotify { Type = enumNotifyType.Ok, Data = AppLocalization.MSG_SAVINGCOMPLETE });

                                // Same new-record construction as the print branch; a change to
                                // the carried-over fields must be made in both places.
                                await ((((((Application)AppVALVIVIO.Current).Properties)["AMP"] as NSMasterPage).Navigation)).PushAsync(new pgCashCollection(new NSCollection
                                {
                                    CurrAcc = record.CurrAcc,
                                    VCurrAcc = currAcc,
                                    OID = Guid.NewGuid(),
                                    Type = enumCollectionType.Cash,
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
                                    Amount = 0,

                                }));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception from BeforeSave, the save call or the navigation calls
                            // lands here. If the save itself threw, the page stays open with the
                            // user's input intact.
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, enumMNo.CashC, currAcc.OID, $"COLLECTION.Saving() => {ex.Message}", null, null);
                            OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = $"{AppLocalization.MSG_ERRWHLSAVE }-{ex.Message}" });
                        }
                    }
                    else
                    {
                        // The amount check logs a warning and notifies the user without calling
                        // BeforeSave, so no codes are mapped into the record.
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, enumMNo.CashC, currAcc.OID, $"COLLECTION.Saving() => {AppLocalization.MSG_AMOUNTZERO}", null, null);
                        this.OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = AppLocalization.MSG_AMOUNTZERO });
                    }
                }
            }))
            { Text = "KAYDET&YENİ", Priority = 2, Order = ToolbarItemOrder.Primary });
            }

            // Plain save button, added in every case. It follows the same steps as save-and-new
            // but ends by popping the page without opening another.
            this.ToolbarItems.Add(new ToolbarItem("", null, new Action(async () =>
            {
                // The same P0311 requirement as the save-and-new button applies, so neither button
                // can save while it is blank.
                if (string.IsNullOrEmpty(Core.Helpers.ParamHelper.GetStringParameterValue("P0311")))
                {
                    OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = AppLocalization.WARN_DEFSAFEDNOTDEFINED });
                }
                else
                {
                    if (record.Amount > 0)
                    {
                        try
                        {
                            // BeforeSave runs for every record here, including existing ones. Its
                            // P0562 maturity and risk block applies only to records that are not
                            // new.
                            if (await this.BeforeSave())
                            {
                                if (currAcc.AccountSettlementType == enumCurrAccSettlementType.Manuel && CollectionUtil.CheckHasCloser(currAcc.OID))
                                {
                                    await this.Navigation.PushAsync(new pgManuelClosure(currAcc, record, record.OID.ToString(), (double)record.Amount, false));
                                    return;
                                }
                                // Saves the record and account through the data service. From here
                                // on the only outcomes are the print question, a pop, or the catch
                                // block below.
                                AppVALVIVIO.odService.SaveCashCollection(record, currAcc);
                                if (!string.IsNullOrEmpty(Core.Helpers.ParamHelper.GetStringParameterValue("P0686")))
                                {
                                    // On Yes, the page prints, pops and returns; on No, execution
                                    // falls through to the pop below, so the two paths differ only
                                    // in printing.
                                    if (await this.DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.ASK_PRINT, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                                    {
                                        try
                                        {
                                            var prnt = new Core.Helpers.PrintHelper();
                                            prnt.PrintCollection(record);
                                        }
                                        catch (Exception ex)
                                        {
                                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, enumMNo.CashC, currAcc.OID, $"COLLECTION.Saving() => {ex.Message}", null, null);
                                            OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = $"{AppLocalization.MSG_ERRWHLSAVE }-{ex.Message}" });
                                        }
                                        // Popping happens even when printing failed, because the
                                        // record was already saved before the print attempt.
                                        await this.Navigation.PopAsync();
                                        OnNotify(new NSNotify { Type = enumNotifyType.Ok, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                                        return;
                                    }

                                }

                                // Reached when P0686 is blank or printing is declined. Success is
                                // announced only after the pop.
                                await this.Navigation.PopAsync();
                                OnNotify(new NSNotify { Type = enumNotifyType.Ok, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catches failures from validation, saving or navigation; the page is
                            // not popped, so the user can retry.
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, enumMNo.CashC, currAcc.OID, $"COLLECTION.Saving() => {ex.Message}", null, null);
                            OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = $"{AppLocalization.MSG_ERRWHLSAVE }-{ex.Message}" });
                        }
                    }
                    else
                    {
                        // Same zero-amount warning as in the save-and-new handler.
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, enumMNo.CashC, currAcc.OID, $"COLLECTION.Saving() => {AppLocalization.MSG_AMOUNTZERO}", null, null);
                        this.OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = AppLocalization.MSG_AMOUNTZERO });
                    }
                }
            }))
            { Text = AppLocalization.BTN_SAVE, Priority = 1, Order = ToolbarItemOrder.Primary });
            // Loading the picker lists is queued on the main thread rather than run inline, so the
            // constructor returns before the lookups and picker item changes happen.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await PopulateSelectionItems();
            });

            // Two-way bindings to the record; Entry.Text binds TwoWay by default, so typing here
            // updates record.Amount, Description and ReceiptNumber directly.
            edtAmount.SetBinding(Entry.TextProperty, "Amount");
            edtDescription.SetBinding(Entry.TextProperty, "Description");
            edtReceiptNo.SetBinding(Entry.TextProperty, "ReceiptNumber");//ReceiptNo

            // The pickers bind their selected index, not their value. BeforeSave turns these
            // indices into codes, and PopulateSelectionItems turns stored codes back into indices.
            pkProject.SetBinding(Picker.SelectedIndexProperty, "ProjectCodeIndex");
            pkSpec.SetBinding(Picker.SelectedIndexProperty, "SpecCodeSelectedIndex");
            pkCurrency.SetBinding(Picker.SelectedIndexProperty, "CurrencySelectedIndex");

            // Typed exchange rates go into record.ExRate through this binding, while the keypad
            // and the currency handler assign record.ExRate in code.
            edtExRate.SetBinding(Entry.TextProperty, "ExRate");
        }

        /// <summary>
        /// Attached only when iskuyum is set. It fills record.ExRate from HaremAltinServis data for
        /// the chosen currency and rewrites the base amount label.
        /// </summary>
        private void PkCurrency_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedIndex is -1 while the picker has no selection, for example while its items
            // are being cleared and refilled.
            if(pkCurrency.SelectedIndex!=-1)
            {
                var currency = System.Globalization.CultureInfo.CurrentCulture;

                if (iskuyum)
                {
                    // When GetData returns null, the rate falls back to 1 further down instead of
                    // being left at its old value.
                    var hr = Core.Objects.HaremAltinServis.GetData();
                    if (hr != null)
                    {
                        // Relies on currencyList and the picker items sharing the same order,
                        // which PopulateSelectionItems ensures by adding items in list order with
                        // no extra entry.
                        var currencyname = currencyList[pkCurrency.SelectedIndex].Code;
                        if (currencyname == "TL")
                        {
                                // For the code "TL" the rate is the reciprocal of ALTIN.satis. For
                                // example, "2000.5" parses to 2000.5, giving ExRate 1 / 2000.5,
                                // about 0.0005, so an Amount of 1000 shows a base of "0.5".
                                record.ExRate = 1 / Convert.ToDouble(hr.data.ALTIN.satis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                            }
                        else if (currencyname == "USD")
                        {
                                // Each foreign code divides that currency's alis value by
                                // ALTIN.satis. For example, USDTRY.alis 30 and ALTIN.satis 2000
                                // give ExRate 0.015, and an Amount of 100 then shows a base of
                                // "1.5".
                                var doř = Convert.ToDouble(hr.data.USDTRY.alis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                var altyn = Convert.ToDouble(hr.data.ALTIN.satis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                record.ExRate = doř / altyn;
                        }
                        else if (currencyname == "EUR")
                        {
                                var evro = Convert.ToDouble(hr.data.EURTRY.alis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                var altyn = Convert.ToDouble(hr.data.ALTIN.satis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                record.ExRate = evro / altyn;
                        }
                        else if (currencyname == "GR")
                        {
                            // For the code "GR" the rate is fixed at 1, so the base amount equals
                            // the entered amount.
                            record.ExRate = 1;
                        }
                        else if (currencyname == "CHF")
                        {
                                // The CHF, GBP, JPY, CAD, NOK, AUD, DKK and SEK branches all
                                // follow the USD pattern with their own field. A code matched by
                                // none of the branches leaves ExRate unchanged, though the label
                                // below is still recomputed.
                                var chf = Convert.ToDouble(hr.data.CHFTRY.alis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                var altyn = Convert.ToDouble(hr.data.ALTIN.satis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                record.ExRate = chf / altyn;
                        }
                        else if (currencyname == "GBP")
                        {
                                var gbp = Convert.ToDouble(hr.data.GBPTRY.alis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                var altyn = Convert.ToDouble(hr.data.ALTIN.satis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                record.ExRate = gbp / altyn;
                        }
                        else if (currencyname == "JPY")
                        {
                                var jpy = Convert.ToDouble(hr.data.JPYTRY.alis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                var altyn = Convert.ToDouble(hr.data.ALTIN.satis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                record.ExRate = jpy / altyn;
                        }
                        else if (currencyname == "CAD")
                        {
                                var cad = Convert.ToDouble(hr.data.CADTRY.alis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                var altyn = Convert.ToDouble(hr.data.ALTIN.satis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                record.ExRate = cad / altyn;
                        }
                        else if (currencyname == "NOK")
                        {
                                var nok = Convert.ToDouble(hr.data.NOKTRY.alis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                var altyn = Convert.ToDouble(hr.data.ALTIN.satis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                record.ExRate = nok / altyn;
                        }
                        else if (currencyname == "AUD")
                        {
                                var aud = Convert.ToDouble(hr.data.AUDTRY.alis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                var altyn = Convert.ToDouble(hr.data.ALTIN.satis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                record.ExRate = aud / altyn;
                        }
                        else if (currencyname == "DKK")
                        {
                                var dkk = Convert.ToDouble(hr.data.DKKTRY.alis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                var altyn = Convert.ToDouble(hr.data.ALTIN.satis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                record.ExRate = dkk / altyn;
                        }
                        else if (currencyname == "SEK")
                        {
                                var sek = Convert.ToDouble(hr.data.SEKTRY.alis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                var altyn = Convert.ToDouble(hr.data.ALTIN.satis.Replace(".", currency.NumberFormat.NumberDecimalSeparator));
                                record.ExRate = sek / altyn;
                        }
                    }
                    else
                    {
                        // Without fetched data the rate is reset to 1 whatever currency was
                        // picked.
                        record.ExRate = 1;
                    }
                    // The "0.###" format gives up to three decimals with no group separator; for
                    // example, 1234.56789 becomes "1234.568".
                    edtBaseAmount.Text = string.Format("{0:0.###}", record.Amount * record.ExRate);
                    return;
                }
                // The non-iskuyum path sets the rate to 1 and refreshes the label, the same as the
                // fallback when no data is fetched.
                record.ExRate = 1;
                edtBaseAmount.Text = string.Format("{0:0.###}", record.Amount * record.ExRate);
            }
        }

        /// <summary>
        /// Opens a numeric keypad popup for the amount. The value is applied only when the popup is
        /// dismissed, not when this method returns.
        /// </summary>
        private void BtAmount_Clicked(object sender, EventArgs e)
        {
            // The keypad type passed here (Amount) is the only difference from the exchange-rate
            // keypad below, which uses Price.
            ppKeypad keypad = new ppKeypad(enumKeypadType.Amount);
            keypad.OnDismiss += (s, ev) =>
            {
                keypad.OnDismiss -= (sx, ex) => {; };
                // Writes the keypad value straight into the record, bypassing the entry's text,
                // and then recomputes the base amount from the current ExRate.
                record.Amount = keypad.value;
                edtBaseAmount.Text = string.Format("{0:0.###}", record.Amount * record.ExRate);
            };
            // The popup push is not awaited, so this handler returns at once and the OnDismiss
            // callback does the work later.
            this.Navigation.PushPopupAsync(keypad);
        }

        /// <summary>
        /// Same keypad flow as the amount button, but the value goes into record.ExRate. The button
        /// is enabled only when P0561 is true.
        /// </summary>
        private void BtExRate_Clicked(object sender, EventArgs e)
        {
            ppKeypad keypad = new ppKeypad(enumKeypadType.Price);
            keypad.OnDismiss += (s, ev) =>
            {
                keypad.OnDismiss -= (sx, ex) => {; };
                // The keypad value replaces whatever rate the currency handler or the typed entry
                // had set; the base amount is then recomputed with the current Amount.
                record.ExRate = keypad.value;
                edtBaseAmount.Text = string.Format("{0:0.###}", record.Amount * record.ExRate);
            };
            this.Navigation.PushPopupAsync(keypad);
        }

        /// <summary>
        /// Runs before every save. It returns true only when all checks pass, and it notifies or
        /// asks the user itself, so callers just stop on false. The picker-to-code mapping happens
        /// first so that the code checks and the saved record see the current selections.
        /// </summary>
        private async Task<bool> BeforeSave()
        {
            // Clearing first means a picker left at -1 saves a null code instead of keeping a
            // value from an earlier edit.
            record.ProjectCode = null;
            record.SpecCode = null;
            record.Currency = null;

            // Index 0 of the spec and project lists is the inserted entry with OID -1, so choosing
            // it stores -1, which the mandatory-code checks below treat the same as null. The
            // currency list has no such entry, so any currency index maps to a real OID.
            if (record.ProjectCodeIndex != -1) { record.ProjectCode = projectList[record.ProjectCodeIndex].OID; }
            if (record.SpecCodeSelectedIndex != -1) { record.SpecCode = specList[record.SpecCodeSelectedIndex].OID; }
            if (record.CurrencySelectedIndex != -1) { record.Currency = currencyList[record.CurrencySelectedIndex].OID; }

            // Integer parameter P0902 sets a limit; a value of zero or less turns the limit check
            // off.
            int dailyLimit = Core.Helpers.ParamHelper.GetIntParameterValue("P0902");
            if (dailyLimit > 0)
            {
                // Adds the amount being saved to the total that GetCurrAccCollectionCashTotals
                // returns for this account and record. For example, with a limit of 5000 and a
                // total of 4200, an amount of 900 gives 5100 and is refused, while 800 gives
                // exactly 5000 and passes, because only a sum above the limit is rejected.
                if (AppVALVIVIO.odService.GetCurrAccCollectionCashTotals(record.CurrAcc.OID, record.OID.ToString()) + record.Amount > dailyLimit)
                {
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, enumMNo.CashC, currAcc.OID, $"COLLECTION.Saving() => {AppLocalization.MSG_PROJECTCODEEMPTY}", null, null);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = $"Günlük girilebilecek Nakit tutar aşıldı!" });
                    return false;
                }
            }
            // A null or -1 project code is refused only when the PRM_PRJCODEMATURITY parameter is
            // true; otherwise an empty code is allowed.
            if(record.ProjectCode==null || record.ProjectCode == -1)
            {
                if(ParamHelper.GetBoolParameterValue(ParamHelper.PRM_PRJCODEMATURITY))
                {
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, enumMNo.CashC, currAcc.OID, $"COLLECTION.Saving() => {AppLocalization.MSG_PROJECTCODEEMPTY}", null, null);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = AppLocalization.MSG_PROJECTCODEEMPTY });
                    return false;
                }
            }

            // Same rule for the spec code, driven by PRM_SPECODE1MATURITY.
            if ((record.SpecCode == null || record.SpecCode == -1) && ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE1MATURITY))
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, enumMNo.CashC, currAcc.OID, $"COLLECTION.Saving() => {AppLocalization.MSG_SPECCODE1EMPTY}", null, null);
                OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = AppLocalization.MSG_SPECCODE1EMPTY });
                return false;
            }
            // The maturity and risk checks run only when P0562 is true, the record is not new, and
            // the account's sales order totals plus sales totals are above zero. New records skip
            // this whole block.
            if (ParamHelper.GetBoolParameterValue("P0562") && !record.IsNew && (AppVALVIVIO.odService.GetCurrAccSalesOrderTotals(record.CurrAcc.OID) + AppVALVIVIO.odService.GetCurrAccSalesTotals(record.CurrAcc.OID) > 0))
            {
                if (record.CurrAcc.RiskActionOnSalesOrder != enumRiskAction.None)
                {
                    // GetMaturity receives both OldAmount and the current Amount, so the result
                    // reflects the change made to this existing collection.
                    var maturity = record.CurrAcc.GetMaturity(enumSlipType.SalesOrder, record.OldAmount, record.Amount);
                    if (maturity.IsWarn)
                    {
                        // The default message fills WARN_MATURITYEXCEEDED with the overdue amount,
                        // average days and document count, followed by the required minimum
                        // collection.
                        string msg = string.Format(AppLocalization.WARN_MATURITYEXCEEDED, $"{maturity.MaturityAmount:#,##0.00#}"
                    + $"{AppVALVIVIO.Current.Properties["LCRNC"]?.ToString()}" + " / " + maturity.AvgMaturityDay + "gün (" + maturity.DocCount + " belge)"
                    , $"{maturity.RequiredMinCollection:#,##0.00#}{AppVALVIVIO.Current.Properties["LCRNC"]}");
                        // When the maturity result is not average-based, the shorter
                        // WARN_MATURITYEXCEEDED2 message with only the required minimum and the
                        // document count is used instead.
                        if (!maturity.IsAvg)
                        {
                            msg = string.Format(AppLocalization.WARN_MATURITYEXCEEDED2, $"{maturity.RequiredMinCollection:#,##0.00#}{AppVALVIVIO.Current.Properties["LCRNC"]} ({maturity.DocCount} belge)");
                        }
                        // WarnUser lets the user choose: Continue goes on to the collection risk
                        // check, Cancel makes BeforeSave return false.
                        if (record.CurrAcc.RiskActionOnSalesOrder == enumRiskAction.WarnUser)
                        {
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, enumMNo.OrderSlip, record.CurrAcc.OID, msg, null, null);
                            if (!await this.DisplayAlert(AppLocalization.LBL_WARN, msg, AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL)) { return false; }

                        }
                        else if (record.CurrAcc.RiskActionOnSalesOrder == enumRiskAction.Block)
                        {
                            // Block logs the message, shows it with only a close button and
                            // refuses the save without waiting for the alert to close.
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, enumMNo.CashC, record.CurrAcc.OID, msg, null, null);
                            this.DisplayAlert(AppLocalization.LBL_WARN, msg, AppLocalization.LBL_CLOSE);
                            return false;
                        }
                    }
                }

                // The collection risk check runs after the maturity check whenever the P0562
                // conditions hold, even if the account's RiskActionOnSalesOrder is None.
                var rk = NSProductSlip.IsCollectionRisk(record.CurrAcc, collection: record);

                // Both a real risk action and a positive RiskAmount are needed; a zero or negative
                // RiskAmount passes whatever the action is.
                if (rk.RiskAction != enumRiskAction.None && rk.RiskAmount > 0)
                {
                    if (rk.RiskAction == enumRiskAction.WarnUser)
                    {

                        // Only a Cancel answer is logged and refuses the save; Continue falls
                        // through to return true.
                        if (!await this.DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.ASK_RISKEXCEEDED, $"{rk.RiskTotal:#,##0.00#}", $"{rk.RiskAmount:#,##0.00#}"), AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL))
                        {
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, enumMNo.OrderSlip, record.CurrAcc.OID, string.Format(AppLocalization.ASK_RISKEXCEEDED, $"{rk.RiskTotal:#,##0.00#}", $"{rk.RiskAmount:#,##0.00#}"), null, null);


                            this.OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = AppLocalization.MSG_ERRWHLSAVE });
                            return false;
                        }
                    }
                    else
                    {
                        // Block always refuses and shows WARN_RISKEXCEEDED with the risk total and
                        // amount; any other action value passes.
                        if (rk.RiskAction == enumRiskAction.Block)
                        {
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, enumMNo.OrderSlip, record.CurrAcc.OID, string.Format(AppLocalization.WARN_RISKEXCEEDED, $"{rk.RiskTotal:#,##0.00#}", $"{rk.RiskAmount:#,##0.00#}"), null, null);
                            this.DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.WARN_RISKEXCEEDED, $"{rk.RiskTotal:#,##0.00#}", $"{rk.RiskAmount:#,##0.00#}"), AppLocalization.LBL_CLOSE);
                            return false;
                        }
                    }
                }
            }
            // Reached only when every enabled check passed or the user chose to continue past each
            // warning.
            return true;
        }
        /// <summary>
        /// Each time the page appears, it checks the "TMPCOLLOK" application property and closes
        /// itself when the flag is "Y".
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Convert.ToString turns a null property value into an empty string, so only the exact
            // value "Y" triggers the pop.
            if (Convert.ToString(((AppVALVIVIO)AppVALVIVIO.Current).Properties["TMPCOLLOK"]) == "Y")
            {
                ((AppVALVIVIO)AppVALVIVIO.Current).Properties["TMPCOLLOK"] = "";
                // The flag is cleared before popping so it closes one page only and does not fire
                // again on the next appearance. The pop is not awaited.
                this.Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Detaches the currency handler when the page disappears. If iskuyum was false the handler
        /// was never attached, and removing it does nothing.
        /// </summary>
        protected override void OnDisappearing()
        {
            pkCurrency.SelectedIndexChanged -= PkCurrency_SelectedIndexChanged;
            base.OnDisappearing();
        }

        /// <summary>
        /// Replaces the picker items and backing lists from the data service, then converts the
        /// record's stored codes back into picker indices. Any exception is shown to the user, and
        /// the pickers may be left partly filled.
        /// </summary>
        private async Task PopulateSelectionItems()
        {
            try
            {
                // Clearing the items resets each picker's selection to -1, which the bindings can
                // write back to the record's index properties before they are rebuilt at the end.
                pkSpec.Items.Clear();
                pkProject.Items.Clear();
                pkCurrency.Items.Clear();

                await Task.Delay(10);

                // The entry inserted at index 0, with OID -1 and the LBL_NA text, gives the spec
                // and project pickers a not-selected choice. BeforeSave treats OID -1 as empty.
                specList = AppVALVIVIO.odService.GetSpecCodes(enumSpecCodeType.tyARAP);
                specList.Insert(0, new npIDName { OID = -1, Name = AppLocalization.LBL_NA });

                projectList = AppVALVIVIO.odService.GetProjectCodes();
                projectList.Insert(0, new npIDName { OID = -1, Name = AppLocalization.LBL_NA });

                foreach (var x in specList) { pkSpec.Items.Add(x.Name); }

                foreach (var x in projectList) { pkProject.Items.Add(x.Name); }

                // Currencies are added as returned, with no extra entry, so index 0 is the first
                // real currency.
                currencyList = AppVALVIVIO.odService.GetCurrencies();
                foreach (var x in currencyList) { pkCurrency.Items.Add(x.Name); }
                // FindIndex returns -1 when a stored code is missing from the fresh list, leaving
                // that picker with no selection. For example, a SpecCode found at position 3 in
                // specList sets SpecCodeSelectedIndex to 3.
                if (record.SpecCode != null) { record.SpecCodeSelectedIndex = specList.FindIndex(x => x.OID == record.SpecCode); }
                if (record.ProjectCode != null) { record.ProjectCodeIndex = projectList.FindIndex(x => x.OID == record.ProjectCode); }
                if (record.Currency != null) { record.CurrencySelectedIndex = currencyList.FindIndex(x => x.OID == record.Currency); }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; nothing is logged and no retry is
                // attempted.
                this.OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = ex.Message });
            }
        }
        /// <summary>
        /// Forwards notifications to the running application, which must be an NSApplication for
        /// this call to reach a handler.
        /// </summary>
        public void OnNotify(NSNotify data) { (Application.Current as NSApplication).OnNotify(data); }

        public void RefreshPage()
        {

        }
    }
}
