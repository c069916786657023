/*
 * Builds a scrollable, read-only information view for a current account inside a Xamarin.Forms
 * page, made of bordered Frame cards that hold labels and buttons. The first constructor shows
 * address, balance, contact, additional-field, risk and category cards. It gets its figures from
 * AppVALVIVIO.odService, from a sales-order risk check and from direct database queries. The
 * second constructor shows a work order summary with address, contact and category cards. Both put
 * their cards in a vertical StackLayout that starts with an edit-button row, wrap it in a
 * ScrollView and set that as Content. Edit and conversion buttons push pgNewPoint through the
 * view's Navigation, and call buttons dial through a platform IPhoneDialer.
 */
using System;
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.UI;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Resx;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    /// <summary>
    /// The visual tree is built completely inside the constructors, and nothing in this class
    /// rebuilds it later. To show changed account values, create a new instance. Every card uses
    /// the same white padded StackLayout inside a Frame with the outline color and the shared
    /// shadow setting. Keep that pattern when adding a card so it matches the others.
    /// </summary>
    public class cwInfo : ContentView
    {
        /// <summary>
        /// This is the account the view was built for. GetRiskInfo and the button commands read it
        /// after the constructor has returned. It must be assigned before GetRiskInfo runs, which
        /// is why both constructors set it first.
        /// </summary>
        NSCurrAcc currAcc;
        ContentPage currAccPage;

        /// <summary>
        /// Builds a temporary product slip with sales-order type, bound to currAcc, and asks it for
        /// risk information through IsRisk. The slip is not saved or added to anything here; it
        /// only supplies the slip type and account context. It reads the field, not a parameter, so
        /// it only works after the constructor has stored the account.
        /// </summary>
        npRiskInfo GetRiskInfo()
        {
            NSProductSlip pSlip = new NSProductSlip();
            pSlip.Type = enumSlipType.SalesOrder;
            pSlip.CurrAcc = currAcc;

            return pSlip.IsRisk();
        }

        #region constructor
        /// <summary>
        /// Full account view. The cards are built first and then appended below the edit row in
        /// this fixed screen order: address, balance, contact, additional fields, risk, category.
        /// The risk check, the maturity and balance lookups and the database queries all run inside
        /// this constructor. Creating the view therefore does service and database work on the
        /// calling thread.
        /// </summary>
        public cwInfo(NSCurrAcc currentAccount, ContentPage page)
        {

            // Assigned before anything else because GetRiskInfo, called further down, reads
            // currAcc rather than the constructor parameter.
            currAcc = currentAccount;

            NSWorkOrder workOrder = null;

            // Selects the account whose open sales-order totals are subtracted on the risk card.
            // It defaults to this account's OID and is replaced by DistributorMainCustomer when
            // that nullable value is set. For example, OID 120 with DistributorMainCustomer 45
            // uses the sales orders of account 45. OID 120 with no distributor uses its own.
            int distributorMainCustomer = currAcc.OID;

            if (currAcc.DistributorMainCustomer != null)
                distributorMainCustomer = (int)currAcc.DistributorMainCustomer;

            // When the application properties hold a work order under "WST", its Address1 and
            // Address2 are written onto currAcc. The address card built below reads those two
            // properties, so it shows the work order's address. The work order is also kept in
            // workOrder, which decides the mobile-phone row of the contact card.
            if (Application.Current.Properties["WST"] != null)
            {
                workOrder = Application.Current.Properties["WST"] as NSWorkOrder;
                currAcc.Address1 = workOrder.Address1;
                currAcc.Address2 = workOrder.Address2;
            }

            // Stored next to the account.
            currAccPage = page;

            // Maturity values for the sales-order slip type, called with two zero arguments. Only
            // DMaturityAmount and DMaturityDay are read, both in the delayed-debt column of the
            // risk card's first row.
            CurrAccMaturityValues curMaturityValues = currAcc.GetMaturity(enumSlipType.SalesOrder, 0, 0);

            // Computed once during construction. The actual-risk label is a snapshot and does not
            // update if orders change while the view is open.
            npRiskInfo riskInfo = GetRiskInfo();

            // The risk frame has two gates. Its own IsVisible comes from the sum computed here.
            // Whether it is added to the page at all is decided near the end by a sum that
            // includes DelayedMaturityDay. The card appears only when the frame is added and this
            // IsVisible is true.
            Frame riskFrame = new Frame() { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, IsVisible = (currentAccount.RiskLimit + currentAccount.Guarantee+ currentAccount.DelayedMaturityAmount + currentAccount.Guarantee > 0) };

            // Three horizontal rows, each with two right-aligned columns. First row: actual risk
            // and delayed debt. Second row: risk limit and guarantee, shown only when RiskLimit +
            // Guarantee > 0. Third row: delayed maturity amount and day, shown only when
            // DelayedMaturityAmount + Guarantee > 0. Each money value has the "LCRNC" application
            // property appended directly after it.
            riskFrame.Content = new StackLayout
            {
                Padding = new Thickness(8, 8, 8, 8),
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                Children = {
                              new StackLayout {
                                // Actual risk is RiskTotalInfo minus the sales-order totals of
                                // distributorMainCustomer. A risk total of 10000 with 2500 in
                                // sales orders prints 7,500.00. The format #,##0.00# gives two to
                                // three decimals: 1234.5 prints 1,234.50 and 1234.5678 prints
                                // 1,234.568. The group and decimal separators follow the current
                                // culture. The delayed-debt column joins the maturity amount and
                                // the maturity day with a slash, then adds a fixed text suffix.
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                  Orientation = StackOrientation.Horizontal,
                                  Spacing = 12,
                                  Children = {
                                      new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_ACTUALRISK.ToUpper(), TextColor = Colors.MediumGrey, HorizontalTextAlignment = TextAlignment.End }, new Label() { Text = string.Format("{0:#,##0.00#}{1}", (riskInfo.RiskTotalInfo - AppVALVIVIO.odService.GetCurrAccSalesOrderTotals(distributorMainCustomer)), Application.Current.Properties["LCRNC"]), TextColor = Colors.DarkGray, HorizontalTextAlignment = TextAlignment.End } } },
                                      new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_DELAYEDDEBT.ToUpper(), TextColor = Colors.MediumGrey, HorizontalTextAlignment = TextAlignment.End }, new Label() { Text = string.Format("{0:#,##0.00#}{1}", curMaturityValues.DMaturityAmount, Application.Current.Properties["LCRNC"]) + "/" + curMaturityValues.DMaturityDay + "gün", TextColor = Colors.DarkGray, HorizontalTextAlignment = TextAlignment.End } } }
                                  }
                              },
                              new StackLayout{
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                  Orientation = StackOrientation.Horizontal,
                                  IsVisible = (currentAccount.RiskLimit + currentAccount.Guarantee > 0),
                                  Spacing = 12,
                                  Children = {
                                      new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_RISKLIMIT.ToUpper(), TextColor = Colors.MediumGrey, HorizontalTextAlignment = TextAlignment.End }, new Label() { Text = string.Format("{0:#,##0.00#}{1}", currentAccount.RiskLimit, Application.Current.Properties["LCRNC"]), TextColor = Colors.DarkGray, HorizontalTextAlignment = TextAlignment.End } } },
                                      new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_GUARANTEE.ToUpper(), TextColor = Colors.MediumGrey, HorizontalTextAlignment = TextAlignment.End }, new Label() { Text = string.Format("{0:#,##0.00#}{1}", currentAccount.Guarantee, Application.Current.Properties["LCRNC"]), TextColor = Colors.DarkGray, HorizontalTextAlignment = TextAlignment.End } } }
                                  }
                              },
                              new StackLayout{
                                  HorizontalOptions = LayoutOptions.FillAndExpand,
                                  Orientation = StackOrientation.Horizontal,
                                  IsVisible = ((currentAccount.DelayedMaturityAmount + currentAccount.Guarantee) > 0),
                                  Spacing = 12,
                                  
                                      Children = {
                                      new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_DELAYEDMATAMOUNT.ToUpper(), TextColor = Colors.MediumGrey, HorizontalTextAlignment = TextAlignment.End }, new Label() { Text = string.Format("{0:#,##0.00#}{1}", currentAccount.DelayedMaturityAmount, Application.Current.Properties["LCRNC"]), TextColor = Colors.DarkGray, HorizontalTextAlignment = TextAlignment.End } } },
                                      new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_DELAYEDMATDAY.ToUpper(), TextColor = Colors.MediumGrey, HorizontalTextAlignment = TextAlignment.End }, new Label() { Text = string.Format("{0:#,##0.00#}", currentAccount.DelayedMaturityDay), TextColor = Colors.DarkGray, HorizontalTextAlignment = TextAlignment.End } } }
                                  }
                              }
                }
            };

        
            // Balance card. Debit and credit sit side by side, and the third balance value is
            // shown below them in the large font size.
            Frame balanceFrame = new Frame() { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow };

            // GetCurrAccBalance returns an array that is read by index. Index 0 is shown under the
            // debit label, index 1 under the credit label, and index 2 as the large figure. The
            // code reads all three indexes, so the array must have at least three entries.
            double[] cBalance = AppVALVIVIO.odService.GetCurrAccBalance(currAcc);

            // The whole card is hidden, debit and credit included, only when cBalance[2] is
            // exactly 0. This is a plain double comparison, so a tiny nonzero value such as 0.0001
            // keeps the card visible.
            balanceFrame.IsVisible = (cBalance[2] != 0);
            balanceFrame.Content = new StackLayout
            {
                Padding = new Thickness(8, 8, 8, 8),
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.White,
                Children = {
                              new StackLayout {
                                  HorizontalOptions = LayoutOptions.FillAndExpand,
                                  Orientation = StackOrientation.Horizontal,
                                  Spacing = 12,
                                  Children = {
                                      new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_DEBIT.ToUpper(), TextColor = Colors.MediumGrey, HorizontalTextAlignment = TextAlignment.End }, new Label() { Text = string.Format("{0:#,##0.00#}{1}", cBalance[0], Application.Current.Properties["LCRNC"]), TextColor = Colors.DarkGray, HorizontalTextAlignment = TextAlignment.End } } },
                                      new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { new Label() { Text = AppLocalization.LBL_CREDIT.ToUpper(), TextColor = Colors.MediumGrey, HorizontalTextAlignment = TextAlignment.End }, new Label() { Text = string.Format("{0:#,##0.00#}{1}", cBalance[1], Application.Current.Properties["LCRNC"]), TextColor = Colors.DarkGray, HorizontalTextAlignment = TextAlignment.End } } }
                                  }
                              },
                              new StackLayout{
                                Padding = new Thickness(0, 10, 0, 0),
                                Orientation = StackOrientation.Vertical,
                                Children =
                                {
                                    new Label() { Text = string.Format("{0:#,##0.00#}{1}", cBalance[2], Application.Current.Properties["LCRNC"]), FontSize = FontSizeHelper.GetFontSize(NSFontSize.Large), TextColor = Colors.DarkGray, HorizontalTextAlignment = TextAlignment.End  }
                                }
                              }
                }
            };

            // Category card. Both names are looked up through odService from Category and
            // AlternativeCategory. The card is always built but only added at the end when at
            // least one of the two is non-null. Once added, both header and value labels appear
            // even if only one category is set.
            Frame cFrame = new Frame() { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow };

            cFrame.Content = new StackLayout
            {
                Padding = new Thickness(8, 8, 8, 8),
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.White,
                Children = {
                              new StackLayout {
                                  Orientation = StackOrientation.Vertical,
                                  Children = {
                                      new Label() { Text = AppLocalization.LBL_CATEGORY.ToUpper(), TextColor = Colors.MediumGrey },
                                      new Label() { Text = AppVALVIVIO.odService.GetCurrAccCategoryName(currentAccount.Category), TextColor = Colors.DarkGray },
                                      new Label() { Text = AppLocalization.LBL_ALTCATEGORY.ToUpper(), TextColor = Colors.MediumGrey },
                                      new Label() { Text = AppVALVIVIO.odService.GetCurrAccAltCategoryName(currentAccount.AlternativeCategory), TextColor = Colors.DarkGray }
                                  }
                              },
                }
            };

            // Decides whether the edit row is visible. It is always true for an account with a
            // negative OID. Otherwise it depends on odService reporting that an edit template
            // exists.
            bool bEditTemplate = false;

            if (currAcc.OID < 0)
                bEditTemplate = true;
            else
                bEditTemplate = AppVALVIVIO.odService.HasCurrAccEditTemplate();

            // Button for converting a potential customer. It is visible only when the boolean
            // parameter "P0998" is on and the account type is PotentialCustomer. Accounts with a
            // negative OID get the gray style; others get green. The button sits inside the edit
            // row, so it also disappears when bEditTemplate is false, even if its own IsVisible is
            // true.
            var potentialButton = new Button
            {
                Style = currAcc.OID < 0 ? Styles.ButtonStyleThemeGray : Styles.ButtonStyleThemeGreen,
                Text = AppLocalization.BTN_POTENTIALTOCUSTOMER,
                IsVisible = ParamHelper.GetBoolParameterValue("P0998") && currAcc.Type == enumCurrAccType.PotentialCustomer,
                Command = new Command(() => {
                    // For a negative OID, the command raises a warning notification through the
                    // current NSApplication and returns. The return keeps pgNewPoint from opening
                    // in conversion mode for such an account.
                    if (currAcc.OID < 0)
                    {
                        (Application.Current as NSApplication).OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = "Lütfen ana sayfa üzerinden veri eşleme yapınız!" });
                        return;
                    }

                    // Opens pgNewPoint for this OID with the Customer rule type. PushAsync is not
                    // awaited: the command returns at once and the page appears when navigation
                    // finishes.
                    Navigation.PushAsync(new pgNewPoint(currAcc.OID, enumFieldCurrAccRuleCurrAccType.Customer));
                })
            };

            // Root vertical stack of the view, with margins of 8 at the sides and 10 at top and
            // bottom. Its first child is the edit row: an empty Start-aligned stack, then an
            // End-aligned horizontal stack holding the conversion and edit buttons. The cards are
            // appended after it further down, so the order of the Add calls is the order on
            // screen.
            var topButton = new StackLayout
            {
                Margin = new Thickness(8, 10, 8, 10),
                Children = {
                         new StackLayout {HorizontalOptions = LayoutOptions.FillAndExpand,
                                IsVisible = bEditTemplate,
                                                          Children = {
                                        new StackLayout { HorizontalOptions = LayoutOptions.Start},
                                        new StackLayout {
                                Orientation = StackOrientation.Horizontal,
                                HorizontalOptions = LayoutOptions.End, Children = {
                          potentialButton,
                          new Button
                          {
                              Text = AppLocalization.BTN_EDIT,
                              Style = Styles.ButtonStyleThemeRed,
                              Command = new Command(() => {
                                    // Edit opens pgNewPoint for the same OID with the None rule
                                    // type, whereas the conversion button passes Customer. The
                                    // page choice depends only on that rule type argument.
                                    Navigation.PushAsync(new pgNewPoint(currAcc.OID, enumFieldCurrAccRuleCurrAccType.None));
                                  })
                          },
                                        }},
                                    }
                                      }
                         }
            };


            // Address card. Address1 is shown on its own line. Address2, District and Province are
            // joined as Address2, a space, District, a slash, Province: values A, B and C show as
            // "A B/C". If any of them is null, string concatenation treats it as empty. The
            // identification number and TAPDK rows each appear only when their value is non-empty.
            var addressFrame = new Frame { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow };
            addressFrame.Content = new StackLayout
            {
                Padding = new Thickness(8, 8, 8, 8),
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.White,
                Children =
                {
                    new StackLayout{
                        Orientation = StackOrientation.Vertical,
                        Children =
                        {
                            new Label(){ Text = AppLocalization.LBL_ADDRESS.ToUpper(), TextColor = Colors.MediumGrey },
                            new Label() { Text = currentAccount.Address1, TextColor = Colors.DarkGray },
                            new Label() { Text = currentAccount.Address2 + " " + currentAccount.District + "/" + currentAccount.Province, TextColor = Colors.DarkGray },
                            new StackLayout{
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Orientation = StackOrientation.Vertical,
                                IsVisible = !string.IsNullOrEmpty(currentAccount.IdentificationNo),
                                Children =
                                {
                                    new Label(){ Text = AppLocalization.LBL_IDENTIFICATIONNO.ToUpper(), TextColor = Colors.MediumGrey },
                                    new Label(){ Text = currentAccount.IdentificationNo, TextColor = Colors.DarkGray }
                                }
                            },
                            new StackLayout{
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Orientation = StackOrientation.Vertical,
                                IsVisible = !string.IsNullOrEmpty(currentAccount.TAPDKNo),
                                Children =
                                {
                                    new Label(){ Text = "TAPDK NO", TextColor = Colors.MediumGrey },
                                    new Label(){ Text = currentAccount.TAPDKNo, TextColor = Colors.DarkGray }
                                }
                            },
                            new StackLayout
                            {
                                Padding = new Thickness(8, 8, 8, 8),
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Orientation = StackOrientation.Horizontal,
                                BackgroundColor = Color.White,
                                Children =
                                {
                                    new StackLayout{
                                        // Only the tax-number value label hides when the number is
                                        // empty; its header stays visible. The tax-office column,
                                        // by contrast, hides entirely when the office is empty.
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Orientation = StackOrientation.Vertical,
                                        Children =
                                        {
                                            new Label(){ Text = AppLocalization.LBL_TAXNUMBER.ToUpper(), TextColor = Colors.MediumGrey },
                                            new Label(){ Text = currentAccount.TaxNumber, TextColor = Colors.DarkGray, IsVisible = !string.IsNullOrEmpty(currentAccount.TaxNumber) }
                                        }
                                    },
                                    new StackLayout{
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Orientation = StackOrientation.Vertical,
                                        IsVisible = !string.IsNullOrEmpty(currentAccount.TaxOffice),
                                        Children =
                                        {
                                            new Label(){ Text = AppLocalization.LBL_TAXOFFICE.ToUpper(), TextColor = Colors.MediumGrey },
                                            new Label(){ Text = currentAccount.TaxOffice, TextColor = Colors.DarkGray }
                                        }
                                    }
                                }
                            },
                        }
                    }
                }
            };

            // Contact card. The e-mail header and value are always shown, even when the address is
            // empty. The phone row appears only when PhoneNumber is non-empty. The mobile row uses
            // the work order's phone when a "WST" work order was loaded, and the account's
            // MobilePhoneNumber otherwise.
            var emailFrame = new Frame { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow };
            emailFrame.Content = new StackLayout
            {
                Padding = new Thickness(8, 8, 8, 8),
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                              new StackLayout {
                                Orientation = StackOrientation.Vertical,
                                Children = {
                                      new Label() { Text = AppLocalization.LBL_EMAIL.ToUpper(), TextColor = Colors.MediumGrey },
                                      new Label() { Text = currentAccount.EMail, TextColor = Colors.DarkGray }
                                  }
                              },
                              new StackLayout {
                                Orientation = StackOrientation.Vertical,
                                IsVisible = !string.IsNullOrEmpty(currentAccount.PhoneNumber),
                                  Children = {
                                      new Label() { Text = AppLocalization.LBL_PHONENUMBER.ToUpper(), TextColor = Colors.MediumGrey },
                                      new StackLayout { HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center, Orientation = StackOrientation.Horizontal, HeightRequest = 48,
                                  Children =
                                  {
                                     new Label() { Text = currentAccount.PhoneNumber, TextColor = Colors.DarkGray, HorizontalOptions = LayoutOptions.FillAndExpand },
                                    new Button() { Text = AppLocalization.LBL_CALL, Style = Styles.ButtonStyleThemeGreen,
                                        Command = new Command(() => {
                                            // The number is read from the account at tap time, not
                                            // taken from the label text, which was fixed when the
                                            // view was built.
                                            string phoneNumber = currentAccount.PhoneNumber;

                                            // The empty check protects the index read below. An
                                            // empty or null number makes the tap do nothing.
                                            if(!string.IsNullOrEmpty(phoneNumber)) {
                                            // Adds a leading zero when it is missing. For example,
                                            // 123 is dialed as 0123, while 0123 is dialed
                                            // unchanged.
                                            if (phoneNumber[0] != '0')
                                           phoneNumber = "0" + phoneNumber;

                                                // Dialing goes through whatever platform
                                                // implementation of IPhoneDialer is registered with
                                                // DependencyService.
                                                DependencyService.Get<IPhoneDialer>().Dial(phoneNumber);
                                            }

                                        })
                                        }
                                  }
                              }
                          }
                              },

                              new StackLayout {
                                Orientation = StackOrientation.Vertical,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                IsVisible = !string.IsNullOrEmpty(workOrder != null ? workOrder.PhoneNumber : currentAccount.MobilePhoneNumber),
                                  Children = {
                                      new Label() { Text = AppLocalization.LBL_MOBILEPHONE.ToUpper(), TextColor = Colors.MediumGrey },
                                      new StackLayout { HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center, Orientation = StackOrientation.Horizontal, HeightRequest = 48,
                                  Children =
                                  {
                                     new Label() { Text = workOrder != null ? workOrder.PhoneNumber : currentAccount.MobilePhoneNumber, TextColor = Colors.DarkGray, HorizontalOptions = LayoutOptions.FillAndExpand },
                                    new Button() { Text = AppLocalization.LBL_CALL, Style = Styles.ButtonStyleThemeGreen,
                                        Command = new Command(() => {
                                            // Uses the same choice as the label: the work order's
                                            // phone when a work order exists, otherwise the
                                            // account's mobile number. The leading-zero rule is
                                            // the same as for the phone row.
                                            string phoneNumber = workOrder != null ? workOrder.PhoneNumber : currentAccount.MobilePhoneNumber;

                                            if(!string.IsNullOrEmpty(phoneNumber)) {
                                            if (phoneNumber[0] != '0')
                                                phoneNumber = "0" + phoneNumber;

                                                DependencyService.Get<IPhoneDialer>().Dial(phoneNumber);
                                            }

                                        })
                                        }
                                  }
                              }
                          }
                              },
                }
            };

            // These three cards come right after the edit row in screen order. The
            // additional-field, risk and category cards may follow, depending on the checks below.
            topButton.Children.Add(addressFrame);
            topButton.Children.Add(balanceFrame);
            topButton.Children.Add(emailFrame);

            // Collects one header label and, for recognized data types, one value label per stored
            // additional-field value. It is wrapped in a card only if the query returned at least
            // one row.
            StackLayout stackPopUpAdditionalFields = new StackLayout { Orientation = StackOrientation.Vertical };

            // Set by the first row read. It stays false for an account with no stored
            // additional-field values, and then the card is left out.
            bool bExistPopup = false;
            // Joins the account's stored additional-field values with their field definitions. The
            // account OID is formatted into the SQL text. Column indexes: 0 field, 1 bool, 2
            // integer, 3 double, 4 date, 5 string, 6 item, 7 data type, 8 field name. The using
            // block disposes the query once all rows are read.
            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select v.AdditionalField, v.BoolValue, v.IntegerValue, v.DoubleValue, v.DateTimeValue, v.StringValue, v.ItemValue, f.DataType, f.Name from CurrAccAddFieldValues v, AddFields f where v.AdditionalField = f.OID and v.CurrAcc = {0} ", currentAccount.OID)))
            {

                while (q.Read())
                {
                    bExistPopup = true;
                    // The field name from column 8, in upper case, becomes the header for every
                    // row. If the data type matches none of the branches below, no value label
                    // follows the header.
                    stackPopUpAdditionalFields.Children.Add(new Label { Text = q.GetValueString(8).ToUpper(), TextColor = Colors.MediumGrey });

                    // Column 7 chooses the value column. Type 0 is a bool: null or false shows No,
                    // only true shows Yes. Type 1 is an integer, 2 a double, 3 a string (null
                    // shows empty text), 4 a date formatted dd.MM.yyyy, and 5 an item reference.
                    // Null values of types 1, 2 and 4 show the not-available text. The data type
                    // is read again for every comparison.
                    if (q.GetValueInt32(7) == 0)
                        stackPopUpAdditionalFields.Children.Add(new Label { Text = q.GetValueBool(1) == null ? AppLocalization.BTN_NO : q.GetValueBool(1) == true ? AppLocalization.BTN_YES : AppLocalization.BTN_NO, TextColor = Colors.DarkGray });
                    else if (q.GetValueInt32(7) == 1)
                        stackPopUpAdditionalFields.Children.Add(new Label { Text = q.GetValueInt32(2) == null ? AppLocalization.LBL_NA : Convert.ToInt32(q.GetValueInt32(2)).ToString(), TextColor = Colors.DarkGray });
                    else if (q.GetValueInt32(7) == 2)
                        stackPopUpAdditionalFields.Children.Add(new Label { Text = q.GetValueDouble(3) == null ? AppLocalization.LBL_NA : Convert.ToDouble(q.GetValueDouble(3)).ToString(), TextColor = Colors.DarkGray });
                    else if (q.GetValueInt32(7) == 3)
                        stackPopUpAdditionalFields.Children.Add(new Label { Text = q.GetValueString(5) == null ? "" : Convert.ToString(q.GetValueString(5)), TextColor = Colors.DarkGray });
                    else if (q.GetValueInt32(7) == 4)
                        stackPopUpAdditionalFields.Children.Add(new Label { Text = q.GetValueDateTime(4) == null ? AppLocalization.LBL_NA : String.Format("{0:dd.MM.yyyy}", Convert.ToDateTime(q.GetValueDateTime(4))), TextColor = Colors.DarkGray });
                    else if (q.GetValueInt32(7) == 5)
                    {
                        // Item-type values hold an AddFieldItems OID in column 6, and a second
                        // query looks up that item's Name. A null OID goes to the else branch and
                        // shows the not-available text. An OID that matches no item adds no value
                        // label, so the header stands alone.
                        if (q.GetValueInt32(6) != null)

                            using (IDbQuery qItem = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select  Name from AddFieldItems where OID = {0}", q.GetValueInt32(6))))
                            {
                                // Only the first matching item row is used. A null Name shows the
                                // not-available text.
                                if (qItem.Read())
                                    stackPopUpAdditionalFields.Children.Add(new Label { Text = qItem.GetValueString(0) == null ? AppLocalization.LBL_NA : Convert.ToString(qItem.GetValueString(0)), TextColor = Colors.DarkGray });

                            }
                        else
                            stackPopUpAdditionalFields.Children.Add(new Label { Text = AppLocalization.LBL_NA, TextColor = Colors.DarkGray });

                    }
                }
            }

            // The additional-field card is placed after the contact card and before the risk and
            // category cards.
            if (bExistPopup)
            {
                var popupAdditionalFieldsFrame = new Frame { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow };
                popupAdditionalFieldsFrame.Content = new StackLayout
                {
                    Padding = new Thickness(8, 8, 8, 8),
                    Orientation = StackOrientation.Vertical,
                    BackgroundColor = Color.White,
                    Children = { stackPopUpAdditionalFields }
                };

                topButton.Children.Add(popupAdditionalFieldsFrame);
            }

            // The risk card is added only when RiskLimit + Guarantee + DelayedMaturityAmount +
            // DelayedMaturityDay is positive. Example: every value 0 except a delayed day of 3.
            // The frame is added, but its own IsVisible, computed without the day, is false, so
            // nothing appears.
            if (currentAccount.RiskLimit + currentAccount.Guarantee + currentAccount.DelayedMaturityAmount + currentAccount.DelayedMaturityDay > 0)
            {
                topButton.Children.Add(riskFrame);
            }

            // The category card goes last, added when either category is set.
            if (currentAccount.Category != null || currentAccount.AlternativeCategory!=null)
            {
                topButton.Children.Add(cFrame);
            }

            // The ScrollView lets the stack of cards grow beyond the screen height and fills the
            // whole view. It becomes the ContentView's content.
            var content = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.HavyLightGrey,
                Content = topButton
            };

            this.Content = content;
        }

        /// <summary>
        /// Work-order view. It has no risk, balance or additional-field cards and no conversion
        /// button. Work order fields come directly from the workOrder parameter, not from the "WST"
        /// property, and the account's address is not overwritten. Cards appear in the order: work
        /// order, address, contact, then category when one is set.
        /// </summary>
        public cwInfo(NSCurrAcc currentAccount, NSWorkOrder workOrder, ContentPage page)
        {
            // Stored so the edit button command can read the OID after construction.
            currAcc = currentAccount;

            currAccPage = page;

            // Category card with the same lookups as in the first view. It is added only when
            // either category is non-null.
            Frame cFrame = new Frame() { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow };

            cFrame.Content = new StackLayout
            {
                Padding = new Thickness(8, 8, 8, 8),
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.White,
                Children = {
                              new StackLayout {
                                  Orientation = StackOrientation.Vertical,
                                  Children = {
                                      new Label() { Text = AppLocalization.LBL_CATEGORY.ToUpper(), TextColor = Colors.MediumGrey },
                                      new Label() { Text = AppVALVIVIO.odService.GetCurrAccCategoryName(currentAccount.Category), TextColor = Colors.DarkGray },
                                      new Label() { Text = AppLocalization.LBL_ALTCATEGORY.ToUpper(), TextColor = Colors.MediumGrey },
                                      new Label() { Text = AppVALVIVIO.odService.GetCurrAccAltCategoryName(currentAccount.AlternativeCategory), TextColor = Colors.DarkGray }
                                  }
                              },
                }
            };

            // Uses the same edit-row rule as the first view: always true for negative OIDs,
            // otherwise decided by the edit-template check.
            bool bEditTemplate = false;

            if (currAcc.OID < 0)
                bEditTemplate = true;
            else
                bEditTemplate = AppVALVIVIO.odService.HasCurrAccEditTemplate();

            // The edit row here holds only the edit button, with no potential-customer conversion.
            var topButton = new StackLayout
            {
                Margin = new Thickness(8, 10, 8, 10),
                Children = {
                         new StackLayout {HorizontalOptions = LayoutOptions.FillAndExpand,
                                IsVisible = bEditTemplate,
                                Children = {
                                        new StackLayout { HorizontalOptions = LayoutOptions.Start},
                                        new StackLayout {
                                HorizontalOptions = LayoutOptions.End, Children = {
                          new Button
                          {
                              Text = AppLocalization.BTN_EDIT,
                              Style = Styles.ButtonStyleThemeRed,
                              Command = new Command(() => {
                                    // Opens pgNewPoint for the account with the None rule type, as
                                    // the first view's edit button does.
                                    Navigation.PushAsync(new pgNewPoint(currAcc.OID, enumFieldCurrAccRuleCurrAccType.None));
                                  })
                          },
                                        }},
                                    }
                                      }
                         }
            };

            // Work order card. It shows the summary, the actual and due dates formatted dd.MM.yyyy
            // HH:mm, and the description. Below that comes the type name, with the sub-type added
            // after a slash only when it is non-empty. Type A with sub-type B shows "A/B", and
            // type A alone shows "A".
            var currentAccountInformationFrame = new Frame() { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow };

            currentAccountInformationFrame.Content = new StackLayout
            {
                Padding = new Thickness(8, 8, 8, 8),
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.White,
                Children = {
                              new StackLayout {
                                  Orientation = StackOrientation.Vertical,
                                  Children = {
                                      new Label() { Text = AppLocalization.LBL_SUMMARY.ToUpper(), TextColor = Colors.MediumGrey },
                                      new Label() { Text = workOrder.Summary, TextColor = Colors.DarkGray },
                                      new StackLayout {
                                          HorizontalOptions = LayoutOptions.FillAndExpand,
                                          Orientation = StackOrientation.Vertical,
                                          Children = {
                                              new Label() { Text = AppLocalization.LBL_ACTUALDATE.ToUpper(), TextColor = Colors.MediumGrey },
                                              new Label() { Text = string.Format("{0:dd.MM.yyyy HH:mm}", workOrder.ActualDate), TextColor = Colors.DarkGray },
                                              new Label() { Text = AppLocalization.LBL_DUEDATE.ToUpper(), TextColor = Colors.MediumGrey },
                                              new Label() { Text = string.Format("{0:dd.MM.yyyy HH:mm}", workOrder.DueDate), TextColor = Colors.DarkGray }
                                          }
                                      },
                                      new Label() { Text = AppLocalization.LBL_DESCRIPTION.ToUpper(), TextColor = Colors.MediumGrey },
                                      new Label() { Text = workOrder.Description, TextColor = Colors.DarkGray },
                                      new StackLayout {
                                          Padding = new Thickness(8, 8, 8, 8),
                                          HorizontalOptions = LayoutOptions.FillAndExpand,
                                          Orientation = StackOrientation.Horizontal,
                                          BackgroundColor = Color.White,
                                          Children = {
                                              new StackLayout {
                                                  HorizontalOptions = LayoutOptions.FillAndExpand,
                                                  Orientation = StackOrientation.Vertical,
                                                  Children = {
                                                      new Label() { Text = workOrder.TypeName + (string.IsNullOrEmpty(workOrder.SubTypeName) ? "" : "/" + workOrder.SubTypeName), TextColor = Colors.DarkGray }
                                                  }
                                              },
                                          }
                                      },
                                  }
                              },
                }
            };

            // Same as the first view's address card but without the TAPDK row. Address1 and
            // Address2 are shown exactly as they are on the passed account.
            var addressFrame = new Frame { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow };
            addressFrame.Content = new StackLayout
            {
                Padding = new Thickness(8, 8, 8, 8),
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.White,
                Children =
                {
                    new StackLayout{
                        Orientation = StackOrientation.Vertical,
                        Children =
                        {
                            new Label(){ Text = AppLocalization.LBL_ADDRESS.ToUpper(), TextColor = Colors.MediumGrey },
                            new Label() { Text = currentAccount.Address1, TextColor = Colors.DarkGray },
                            new Label() { Text = currentAccount.Address2 + " " + currentAccount.District + "/" + currentAccount.Province, TextColor = Colors.DarkGray },
                            new StackLayout{
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Orientation = StackOrientation.Vertical,
                                IsVisible = !string.IsNullOrEmpty(currentAccount.IdentificationNo),
                                Children =
                                {
                                    new Label(){ Text = AppLocalization.LBL_IDENTIFICATIONNO.ToUpper(), TextColor = Colors.MediumGrey },
                                    new Label(){ Text = currentAccount.IdentificationNo, TextColor = Colors.DarkGray }
                                }
                            },
                            new StackLayout
                            {
                                Padding = new Thickness(8, 8, 8, 8),
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Orientation = StackOrientation.Horizontal,
                                BackgroundColor = Color.White,
                                Children =
                                {
                                    new StackLayout{
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Orientation = StackOrientation.Vertical,
                                        Children =
                                        {
                                            new Label(){ Text = AppLocalization.LBL_TAXNUMBER.ToUpper(), TextColor = Colors.MediumGrey },
                                            new Label(){ Text = currentAccount.TaxNumber, TextColor = Colors.DarkGray, IsVisible = !string.IsNullOrEmpty(currentAccount.TaxNumber) }
                                        }
                                    },
                                    new StackLayout{
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Orientation = StackOrientation.Vertical,
                                        IsVisible = !string.IsNullOrEmpty(currentAccount.TaxOffice),
                                        Children =
                                        {
                                            new Label(){ Text = AppLocalization.LBL_TAXOFFICE.ToUpper(), TextColor = Colors.MediumGrey },
                                            new Label(){ Text = currentAccount.TaxOffice, TextColor = Colors.DarkGray }
                                        }
                                    }
                                }
                            },
                        }
                    }
                }
            };

            // In this contact card the mobile row shows only the work order's phone. The account's
            // MobilePhoneNumber is not used here.
            var emailFrame = new Frame { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow };
            emailFrame.Content = new StackLayout
            {
                Padding = new Thickness(8, 8, 8, 8),
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.White,
                Children = {
                              new StackLayout {
                                Orientation = StackOrientation.Vertical,
                                Children = {
                                      new Label() { Text = AppLocalization.LBL_EMAIL.ToUpper(), TextColor = Colors.MediumGrey },
                                      new Label() { Text = currentAccount.EMail, TextColor = Colors.DarkGray }
                                  }
                              },
                              new StackLayout {
                                Orientation = StackOrientation.Vertical,
                                IsVisible = !string.IsNullOrEmpty(currentAccount.PhoneNumber),
                                  Children = {
                                      new Label() { Text = AppLocalization.LBL_PHONENUMBER.ToUpper(), TextColor = Colors.MediumGrey },
                                      new StackLayout { HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center, Orientation = StackOrientation.Horizontal, HeightRequest = 48,
                                  Children =
                                  {
                                     new Label() { Text = currentAccount.PhoneNumber, TextColor = Colors.DarkGray, HorizontalOptions = LayoutOptions.FillAndExpand },
                                    new Button() { Text = AppLocalization.LBL_CALL, Style = Styles.ButtonStyleThemeGreen,
                                        Command = new Command(() => {
                                            // Reads the account's phone at tap time. It is
                                            // empty-checked before the first character is read for
                                            // the leading-zero rule.
                                            string phoneNumber = currentAccount.PhoneNumber;

                                            if(!string.IsNullOrEmpty(phoneNumber)) {
                                            if (phoneNumber[0] != '0')
                                                phoneNumber = "0" + phoneNumber;

                                                DependencyService.Get<IPhoneDialer>().Dial(phoneNumber);
                                            }

                                        })
                                        }
                                  }
                              }
                          }
                              },

                              new StackLayout {
                                Orientation = StackOrientation.Vertical,
                                IsVisible = !string.IsNullOrEmpty(workOrder.PhoneNumber),
                                  Children = {
                                      new Label() { Text = AppLocalization.LBL_MOBILEPHONE.ToUpper(), TextColor = Colors.MediumGrey },
                                      new StackLayout { HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center, Orientation = StackOrientation.Horizontal, HeightRequest = 48,
                                  Children =
                                  {
                                     new Label() { Text = workOrder.PhoneNumber, TextColor = Colors.DarkGray, HorizontalOptions = LayoutOptions.FillAndExpand },
                                    new Button() { Text = AppLocalization.LBL_CALL, Style = Styles.ButtonStyleThemeGreen,
                                        Command = new Command(() => {
                                            // Takes the number from the work order at tap time.
                                            // The zero-prefix rule is the same as for the phone
                                            // row above.
                                            string phoneNumber = workOrder.PhoneNumber;

                                            if(!string.IsNullOrEmpty(phoneNumber)) {
                                            if (phoneNumber[0] != '0')
                                                phoneNumber = "0" + phoneNumber;

                                                DependencyService.Get<IPhoneDialer>().Dial(phoneNumber);
                                            }

                                        })
                                        }
                                  }
                              }
                          }
                              },
                }
            };

            // Cards are appended after the edit row in screen order: work order, address, contact.
            topButton.Children.Add(currentAccountInformationFrame);
            topButton.Children.Add(addressFrame);
            topButton.Children.Add(emailFrame);

            // The category card is added last, when either category is set.
            if (currentAccount.Category != null || currentAccount.AlternativeCategory != null)
            {
                topButton.Children.Add(cFrame);
            }

            // Wraps the card stack so long content can scroll. It becomes the ContentView's
            // content.
            var content = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.HavyLightGrey,
                Content = topButton
            };

            this.Content = content;
        }

        #endregion

    }
}
