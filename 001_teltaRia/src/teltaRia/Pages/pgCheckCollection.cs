/*
 * Builds a form for entering a check collection against one current account. Each input is bound
 * to an NSCollection record through the page's BindingContext. While building the layout, the page
 * reads unsent collection and slip totals from the local database and the account balance from
 * odService, and shows them as a summary card. The spec and project pickers are filled later on
 * the main thread, and BeforeSave uses those lists to turn selected indexes into codes. The
 * toolbar items call SaveCollection, which validates, then either opens a manual closure page or
 * saves, optionally prints, pops the page and may open a new prefilled page.
 */
using Acr.UserDialogs;
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.UI;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using Rg.Plugins.Popup.Extensions;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Net.Mobile.Forms;
using teltaRia.Resx;
using mobileNSCoreLib.Paging;
using DLToolkit.Forms.Controls;

namespace teltaRia.Pages
{
    /// <summary>
    /// Page implementing INSPage; notifications go to the running NSApplication through OnNotify,
    /// and RefreshPage does nothing.
    /// </summary>
    public class pgCheckCollection : ContentPage, INSPage
    {
        /// <summary>
        /// Entries kept as fields; each is created in ConstructUI and its Text is bound to a record
        /// property at the end of that method.
        /// </summary>
        Entry edtAmount, edtDescription, edtReceiptNo, edtSerialNo;
        /// <summary>
        /// pkSpec and pkProject are filled by PopulateSelectionItems and bound by selected index.
        /// pkBank is filled from GetBanks only when P0509 is true, and it is bound by selected item
        /// to BankName.
        /// </summary>
        Picker pkSpec, pkProject, pkBank;
        /// <summary>
        /// Lists parallel to the pkSpec and pkProject items: position i in a picker matches element
        /// i here. BeforeSave relies on this when it maps a selected index to an OID, so
        /// PopulateSelectionItems must have run before BeforeSave indexes these lists.
        /// </summary>
        List<npIDName> specList = new List<npIDName>(), projectList = new List<npIDName>();
        /// <summary>
        /// The collection being edited. It is also the BindingContext, so the bound controls write
        /// into it, and SaveCollection saves this same object.
        /// </summary>
        private NSCollection record;
        Entry edtBranch;
        Entry edtDebtor;
        /// <summary>
        /// The account the collection belongs to, taken from record.CurrAcc in ConstructUI. It is
        /// used for the balance lookup, the settlement-type checks, log entries and the VCurrAcc of
        /// the next record in save-and-new.
        /// </summary>
        NSCurrAcc currAcc = null;
        /// <summary>
        /// Takes the record to edit. The controls, bindings and toolbar are built synchronously
        /// here, while the picker lists load afterwards on the main thread.
        /// </summary>
        public pgCheckCollection(NSCollection source)
        {
            record = source;
            ConstructUI();
        }

        /// <summary>
        /// Builds the entire page in this order: controls, summary totals, the card layout, toolbar
        /// items, queued picker loading, bank items and finally the bindings.
        /// </summary>
        private void ConstructUI()
        {
            Title = AppLocalization.BTN_CHECKCOLLECTION;
            Icon = null;
            // currAcc is set before anything else because the balance lookup below and the toolbar
            // condition both read it, and both dereference it, so the record must carry an
            // account.
            currAcc = record.CurrAcc;
            // Xamarin.Forms passes a page's BindingContext down to its child controls, so the
            // SetBinding calls at the end of this method resolve their paths against record.
            this.BindingContext = record;

            // The numeric keyboard only limits the on-screen keys; the typed text still reaches
            // record.Amount through the Text binding set further down.
            edtAmount = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Numeric };
            // Button beside the amount entry that opens the amount keypad popup; see
            // BtAmount_Clicked.
            Button btAmount = new Button { Style = Styles.EntryKeypadButtonStyle };
            btAmount.Clicked += BtAmount_Clicked;

            pkBank = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand };

            // Neither child sets a row or column, so both sit in row 0, column 0 of this grid and
            // are drawn over one another.
            Grid grdAmount = new Grid
            {
                Padding = new Thickness(0, 0, 0, 0),
                Children =
                {
                    edtAmount,btAmount
                }
            };

            edtDescription = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            edtDebtor = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            edtSerialNo = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            edtBranch = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            edtReceiptNo = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };

            pkSpec = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand };
            pkProject = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand };
            // The controls created from here on are locals, not fields; after construction they
            // are reached only through their bindings.
            DatePicker dpDueDate = new DatePicker { HorizontalOptions = LayoutOptions.FillAndExpand };
            Entry edtBankName = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            Entry edtPaymentPlace = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            Entry edtAccountNo = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            Entry edtIBANNo = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand, Keyboard = Keyboard.Text };
            Switch swEndorsement = new Switch();

            // With P0509 true, the bank is chosen from pkBank and the free-text edtBankName is
            // hidden; otherwise pkBank is hidden and edtBankName keeps its default visibility.
            // Both bind to BankName, so either path fills the same record property.
            if (ParamHelper.GetBoolParameterValue("P0509"))
            {
                pkBank.IsVisible = true;
                edtBankName.IsVisible = false;
            }
            else
                pkBank.IsVisible = false;

            // Only element [2] of this array is read, for the balance row in the last card.
            double[] currAccBalance = AppVALVIVIO.odService.GetCurrAccBalance(currAcc);

            // Uses record.CurrAcc directly, the same object just stored in currAcc, and shows its
            // code and name separated by a comma.
            Label lbCurrAcc = new Label { Text = record.CurrAcc.Code + "," + record.CurrAcc.Name, FontAttributes = FontAttributes.Bold };

            // Running totals for the summary card. Each row in the card is visible only when its
            // total is above zero.
            double TotalCash = 0, TotalCreditCard = 0, TotalDebtSlip = 0, TotalBankAccount = 0;
            // Groups ECollection rows with IsSend = 0 by CType and sums Amount times ExRate, so
            // each result row carries one type and its rate-adjusted total. For example, two such
            // rows of one type, 100 at rate 1 and 50 at rate 2, give a single row with 200. The
            // using block disposes the query when reading ends.
            using (IDbQuery sq = AppVALVIVIO.dbService.database.CreateQuery($"select CType, SUM(Amount * ExRate) as TotalAmount from ECollection where IsSend = 0 group by CType"))

            {

                // Each row's type is compared with the enum values one by one. A type matching
                // none of them is ignored, and Check and Note both add into TotalDebtSlip.
                while (sq.Read())
                {
                    // SQL SUM gives NULL when every summed value is NULL, so a null total is
                    // skipped instead of being cast.
                    double? TotalAmount = sq.GetValueDouble(1);
                    if (TotalAmount != null)
                    {
                        if (System.Convert.ToInt32(sq.GetValueInt32(0)) == (int)(enumCollectionType.Cash))
                            TotalCash += (double)TotalAmount;
                        if (System.Convert.ToInt32(sq.GetValueInt32(0)) == (int)(enumCollectionType.CreditCard))
                            TotalCreditCard += (double)TotalAmount;
                        if (System.Convert.ToInt32(sq.GetValueInt32(0)) == (int)(enumCollectionType.Check) || System.Convert.ToInt32(sq.GetValueInt32(0)) == (int)(enumCollectionType.Note))
                            TotalDebtSlip += (double)TotalAmount;
                        if (System.Convert.ToInt32(sq.GetValueInt32(0)) == (int)(enumCollectionType.BankTrn))
                            TotalBankAccount += (double)TotalAmount;
                    }
                }
               
            }

            // Adds the summed GrandTotal of EProductSlip rows matching the fixed filter values
            // shown into TotalCash, so the cash row can be visible even with no cash collections.
            // The aggregate has no GROUP BY and returns one row, which is NULL when nothing
            // matches.
            using (IDbQuery sq = AppVALVIVIO.dbService.database.CreateQuery($"select SUM(GrandTotal) as TotalAmount from EProductSlip where IsSend = 0 and Type = 10 and IsCanceled = 0 and PaymentMethod = 0"))

            {
                
                // A single Read rather than a loop, because an ungrouped aggregate yields exactly
                // one row.
                if (sq.Read())
                {
                    double? TotalAmount = sq.GetValueDouble(0);
                    if (TotalAmount != null)
                        TotalCash += (double)TotalAmount;
                }
            }

            // Summary card for the totals computed above. It is not placed at the top level but
            // inside the balance card at the bottom of the page.
            Frame fmCol = new Frame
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
                          new Label
                          {
                             // Heading text that stays visible even when every total row below is
                             // hidden, for example when there are no rows with IsSend = 0.
                             Text = AppLocalization.MSG_VISITCOLLECTION,
                             HorizontalOptions = LayoutOptions.FillAndExpand,
                             TextColor = Color.Black,
                             FontAttributes = FontAttributes.Italic,
                          },

                          new StackLayout
                          {
                             HorizontalOptions = LayoutOptions.FillAndExpand,
                             Orientation = StackOrientation.Horizontal,
                             IsVisible = TotalCash > 0,
                             Children =
                             {
                               new Label
                               {
                                    // This row is hidden unless TotalCash is above zero. The
                                    // amount uses the pattern #,##0.00#, which shows two or three
                                    // decimals with grouping, so 1234.5 renders as 1,234.50 under
                                    // comma-grouping cultures. The LCRNC value is appended, and
                                    // the Properties indexer throws if that key is missing.
                                    Text = AppLocalization.LBL_CASH.ToUpper(),
                                    HorizontalOptions = LayoutOptions.Start,
                                    TextColor = Color.Black,
                                    FontAttributes = FontAttributes.Bold,
                               },
                               new Label
                               {
                                   Text = $"{TotalCash:#,##0.00#}{ Application.Current.Properties["LCRNC"]}",
                                   HorizontalOptions = LayoutOptions.EndAndExpand,
                                   TextColor = Color.Black,
                                   FontAttributes = FontAttributes.Bold,
                                   FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal)
                               }
                             },
                          },

                          new StackLayout
                          {
                             HorizontalOptions = LayoutOptions.FillAndExpand,
                             Orientation = StackOrientation.Horizontal,
                             IsVisible = TotalCreditCard > 0,
                             Children =
                             {
                               new Label
                               {
                                    // Same layout as the cash row, driven by TotalCreditCard.
                                    Text = AppLocalization.LBL_CREDITC.ToUpper(),
                                    HorizontalOptions = LayoutOptions.Start,
                                    TextColor = Color.Black,
                                    FontAttributes = FontAttributes.Bold,
                               },
                               new Label
                               {
                                   Text = $"{TotalCreditCard:#,##0.00#}{ Application.Current.Properties["LCRNC"] }",
                                   HorizontalOptions = LayoutOptions.EndAndExpand,
                                   TextColor = Color.Black,
                                   FontAttributes = FontAttributes.Bold,
                                   FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal)
                               }
                             },
                          },

                          new StackLayout
                          {
                             HorizontalOptions = LayoutOptions.FillAndExpand,
                             Orientation = StackOrientation.Horizontal,
                             IsVisible = TotalDebtSlip > 0,
                             Children =
                             {
                               new Label
                               {
                                    // The heading joins LBL_CHECK and LBL_PNOTE because
                                    // TotalDebtSlip adds both the Check and Note types.
                                    Text = $"{AppLocalization.LBL_CHECK.ToUpper()}/{AppLocalization.LBL_PNOTE.ToUpper()}",
                                    HorizontalOptions = LayoutOptions.Start,
                                    TextColor = Color.Black,
                                    FontAttributes = FontAttributes.Bold,
                               },
                               new Label
                               {
                                   Text = $"{TotalDebtSlip:#,##0.00#}{ Application.Current.Properties["LCRNC"] }",
                                   HorizontalOptions = LayoutOptions.EndAndExpand,
                                   TextColor = Color.Black,
                                   FontAttributes = FontAttributes.Bold,
                                   FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal)
                               }
                             },
                          },

                          new StackLayout
                          {
                             HorizontalOptions = LayoutOptions.FillAndExpand,
                             Orientation = StackOrientation.Horizontal,
                             IsVisible = TotalBankAccount > 0,
                             Children =
                             {
                               new Label
                               {
                                    // This heading is a fixed literal rather than an
                                    // AppLocalization resource; the row shows TotalBankAccount.
                                    Text = "BANKA",
                                    HorizontalOptions = LayoutOptions.Start,
                                    TextColor = Color.Black,
                                    FontAttributes = FontAttributes.Bold,
                               },
                               new Label
                               {
                                   Text = $"{TotalBankAccount:#,##0.00#}{ Application.Current.Properties["LCRNC"]}",
                                   HorizontalOptions = LayoutOptions.EndAndExpand,
                                   TextColor = Color.Black,
                                   FontAttributes = FontAttributes.Bold,
                                   FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal)
                               }
                             },
                          },
                       }
                }
            };

            // Holds stkDetail, which is set as its Content once the layout is built, so the whole
            // form scrolls as one unit.
            ScrollView sv = new ScrollView();
            // Four cards stacked top to bottom: the account label, the check details, the spec and
            // project pickers, and the balance card that contains the summary card.
            StackLayout stkDetail = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Colors.HavyLightGrey,
                Children =
                {
                    new Frame
                    {
                        // Account card showing only lbCurrAcc.
                        Margin = new Thickness(10, 6, 10, 6),
                        BorderColor = Colors.OutLineColor,
                        HasShadow = Styles.HasCardGroupShadow,
                        Content = new StackLayout
                        {
                            Padding = new Thickness(8, 8, 8, 8),
                            Orientation = StackOrientation.Vertical,
                            BackgroundColor = Color.White,
                            Children =
                            {
                                lbCurrAcc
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
                            Children =
                            {
                                  new StackLayout
                                  {
                                     // Each field is a vertical pair of an uppercase caption and
                                     // its control, in on-screen order. When P0640 is true, the
                                     // bank name, branch, account number and serial number
                                     // captions get a (*) prefix, matching the fields BeforeSave
                                     // then requires. The bank name pair holds both edtBankName
                                     // and pkBank, and only one of them is visible.
                                     Orientation = StackOrientation.Vertical,
                                     Children =
                                     {
                                        new Label{Text = AppLocalization.LBL_RECEIPTNO.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        edtReceiptNo
                                     }
                                  },

                                  new StackLayout
                                  {
                                     Orientation = StackOrientation.Vertical,
                                     Children =
                                     {
                                        new Label{Text = AppLocalization.LBL_DESCRIPTION.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        edtDescription
                                     }
                                  },

                                  new StackLayout
                                  {
                                     Orientation = StackOrientation.Vertical,
                                     Children =
                                     {
                                        new Label{Text  =AppLocalization.LBL_DUEDATE.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        dpDueDate
                                     }
                                  },

                                  new StackLayout
                                  {
                                     Orientation = StackOrientation.Vertical,
                                     Children =
                                     {
                                        new Label{Text = $"{(ParamHelper.GetBoolParameterValue("P0640") ? "(*)" : "")}{AppLocalization.LBL_BANKNAME.ToUpper()}", TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        edtBankName,
                                        pkBank
                                     }
                                  },

                                  new StackLayout
                                  {
                                     Orientation = StackOrientation.Vertical,
                                     Children =
                                     {
                                        new Label{Text = $"{(ParamHelper.GetBoolParameterValue("P0640") ? "(*)" : "")}{AppLocalization.LBL_BRANCH.ToUpper()}", TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        edtBranch
                                     }
                                  },

                                  new StackLayout
                                  {
                                     Orientation = StackOrientation.Vertical,
                                     Children =
                                     {
                                        new Label{Text = $"{(ParamHelper.GetBoolParameterValue("P0640") ? "(*)" : "")}{AppLocalization.LBL_ACCOUNTNO.ToUpper()}", TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        edtAccountNo
                                     }
                                  },

                                  new StackLayout
                                  {
                                     Orientation = StackOrientation.Vertical,
                                     Children =
                                     {
                                        new Label{Text = $"{(ParamHelper.GetBoolParameterValue("P0640") ? "(*)" : "")}{AppLocalization.LBL_SERIALNO.ToUpper()}", TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        edtSerialNo
                                     }
                                  },

                                  new StackLayout
                                  {
                                     Orientation = StackOrientation.Vertical,
                                     Children =
                                     {
                                        new Label{Text = AppLocalization.LBL_IBANNO.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        edtIBANNo
                                     }
                                  },

                                  new StackLayout
                                  {
                                     Orientation = StackOrientation.Vertical,
                                     Children =
                                     {
                                        new Label{Text = AppLocalization.LBL_PLACEOFPAYMENT.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        edtPaymentPlace
                                     }
                                  },

                                  new StackLayout
                                  {
                                     Orientation = StackOrientation.Vertical,
                                     Children =
                                     {
                                        new Label{Text = AppLocalization.LBL_AMOUNT.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        grdAmount
                                     }
                                  },

                                  new StackLayout
                                  {
                                     Orientation = StackOrientation.Vertical,
                                     Children =
                                     {
                                        new Label{Text = AppLocalization.LBL_ENDORSEMENT.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        swEndorsement
                                     }
                                  },

                                  new StackLayout
                                  {
                                     Orientation = StackOrientation.Vertical,
                                     Children =
                                     {
                                        new Label{Text = AppLocalization.LBL_DEBTOR.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        edtDebtor
                                     }
                                  },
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
                            Children =
                            {
                                  new StackLayout
                                  {
                                     // Pickers whose selected indexes bind to
                                     // SpecCodeSelectedIndex and ProjectCodeIndex; BeforeSave
                                     // converts those indexes into codes.
                                     Orientation = StackOrientation.Vertical,
                                     Children =
                                     {
                                        new Label{Text = AppLocalization.LBL_SPECCODE.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        pkSpec
                                     }
                                  },

                                  new StackLayout
                                  {
                                     Orientation = StackOrientation.Vertical,
                                     Children =
                                     {
                                        new Label{Text =AppLocalization.LBL_PROJECTCODE.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },
                                        pkProject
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
                                  new StackLayout
                                  {
                                     // Balance row, drawn on the green card above the summary.
                                     Orientation = StackOrientation.Horizontal,
                                     HorizontalOptions = LayoutOptions.FillAndExpand,
                                     Children =
                                     {
                                        new Label
                                        {
                                           // The value label beside this caption shows
                                           // currAccBalance[2], read once when the page is built,
                                           // in a larger font than the summary rows.
                                           Text = AppLocalization.LBL_BALANCE.ToUpper(),
                                           HorizontalOptions = LayoutOptions.Start,
                                           TextColor = Color.Black,
                                           FontAttributes = FontAttributes.Bold,
                                        },

                                        new Label
                                        {
                                           Text =$"{currAccBalance[2]:#,##0.00#}{ Application.Current.Properties["LCRNC"]}",
                                           HorizontalOptions = LayoutOptions.EndAndExpand,
                                           TextColor = Color.Black,
                                           FontAttributes = FontAttributes.Bold,
                                           FontSize = FontSizeHelper.GetFontSize(NSFontSize.Large)
                                        }
                                     },
                                  },
                                  fmCol
                            }
                        }
                    },
                },
            };

            // Content is set once the layout is complete; the toolbar items and bindings are added
            // afterwards.
            sv.Content = stkDetail;
            this.Content = sv;

            // The save-and-new item is added only for a new record whose account settlement type
            // is not Manuel; existing records and Manuel accounts get only the plain save item.
            if (record.IsNew && currAcc.AccountSettlementType != enumCurrAccSettlementType.Manuel)
            {
                // Both toolbar handlers share one shape: they require Amount above zero and then
                // call SaveCollection. Otherwise the handler logs a Warn entry and shows
                // MSG_AMOUNTZERO without saving.
                ToolbarItems.Add(new ToolbarItem(""
                 , null, async () =>
                 {
                     if (record.Amount > 0)
                     {
                         try
                         {
                             // Passing true makes SaveCollection push a new prefilled page after a
                             // successful direct save.
                             SaveCollection(true);
                         }
                         catch (Exception ex)
                         {
                             // Logs under the Check module with the account OID, shows the message
                             // as WarnToUser, and returns.
                             AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Check, currAcc.OID, "COLLECTION.Saving() => " + ex.Message);
                             OnNotify(new NSNotify { Type = enumNotifyType.WarnToUser, Data = AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                             return;
                         }
                     }
                     else
                     {
                         // A zero or negative amount is both logged as Warn and shown as a Warn
                         // notification; nothing is saved.
                         AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Check, currAcc.OID, "COLLECTION.Saving() => " + AppLocalization.MSG_AMOUNTZERO);
                         OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = AppLocalization.MSG_AMOUNTZERO });
                     }
                 })

                {
                    // Priority 2, against 1 on the plain save item, sets the order of the two
                    // primary toolbar items.
                    Text = "KAYDET&YENİ",
                    Priority = 2,
                    Order = ToolbarItemOrder.Primary,
                });
            }

            // Plain save item, added for every record regardless of IsNew or settlement type.
            ToolbarItems.Add(new ToolbarItem(""
                 , null, () =>
                 {
                     if (record.Amount > 0)
                     {
                         try
                         {
                             // false: after a direct save the page is popped and no follow-up page
                             // opens.
                             SaveCollection(false);
                         }
                         catch (Exception ex)
                         {
                             AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Check, currAcc.OID, "COLLECTION.Saving() => " + ex.Message);
                             OnNotify(new NSNotify { Type = enumNotifyType.WarnToUser, Data = AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                             return;
                         }
                     }
                     else
                     {
                         AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Check, currAcc.OID, "COLLECTION.Saving() => " + AppLocalization.MSG_AMOUNTZERO);
                         OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = AppLocalization.MSG_AMOUNTZERO });
                     }
                 })
            {
                Text = AppLocalization.BTN_SAVE,
                Priority = 1,
                Order = ToolbarItemOrder.Primary,
            });

            // Queues picker loading to run later on the main thread, so the spec and project
            // pickers stay empty until PopulateSelectionItems finishes.
            Device.BeginInvokeOnMainThread(async () => await PopulateSelectionItems());

            // Same P0509 test as above: bank names are added only when pkBank is the visible bank
            // input. The items are plain names, so the BankName binding stores the chosen name
            // string.
            if (ParamHelper.GetBoolParameterValue("P0509"))
            {
                var allbanks = AppVALVIVIO.odService.GetBanks();
                foreach (npIDName id in allbanks)
                {
                    pkBank.Items.Add(id.Name);
                }
            }

            // Bindings are attached last. Entry.Text, Picker.SelectedIndex, Picker.SelectedItem,
            // DatePicker.Date and Switch.IsToggled bind two-way by default, so edits flow back
            // into record.
            edtAmount.SetBinding(Entry.TextProperty, "Amount");
            edtDescription.SetBinding(Entry.TextProperty, "Description");
            edtSerialNo.SetBinding(Entry.TextProperty, "SerialNo");
            edtReceiptNo.SetBinding(Entry.TextProperty, "ReceiptNumber");
            pkProject.SetBinding(Picker.SelectedIndexProperty, "ProjectCodeIndex");
            pkSpec.SetBinding(Picker.SelectedIndexProperty, "SpecCodeSelectedIndex");
            edtAccountNo.SetBinding(Entry.TextProperty, "AccountNo");
            edtPaymentPlace.SetBinding(Entry.TextProperty, "PaymentPlace");
            edtIBANNo.SetBinding(Entry.TextProperty, "IBANNo");
            // edtBankName and pkBank both target BankName, so whichever one is visible feeds the
            // same property that BeforeSave checks under P0640.
            edtBankName.SetBinding(Entry.TextProperty, "BankName");
            pkBank.SetBinding(Picker.SelectedItemProperty, "BankName");
            edtBranch.SetBinding(Entry.TextProperty, "BankBranch");
            // DueDate feeds the day-limit, year and past-date checks in BeforeSave and the
            // same-day question in SaveCollection.
            dpDueDate.SetBinding(DatePicker.DateProperty, "DueDate");
            swEndorsement.SetBinding(Switch.IsToggledProperty, "IsEnd");
            edtDebtor.SetBinding(Entry.TextProperty, "Debtor");
        }

        /// <summary>
        /// Opens the amount keypad popup. When it is dismissed, the keypad's value is written to
        /// record.Amount.
        /// </summary>
        private void BtAmount_Clicked(object sender, EventArgs e)
        {
            ppKeypad keypad = new ppKeypad(Popups.enumKeypadType.Amount);
            keypad.OnDismiss += (object s, KeypadDismissEvent ev) =>
            {
                keypad.OnDismiss -= (object sx, KeypadDismissEvent ex) =>
                {
                   
                };
                // The value goes to the bound record, not to edtAmount directly.
                record.Amount = keypad.value;
            };
            // PushPopupAsync is not awaited, so this method returns while the popup is open, and
            // the assignment happens later in the OnDismiss handler.
            Navigation.PushPopupAsync(keypad);
        }

        /// <summary>
        /// Runs the save flow: BeforeSave, a confirmation when the due date is today, then either
        /// manual closure or a direct save. A direct save is followed by an optional print, popping
        /// this page and, when saveandNew is true, pushing a new page. Any exception inside is
        /// logged and shown as WarnToUser by the outer catch.
        /// </summary>
        private async void SaveCollection(bool saveandNew)
        {
            try
            {
            // A false result means a rule failed or the user cancelled at a prompt; nothing more
            // happens here.
            if (await BeforeSave())
            {
                // Compares full DateTime values, so this matches only when DueDate is today's date
                // with a zero time part, as DateTime.Today has.
                if (record.DueDate == DateTime.Today)
                {
                    // string.Format with no arguments returns the resource text as is. Cancel
                    // aborts with a Warn notice, and Continue goes on to the save.
                    if (!await DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.WARN_ASKDUEDATESAMEASTODAY), AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL))
                    {
                        OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = AppLocalization.WARN_PROCESSABORTED });
                        return;
                    }
                }

                // For a Manuel settlement account where CheckHasCloser returns true, control
                // passes to pgManuelClosure with the record, its OID as a string and the amount
                // cast to double. No save call is made here, and this page stays on the stack.
                // When the app comes back to this page with TMPCOLLOK set to Y, OnAppearing pops
                // it.
                if (currAcc.AccountSettlementType == enumCurrAccSettlementType.Manuel && CollectionUtil.CheckHasCloser(currAcc.OID))
                    await Navigation.PushAsync(new pgManuelClosure(currAcc, record, record.OID.ToString(), (double)record.Amount, false));
                else
                {
                    // The save runs before any popping, so an exception here goes to the outer
                    // catch and leaves the page open with the entered values.
                    AppVALVIVIO.odService.SaveCheckCollection(record, currAcc);

                    // A non-empty string parameter P0686 turns on the print question; when it is
                    // null or empty, the flow skips straight to pop and notify.
                    if (!string.IsNullOrEmpty(ParamHelper.GetStringParameterValue("P0686")))
                    {
                        if (await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.ASK_PRINT, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                        {
                            try
                            {
                                // Print failures are caught here and reported without stopping the
                                // flow: the collection is already saved, so the page is still
                                // popped and success is still shown.
                                PrintHelper printHelper = new PrintHelper();
                                printHelper.PrintCollection(record);
                            }
                            catch (Exception ex)
                            {
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Check, currAcc.OID, "COLLECTION.Saving() => " + ex.Message);
                                OnNotify(new NSNotify { Type = enumNotifyType.WarnToUser, Data = AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
                            }

                            // After PopAsync, the follow-up page is pushed through the
                            // NSMasterPage stored under AMP, not through this page's Navigation.
                            // AMP must hold an NSMasterPage, because the as cast yields null
                            // otherwise and the call then throws.
                            await Navigation.PopAsync();
                            OnNotify(new NSNotify { Type = enumNotifyType.Information, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                            // The next record copies the entry fields of this one except Amount,
                            // which is reset to 0. It gets a new Guid OID and a new receipt number
                            // from CollectionUtil, Type is fixed to Check, and VCurrAcc is set to
                            // currAcc.
                            if (saveandNew)
                                await (Application.Current.Properties["AMP"] as NSMasterPage).Navigation.PushAsync(new pgCheckCollection(new NSCollection
                                {
                                    CurrAcc = record.CurrAcc,
                                    VCurrAcc = currAcc,
                                    OID = Guid.NewGuid(),
                                    Type = enumCollectionType.Check,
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
                                }));

                        }
                        else
                        {
                            // Same pop, notify and follow-up sequence as the print branch, taken
                            // when the user declines printing.
                            await Navigation.PopAsync();
                            OnNotify(new NSNotify { Type = enumNotifyType.Information, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                            if (saveandNew)
                                await (Application.Current.Properties["AMP"] as NSMasterPage).Navigation.PushAsync(new pgCheckCollection(new NSCollection
                                {
                                    CurrAcc = record.CurrAcc,
                                    VCurrAcc = currAcc,
                                    OID = Guid.NewGuid(),
                                    Type = enumCollectionType.Check,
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
                                }));
                        }
                    }
                    else
                    {
                        // Same sequence again, used when P0686 is empty and no print question is
                        // asked.
                        await Navigation.PopAsync();
                        OnNotify(new NSNotify { Type = enumNotifyType.Information, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                        if (saveandNew)
                            await (Application.Current.Properties["AMP"] as NSMasterPage).Navigation.PushAsync(new pgCheckCollection(new NSCollection
                            {
                                CurrAcc = record.CurrAcc,
                                VCurrAcc = currAcc,
                                OID = Guid.NewGuid(),
                                Type = enumCollectionType.Check,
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
                            }));
                    }
                }
            }
            }
            catch (Exception ex)
            {
                // Catches anything thrown in the flow, including from the save call and awaited
                // navigation. The method is async void, so this catch is where its failures get
                // logged and shown.
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Check, currAcc.OID, "COLLECTION.Saving() => " + ex.Message);
                OnNotify(new NSNotify { Type = enumNotifyType.WarnToUser, Data = AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message });
            }
        }

        /// <summary>
        /// Prepares and checks the record before saving, returning false at the first failed rule.
        /// Codes are first refreshed from the picker indexes. The checks then run in this order:
        /// the due-day limit, the due-date year, past due dates, required project and spec codes,
        /// and required bank fields, followed under P0562 by the maturity and risk checks.
        /// </summary>
        private async Task<bool> BeforeSave()
        {
            // Codes are cleared first so that a picker left at -1 yields null instead of keeping
            // an earlier value.
            record.ProjectCode = null;
            record.SpecCode = null;

            // Index -1 means no selection. Any other index is looked up in the list built by
            // PopulateSelectionItems, so the picker items and these lists must stay in the same
            // order.
            if (record.ProjectCodeIndex != -1)
                record.ProjectCode = projectList[record.ProjectCodeIndex].OID;
            if (record.SpecCodeSelectedIndex != -1)
                record.SpecCode = specList[record.SpecCodeSelectedIndex].OID;

            // The integer parameter P0641 is a day limit; zero or a negative value turns the check
            // off.
            int max_day = ParamHelper.GetIntParameterValue("P0641");
            

            // The days ahead are truncated to an int. With max_day 30, a due date 31 days out
            // fails (31 > 30) and one 30 days out passes. The message gives today plus max_day, in
            // dd.MM.yyyy form, as the latest allowed date.
            if (max_day > 0)
                if ((int)(record.DueDate - DateTime.Today).TotalDays > max_day)
                {
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Check, currAcc.OID, "COLLECTION.Saving() => Max. Vade Gün aşıldı.");
                    OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = $"Vade Tarihi {string.Format("{0:dd.MM.yyyy}", DateTime.Today.AddDays(max_day))}'den büyük olamaz" });
                    return false;
                }

            // With P0928 true, the due date must fall in the current calendar year; for example,
            // on a December day a due date in the following January fails.
            if (ParamHelper.GetBoolParameterValue("P0928"))
            {
                if (record.DueDate.Year != DateTime.Today.Year)
                {
                    OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = $"Vade Tarihi yılını kontrol ediniz!" });
                    return false;
                }
            }

            // Past due dates are rejected regardless of parameters. Today itself passes here and
            // is asked about later in SaveCollection.
            if (record.DueDate < DateTime.Today)
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Check, currAcc.OID, "COLLECTION.Saving() => Vade Tarihi bugünden küçük olamaz.");
                OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = $"Vade Tarihi bugünden küçük olamaz!" });
                return false;
            }

            // A null or -1 code counts as missing, and the project code is required only when
            // PRM_PRJCODEMATURITY is true.
            if (record.ProjectCode == null || record.ProjectCode == -1)
            {
                if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_PRJCODEMATURITY))
                {
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Check, currAcc.OID, "COLLECTION.Saving() => " + AppLocalization.MSG_PROJECTCODEEMPTY);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = AppLocalization.MSG_PROJECTCODEEMPTY });
                    return false;
                }
            }

            // The spec code is required only when PRM_SPECODE1MATURITY is true.
            if (record.SpecCode == null)
            {
                if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE1MATURITY))
                {
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Check, currAcc.OID, "COLLECTION.Saving() => " + AppLocalization.MSG_SPECCODE1EMPTY);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = AppLocalization.MSG_SPECCODE1EMPTY });
                    return false;
                }
            }

            // P0640 makes the serial number, account number, branch and bank name required,
            // matching the (*) marks on those captions in ConstructUI.
            if (ParamHelper.GetBoolParameterValue("P0640"))
            {
                if (string.IsNullOrEmpty(record.SerialNo) || string.IsNullOrEmpty(record.AccountNo) || string.IsNullOrEmpty(record.BankBranch) ||
                    string.IsNullOrEmpty(record.BankName))
                {
                    // Builds one message from one WARN_EMPTYRECORD entry per empty field, then
                    // logs and shows it together. For example, with the serial number and branch
                    // empty, it holds two formatted entries. Each newline is appended to the field
                    // label inside the format argument.
                    string Warnitem = "";
                    if (string.IsNullOrEmpty(record.SerialNo))
                        Warnitem += string.Format(AppLocalization.WARN_EMPTYRECORD, AppLocalization.LBL_SERIALNO + "\n");
                    if (string.IsNullOrEmpty(record.AccountNo))
                        Warnitem += string.Format(AppLocalization.WARN_EMPTYRECORD, AppLocalization.LBL_ACCOUNTNO + "\n");
                    if (string.IsNullOrEmpty(record.BankBranch))
                        Warnitem += string.Format(AppLocalization.WARN_EMPTYRECORD, AppLocalization.LBL_BRANCH + "\n");
                    if (string.IsNullOrEmpty(record.BankName))
                        Warnitem += string.Format(AppLocalization.WARN_EMPTYRECORD, AppLocalization.LBL_BANKNAME + "\n");

                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.Check, currAcc.OID, "COLLECTION.Saving() => " + Warnitem);
                    OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = Warnitem });
                    return false;
                }
            }

            // Runs only when P0562 is true, the record is not new, and the account's sales order
            // and sales totals add up to more than zero.
            if (ParamHelper.GetBoolParameterValue("P0562"))
                if (!record.IsNew && AppVALVIVIO.odService.GetCurrAccSalesOrderTotals(record.CurrAcc.OID) + AppVALVIVIO.odService.GetCurrAccSalesTotals(record.CurrAcc.OID) > 0)
                {
                    // Maturity check, skipped when the account's RiskActionOnSalesOrder is
                    // NoMaturity. GetMaturity receives the SalesOrder slip type along with the old
                    // and new amounts.
                    if (record.CurrAcc.RiskActionOnSalesOrder != enumRiskAction.NoMaturity)
                    {
                        CurrAccMaturityValues cmValues = record.CurrAcc.GetMaturity(enumSlipType.SalesOrder, record.OldAmount, record.Amount);

                        if (cmValues.IsWarn)
                        {
                            // The default message gives the maturity amount, the average days and
                            // the document count, plus the required minimum collection. When IsAvg
                            // is false, a shorter form with only the required minimum and the
                            // document count replaces it.
                            string mMessage = string.Format(AppLocalization.WARN_MATURITYEXCEEDED, string.Format("{0:#,##0.00#}", cmValues.MaturityAmount) + Application.Current.Properties["LCRNC"]?.ToString() + " / " + cmValues.AvgMaturityDay + "gün (" + cmValues.DocCount + " belge)", string.Format("{0:#,##0.00#}{1}", cmValues.RequiredMinCollection, Application.Current.Properties["LCRNC"]));

                            if (!cmValues.IsAvg)
                                mMessage = string.Format(AppLocalization.WARN_MATURITYEXCEEDED2, string.Format("{0:#,##0.00#}{1} ({2} belge)", cmValues.RequiredMinCollection, Application.Current.Properties["LCRNC"], cmValues.DocCount));

                            // WarnUser lets the user continue or cancel. Block logs, shows a
                            // close-only alert and returns false. Any other action with IsWarn
                            // true goes on to the risk check.
                            if (record.CurrAcc.RiskActionOnSalesOrder == enumRiskAction.WarnUser)
                            {
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.OrderSlip, record.CurrAcc.OID, mMessage);
                                if (!await DisplayAlert(AppLocalization.LBL_WARN, mMessage, AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL))
                                    return false;
                            }
                            else if (record.CurrAcc.RiskActionOnSalesOrder == enumRiskAction.Block)
                            {
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.CashC, record.CurrAcc.OID, mMessage);
                                DisplayAlert(AppLocalization.LBL_WARN, mMessage, AppLocalization.LBL_CLOSE);
                                return false;
                            }
                        }
                    }

                    // The risk check runs after the maturity check whatever that check's action
                    // was, and acts only when RiskAction is not None and RiskAmount is above zero.
                    var riskInfo = NSProductSlip.IsCollectionRisk(record.CurrAcc, record);
                    if (riskInfo.RiskAction != enumRiskAction.None && riskInfo.RiskAmount > 0)
                    {
                        // WarnUser: cancel logs the ASK_RISKEXCEEDED text with the risk total and
                        // amount, shows MSG_ERRWHLSAVE and returns false, while continue leads to
                        // true. Block logs and shows WARN_RISKEXCEEDED with the same two figures
                        // and returns false.
                        if (riskInfo.RiskAction == enumRiskAction.WarnUser)
                        {
                            if (!await DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.ASK_RISKEXCEEDED, string.Format("{0:#,##0.00#}", riskInfo.RiskTotal), string.Format("{0:#,##0.00#}", riskInfo.RiskAmount)), AppLocalization.BTN_CONTINUE, AppLocalization.BTN_CANCEL))
                            {
                                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.OrderSlip, record.CurrAcc.OID, string.Format(AppLocalization.ASK_RISKEXCEEDED, string.Format("{0:#,##0.00#}", riskInfo.RiskTotal), string.Format("{0:#,##0.00#}", riskInfo.RiskAmount)));
                                OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = AppLocalization.MSG_ERRWHLSAVE });
                                return false;
                            }
                        }
                        else if (riskInfo.RiskAction == enumRiskAction.Block)
                        {
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Warn, ODataService.enumMNo.OrderSlip, record.CurrAcc.OID, string.Format(AppLocalization.WARN_RISKEXCEEDED, string.Format("{0:#,##0.00#}", riskInfo.RiskTotal), string.Format("{0:#,##0.00#}", riskInfo.RiskAmount)));
                            DisplayAlert(AppLocalization.LBL_WARN, string.Format(AppLocalization.WARN_RISKEXCEEDED, string.Format("{0:#,##0.00#}", riskInfo.RiskTotal), string.Format("{0:#,##0.00#}", riskInfo.RiskAmount)), AppLocalization.LBL_CLOSE);
                            return false;
                        }
                    }
                }

            // Reached when every enabled check passed or the user chose to continue at each
            // warning.
            return true;
        }

        /// <summary>
        /// Coming back to this page with TMPCOLLOK equal to Y clears the flag and pops the page.
        /// Resetting the flag first keeps a later appearance from popping again. The Properties
        /// indexer requires the TMPCOLLOK key to exist.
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

        /// <summary>
        /// Loads spec codes of type tyCheckPNote and project codes into the pickers and their
        /// parallel lists, then selects the entries matching codes already on the record.
        /// </summary>
        private async Task PopulateSelectionItems()
        {
            // Awaiting the 10 ms delay makes the rest of this method run after the current
            // main-thread work instead of inline.
            await Task.Delay(TimeSpan.FromMilliseconds(10));

            // Items are cleared before the lists are replaced, so pickers and lists stay
            // index-aligned if this method runs again.
            pkSpec.Items.Clear();
            pkProject.Items.Clear();
            specList = AppVALVIVIO.odService.GetSpecCodes(enumSpecCodeType.tyCheckPNote);
            projectList = AppVALVIVIO.odService.GetProjectCodes();

            foreach (npIDName id in specList)
            {
                pkSpec.Items.Add(id.Name);
            }

            foreach (npIDName id in projectList)
            {
                pkProject.Items.Add(id.Name);
            }

            // FindIndex returns -1 when the record's code is not in the list, which leaves the
            // selection empty. For example, a record copied by save-and-new keeps its SpecCode and
            // is reselected here.
            if (record.SpecCode != null)
                record.SpecCodeSelectedIndex = specList.FindIndex(x => x.OID == record.SpecCode.Value);

            if (record.ProjectCode != null)
                record.ProjectCodeIndex = projectList.FindIndex(x => x.OID == record.ProjectCode.Value);
        }

        /// <summary>
        /// Forwards the notification to the application. Application.Current must be an
        /// NSApplication, because the as cast yields null otherwise and the call then throws.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Application.Current as NSApplication).OnNotify(data);
        }

        /// <summary>
        /// Required by INSPage; this page has nothing to refresh.
        /// </summary>
        public void RefreshPage()
        {
        }
    }
}
