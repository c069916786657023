/*
 * Edits one proposal record, the NSProposal stored under "PROPOSAL" in
 * Application.Current.Properties, which is also the page's BindingContext, so every bound control
 * writes its value straight back into that object. ConstructUI reads the proposal and calls
 * PopulateSelectionItems to fill the proposal's picker lists from local database queries filtered
 * by the company under "ACMP". It then builds four card frames and binds the plain fields. The
 * customer is chosen on a pushed list page and read back from Properties["CST"] in OnAppearing.
 * The stage picker's handler shows or hides the outcome sections, and the Save toolbar item
 * requires a current account before handing the proposal to odService.SaveProposal and leaving the
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Uix;
using mobileNSCoreLib.UI;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using ValueType = mobileNSCoreLib.Uix.ValueType;
using teltaRia.Core.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using Xamarin.Essentials;
using Plugin.Media.Abstractions;
using Plugin.Media;
using ImageCircle.Forms.Plugin.Abstractions;
using Xamarin.Forms;
using Plugin.Geolocator;

namespace teltaRia.Pages.CRM
{
    /// <summary>
    /// Page for one proposal's header. All state lives in the controls below and in the shared slip
    /// object, which ConstructUI loads once.
    /// </summary>
    public class pgProposalHead : NSPage
        {
            /// <summary>
            /// Selection pickers. Their ItemsSource and SelectedItem are bound in
            /// PopulateSelectionItems, not in ConstructUI, because the lists they show are created
            /// there.
            /// </summary>
            Picker spSpecCode1, spSpecCode2, spProjectCode, spPaymentMethod;
            DatePicker spActualDate;
            Label txSlipNo;
            /// <summary>
            /// Free-text and numeric entries bound to slip properties at the end of ConstructUI.
            /// txAmount is disabled, so the amount can only be shown here.
            /// </summary>
            Entry txLostDescription, txSummary, txDescription, txAmount, txContactPerson, txPhoneNumber, txEmail, txPayDueDay, txCoverageOfDemand;
            Xamarin.Forms.Switch chWarranty;
            Entry txWarrantyDay;
            Button btnCurrAcc;
        /// <summary>
        /// The proposal being edited. It is the same instance as BindingContext, so the lists
        /// PopulateSelectionItems adds to it and every two-way binding read and write this object.
        /// </summary>
        NSProposal slip = null;
        /// <summary>
        /// Stage drives visibility of the outcome sections. Lost reason is only reachable when
        /// those sections are shown.
        /// </summary>
        Picker spStage, spLostReason;
        DatePicker spCompletionDate, spDispactchDate;
        Entry txFeedback;
        Xamarin.Forms.Switch chDispatched;
        Entry txWinner;
        /// <summary>
        /// Wrappers for the stage-dependent sections. All start hidden and only
        /// SpStage_SelectedIndexChanged turns them on or off.
        /// </summary>
        StackLayout slostreason, swinner, sdispatched, sdispatchdate, scompletiondate, slostdescription;
        /// <summary>
        /// Builds the whole form. The proposal must be read and BindingContext set before
        /// PopulateSelectionItems runs, because that method writes the lists onto slip and binds
        /// pickers against the context.
        /// </summary>
        public override void ConstructUI()
            {
                this.Title = Resx.AppLocalization.LBL_PROPOSALS;

                // The indexer throws if no "PROPOSAL" key was stored before this page was built. A
                // value of another type becomes null through the as cast, and slip is then
                // dereferenced in PopulateSelectionItems and in the toolbar handler.
                slip = ((Application.Current.Properties as System.Collections.Generic.IDictionary<string, object>)["PROPOSAL"] as NSProposal);
                // Setting the context before any SetBinding call means each binding resolves
                // against this proposal as soon as it is created.
                this.BindingContext = slip;
                spSpecCode1 = new Picker();
                spSpecCode2 = new Picker();
                spProjectCode = new Picker();
                txDescription = new Entry
                {
                    TextColor = Colors.DarkGray,
                    FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(NSFontSize.Small)
                };
                spActualDate = new DatePicker();
                spCompletionDate = new DatePicker();
                spLostReason = new Picker();
                spStage = new Picker();
                txWinner = new Entry();
                txFeedback = new Entry();
                
                // Numeric keyboard only limits the on-screen keyboard. The text still reaches
                // CoverageOfDemand through the binding, and the binding handles any conversion.
                txCoverageOfDemand = new Entry { Keyboard = Keyboard.Numeric };
                chDispatched = new Xamarin.Forms.Switch();
                spDispactchDate = new DatePicker();
                txWarrantyDay = new Entry { TextColor = Colors.DarkGray, Keyboard = Keyboard.Numeric, WidthRequest = 120 };
                txPayDueDay = new Entry { TextColor = Colors.DarkGray, Keyboard = Keyboard.Numeric, WidthRequest = 120 };
                // Disabled so the amount is read-only on this page. Its value comes only from the
                // slip's Amount.
                txAmount = new Entry { TextColor = Colors.DarkGray, Keyboard = Keyboard.Numeric, WidthRequest = 120, IsEnabled = false };
                spPaymentMethod = new Picker();

                // Built ahead of the layout tree so it can be placed into the second card as a
                // ready-made child.
                StackLayout sPayment = new StackLayout { Orientation = StackOrientation.Vertical };
                sPayment.Children.Add(new Label { Text = Resx.AppLocalization.LBL_PAYMENTMETHOD, TextColor = Colors.MediumGrey });
                sPayment.Children.Add(spPaymentMethod);

                txSlipNo = new Label();
                txLostDescription = new Entry();
                txSummary = new Entry();
                txContactPerson = new Entry();
                txPhoneNumber = new Entry();
                txEmail = new Entry();
                chWarranty = new Xamarin.Forms.Switch();
                // Shows "..." until an account is chosen. Once one is set, it shows "Code,Name"
                // (see the end of ConstructUI and OnAppearing).
                btnCurrAcc = new Button
                {
                    Style = teltaRia.Core.Helpers.Styles.ButtonEntryStyle,
                    Text = "...",
                    Command = new Command(async () =>
                    {
                        // The filter text is passed as is to the customer list page. The chosen
                        // customer is picked up from Properties["CST"] when this page appears
                        // again.
                        await Navigation.PushAsync(new pgOfflineCustList(" and DistributorMainCustomer is null "), false);
                    })
                };

                // Must run before the layout is assembled, because it fills the picker lists and
                // resolves the stored OIDs into selected items.
                PopulateSelectionItems();

                // Label captions default to localized resources and are replaced by company
                // parameters when these return non-null. An empty string counts as set and
                // replaces the caption.
                var pTitle = Resx.AppLocalization.LBL_PROJECTCODE;
                var pSpecCode1 = Resx.AppLocalization.LBL_SPECCODE1;
                var pSpecCode2 = Resx.AppLocalization.LBL_SPECCODE2;
                if (ParamHelper.GetStringParameterValue("PRP_PROJECTTITLE") != null)
                    pTitle = ParamHelper.GetStringParameterValue("PRP_PROJECTTITLE");
                if (ParamHelper.GetStringParameterValue("PRP_SPECCODE1") != null)
                    pSpecCode1 = ParamHelper.GetStringParameterValue("PRP_SPECCODE1");
                if (ParamHelper.GetStringParameterValue("PRP_SPECCODE2") != null)
                    pSpecCode2 = ParamHelper.GetStringParameterValue("PRP_SPECCODE2");


            // Starts hidden. The first call to SpStage_SelectedIndexChanged from OnAppearing
            // decides whether it is shown.
            scompletiondate = new StackLayout { Orientation = StackOrientation.Vertical, HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = false };
                scompletiondate.Children.Add(new Label { Text = "Sonuç Tarihi".ToUpper(), TextColor = Colors.MediumGrey });
                scompletiondate.Children.Add(spCompletionDate);

                slostreason = new StackLayout { Orientation = StackOrientation.Vertical, IsVisible = false };
                slostreason.Children.Add(new Label { Text = Resx.AppLocalization.LBL_LOSTREASON.ToUpper(), TextColor = Colors.MediumGrey });
                slostreason.Children.Add(spLostReason);

                sdispatched = new StackLayout { Orientation = StackOrientation.Vertical, IsVisible = false };
                sdispatched.Children.Add(new Label { Text = Resx.AppLocalization.LBL_DISPATCHED.ToUpper(), TextColor = Colors.MediumGrey });
                sdispatched.Children.Add(chDispatched);

                sdispatchdate = new StackLayout { Orientation = StackOrientation.Vertical, IsVisible = false };
                sdispatchdate.Children.Add(new Label { Text = Resx.AppLocalization.LBL_DISPATCHDATE.ToUpper(), TextColor = Colors.MediumGrey });
                sdispatchdate.Children.Add(spDispactchDate);

                swinner = new StackLayout { Orientation = StackOrientation.Vertical, IsVisible = false };
                swinner.Children.Add(new Label { Text = Resx.AppLocalization.LBL_WINNER.ToUpper(), TextColor = Colors.MediumGrey });
                swinner.Children.Add(txWinner);

                slostdescription = new StackLayout { Orientation = StackOrientation.Vertical, IsVisible = false };
                slostdescription.Children.Add(new Label { Text = Resx.AppLocalization.LBL_LOSTDESCRIPTION.ToUpper(), TextColor = Colors.MediumGrey });
                slostdescription.Children.Add(txLostDescription);


                // Four cards in a scroll view: slip number, account, date and amount; details,
                // codes and payment terms; contact data; then the stage with its conditional
                // sections and customer feedback.
                ScrollView scrollView = new ScrollView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Colors.HavyLightGrey,
                    Content = new StackLayout
                    {
                        Margin = new Thickness(8, 10, 8, 10),
                        Children =
                    {
                        new Frame
                        {
                            // Card styling comes from shared Styles and Colors helpers, so every
                            // card on the page looks the same.
                            BorderColor = Colors.OutLineColor,
                            HasShadow =Styles.HasCardGroupShadow,
                            Content = new StackLayout
                            {
                                Padding=new Thickness(8,8,8,8),
                                Orientation = StackOrientation.Vertical,
                                BackgroundColor = Color.White,
                                Children =
                                {
                                    new StackLayout
                                    {
                                        // Slip number is a Label bound one-way to SlipNo, so it
                                        // cannot be edited here.
                                        Orientation=StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand ,
                                        Children =
                                        {
                                            new Label{Text=Resx.AppLocalization.LBL_SLIPNO.ToUpper(),TextColor = Colors.MediumGrey},
                                            txSlipNo,
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Children =
                                        {
                                            new Label{Text=Resx.AppLocalization.LBL_CURRACC.ToUpper(),TextColor = Colors.MediumGrey},
                                            btnCurrAcc
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Children =
                                        {
                                            new Label{Text=Resx.AppLocalization.LBL_ACTUALDATE.ToUpper(),TextColor = Colors.MediumGrey},
                                            spActualDate
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Children =
                                        {
                                            new Label{Text=Resx.AppLocalization.LBL_AMOUNT.ToUpper(),TextColor = Colors.MediumGrey},
                                            txAmount
                                        }
                                    }
                                }
                            }
                        },
                        new Frame
                        {
                            BorderColor = Colors.OutLineColor,
                            HasShadow =Styles.HasCardGroupShadow,
                            Content = new StackLayout
                            {
                                Padding=new Thickness(8,8,8,8),
                                Orientation = StackOrientation.Vertical,
                                BackgroundColor = Color.White,
                                Children =
                                {
                                    new StackLayout
                                    {
                                        // The summary caption is the only one in this card not
                                        // upper-cased.
                                        Orientation=StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Children =
                                        {
                                            new Label{Text=Resx.AppLocalization.LBL_SUMMARY,TextColor = Colors.MediumGrey},
                                            txSummary,
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Children =
                                        {
                                            new Label{Text=Resx.AppLocalization.LBL_DESCRIPTION.ToUpper(),TextColor = Colors.MediumGrey},
                                            txDescription,
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Children =
                                        {
                                            new Label{Text=Resx.AppLocalization.LBL_COVERAGEOFDEMAND.ToUpper(),TextColor = Colors.MediumGrey},
                                            txCoverageOfDemand
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Vertical,
                                        Children =
                                        {
                                            new Label{Text=pSpecCode1.ToUpper(),TextColor = Colors.MediumGrey},
                                            spSpecCode1
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Vertical,
                                        Children =
                                        {
                                            new Label{Text=pSpecCode2.ToUpper(),TextColor = Colors.MediumGrey},
                                            spSpecCode2
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Vertical,
                                        Children =
                                        {
                                            new Label{Text=pTitle.ToUpper(),TextColor = Colors.MediumGrey},
                                            spProjectCode
                                        }
                                    },
                                    sPayment,
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Vertical,
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Children =
                                        {
                                            new Label{Text="Ödeme Günü".ToUpper(),TextColor = Colors.MediumGrey},
                                            txPayDueDay
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Vertical,
                                        Children =
                                        {
                                            new Label{Text="Fiyat Garantisi İstiyor mu?".ToUpper(),TextColor = Colors.MediumGrey},
                                            chWarranty
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Vertical,
                                        Children =
                                        {
                                            new Label{Text="Fiyat Garanti süresi(Gün)?".ToUpper(),TextColor = Colors.MediumGrey},
                                            txWarrantyDay
                                        }
                                    }
                                }
                            }
                        },
                        new Frame
                        {
                            BorderColor = Colors.OutLineColor,
                            HasShadow =Styles.HasCardGroupShadow,
                            Content = new StackLayout
                            {
                                Padding=new Thickness(8,8,8,8),
                                Orientation = StackOrientation.Vertical,
                                BackgroundColor = Color.White,
                                Children =
                                {
                                    new StackLayout
                                    {
                                        // Contact fields are plain entries with no format checks.
                                        // The values go unchanged into ContactPerson, PhoneNumber
                                        // and Email.
                                        Orientation=StackOrientation.Vertical,
                                        Children =
                                        {
                                            new Label{Text=Resx.AppLocalization.LBL_CONTACTPERSON.ToUpper(),TextColor = Colors.MediumGrey},
                                            txContactPerson
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Vertical,
                                        Children =
                                        {
                                            new Label{Text=Resx.AppLocalization.LBL_PHONENUMBER.ToUpper(),TextColor = Colors.MediumGrey},
                                            txPhoneNumber
                                        }
                                    },
                                    new StackLayout
                                    {
                                        Orientation=StackOrientation.Vertical,
                                        Children =
                                        {
                                            new Label{Text=Resx.AppLocalization.LBL_EMAIL.ToUpper(),TextColor = Colors.MediumGrey},
                                            txEmail
                                        }
                                    },
                                }
                            }
                        },
                        new Frame
                        {
                            BorderColor = Colors.OutLineColor,
                            HasShadow =Styles.HasCardGroupShadow,
                            Content = new StackLayout
                            {
                                Padding=new Thickness(8,8,8,8),
                                Orientation = StackOrientation.Vertical,
                                BackgroundColor = Color.White,
                                Children =
                                {
                                    new StackLayout
                                    {
                                        // The stage picker sits above the hidden sections so that
                                        // revealed sections appear directly beneath it.
                                        Orientation=StackOrientation.Vertical,
                                        Children =
                                        {
                                            new Label{Text=Resx.AppLocalization.LBL_STAGE.ToUpper(),
                                                    TextColor = Colors.MediumGrey},
                                            spStage
                                        }
                                    },
                                    scompletiondate,
                                    slostreason,
                                    slostdescription,
                                    swinner,
                                    sdispatched,
                                    sdispatchdate,
                                    new StackLayout
                                        {
                                            Orientation=StackOrientation.Vertical,
                                            Children =
                                            {
                                                new Label{Text=Resx.AppLocalization.LBL_CUSTFEEDBACK.ToUpper(),
                                                    TextColor = Colors.MediumGrey},
                                                txFeedback,
                                            }
                                        }
                            }
                        }
                    }
                    }
                    }
                };
                // Content is assigned before the bindings below. Binding order does not depend on
                // layout, because the context is already set.
                Content = scrollView;
                // Entry.Text, Switch.IsToggled and DatePicker.Date bind two-way by default in
                // Xamarin.Forms, so user edits are written back into slip with no explicit copy
                // step before saving.
                txAmount.SetBinding(Entry.TextProperty, "Amount");
                txContactPerson.SetBinding(Entry.TextProperty, "ContactPerson");
            txDescription.SetBinding(Entry.TextProperty, "Description");
            txEmail.SetBinding(Entry.TextProperty, "Email");
            txPayDueDay.SetBinding(Entry.TextProperty, "PaymentDueDay");
                txPhoneNumber.SetBinding(Entry.TextProperty, "PhoneNumber");
                // Label text binding is one-way, which matches the read-only slip number.
                txSlipNo.SetBinding(Label.TextProperty, "SlipNo");
                txSummary.SetBinding(Entry.TextProperty, "Summary");
            txWarrantyDay.SetBinding(Entry.TextProperty, "WarrantyPeriod");
            // The switch writes WarrantyPeriodDemand. The warranty-days entry stays editable
            // whatever its state.
            chWarranty.SetBinding(Xamarin.Forms.Switch.IsToggledProperty, "WarrantyPeriodDemand");
                spActualDate.SetBinding(DatePicker.DateProperty, "ActualDate");
                txCoverageOfDemand.SetBinding(Entry.TextProperty, "CoverageOfDemand");
                txLostDescription.SetBinding(Entry.TextProperty, "LostDescription");
                txWinner.SetBinding(Entry.TextProperty, "Winner");
                txFeedback.SetBinding(Entry.TextProperty, "CustomerFeedback");
                chDispatched.SetBinding(Xamarin.Forms.Switch.IsToggledProperty, "Dispatched");
                spDispactchDate.SetBinding(DatePicker.DateProperty, "DispatchDate");
                spCompletionDate.SetBinding(DatePicker.DateProperty, "CompletionDate");

                // Clears the page icon so the toolbar shows only the save item added next.
                Icon = null;
                // The constructor's text argument is empty; the visible caption is set through the
                // initializer below.
                ToolbarItems.Add(new ToolbarItem("", null, () =>
                {
                    // The current account is the only field checked before saving. Without it, a
                    // warning naming the account field is shown and the page stays open.
                    if (slip.CurrentAccount == null)
                    {
                        this.OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = Resx.AppLocalization.WARN_VALUEREQUIRED + " (" + Resx.AppLocalization.LBL_CURRACC + ")" });
                        return;
                    }
                    // The same slip instance the bindings edited is passed to the service, so it
                    // carries every on-screen value.
                    AppVALVIVIO.odService.SaveProposal(slip);
                    Navigation.PopAsync();
                }, ToolbarItemOrder.Default, 0)
                {
                    // Primary order places Save in the main toolbar area.
                    Priority = 1,
                    Order = ToolbarItemOrder.Primary,
                    Text = Resx.AppLocalization.BTN_SAVE.ToUpper()
                });
                // For a proposal that already has an account, shows it right away instead of
                // "...". Format is "Code,Name", e.g. code C01 and name Acme give "C01,Acme".
                if (slip.CurrentAccount != null)
                    btnCurrAcc.Text = slip.CurrentAccount.Code + "," + slip.CurrentAccount.Name;


                // Called last, after Content and the toolbar are in place.
                base.ConstructUI();

            }
            /// <summary>
            /// Rebuilds all six lookup lists on slip, turns the stored raw OIDs into list items,
            /// then binds the pickers. Any exception stops the work at that point: it is logged,
            /// shown to the user, and the rest of the lists and bindings are skipped.
            /// </summary>
            void PopulateSelectionItems()
            {
                try
                {
                    // New lists replace any lists already on slip, so calling this again does not
                    // duplicate entries.
                    slip.projectList = new List<npIDName>();
                    slip.specList1 = new List<npIDName>();
                    slip.specList2 = new List<npIDName>();
                    slip.lostList = new List<npIDName>();
                    slip.stageList = new List<npIDName>();
                    slip.paymentList = new List<npIDName>();

                    // Spec code and project lists start with an OID -1 "N/A" row. A stored OID of
                    // -1 therefore selects it. Payment, lost reason and stage have no such row.
                    slip.specList1.Add(new npIDName { OID = -1, Name = Resx.AppLocalization.LBL_NA });
                    slip.specList2.Add(new npIDName { OID = -1, Name = Resx.AppLocalization.LBL_NA });
                    slip.projectList.Add(new npIDName { OID = -1, Name = Resx.AppLocalization.LBL_NA });

                    // Placeholder {0} takes the company OID and {1} the spec code Type, here 4.
                    // Rows with no company are shared and included. A missing or non-NSCompany
                    // "ACMP" entry throws and ends in the catch block.
                    var sqlSpecCode = string.Format("select OID, Name from SpecCode where Type={1} and (Company is null or Company = {0})",
                        ((Application.Current.Properties as System.Collections.Generic.IDictionary<string, object>)["ACMP"] as NSCompany).OID,
                        4);
                    // The query is disposed by the using block after reading. Each row becomes one
                    // npIDName with the integer OID and its Name.
                    using (var q = AppVALVIVIO.dbService.database.CreateQuery(sqlSpecCode))
                    {
                        while (q.Read())
                            slip.specList1.Add(new npIDName { OID = q.GetValueInt32(0).Value, Name = q.GetValueString(1) });
                    }

                    // Same as the first spec query but with Type 5, filling the second list.
                    var sqlSpecCode2 = string.Format("select OID, Name from SpecCode where Type={1} and (Company is null or Company = {0})",
                        ((Application.Current.Properties as System.Collections.Generic.IDictionary<string, object>)["ACMP"] as NSCompany).OID,
                        5);
                    using (var q = AppVALVIVIO.dbService.database.CreateQuery(sqlSpecCode2))
                    {
                        while (q.Read())
                            slip.specList2.Add(new npIDName { OID = q.GetValueInt32(0).Value, Name = q.GetValueString(1) });
                    }

                    // Project codes use the same company filter but have no Type.
                    var sqlProject = string.Format("select OID, Name from ProjectCode where (Company is null or Company = {0})",
                         ((Application.Current.Properties as System.Collections.Generic.IDictionary<string, object>)["ACMP"] as NSCompany).OID);
                    using (var q = AppVALVIVIO.dbService.database.CreateQuery(sqlProject))
                    {
                        while (q.Read())
                            slip.projectList.Add(new npIDName { OID = q.GetValueInt32(0).Value, Name = q.GetValueString(1) });
                    }
                    // Payment types are keyed by string, so OIDStr is filled and OID is left
                    // unset. The selection lookup below matches on OIDStr.
                    var sqlPayment = string.Format("select OID, Name from ProposalPaymentType where (Company is null or Company = {0})",
                         ((Application.Current.Properties as System.Collections.Generic.IDictionary<string, object>)["ACMP"] as NSCompany).OID);
                    using (var q = AppVALVIVIO.dbService.database.CreateQuery(sqlPayment))
                    {
                        while (q.Read())
                            slip.paymentList.Add(new npIDName { OIDStr = q.GetValueString(0), Name = q.GetValueString(1) });
                    }

                    // Lost reasons are also keyed by string OIDStr.
                    var sqlLostReason = string.Format("select OID, Name from ProposalLostReason where (Company is null or Company = {0})",
                     ((Application.Current.Properties as System.Collections.Generic.IDictionary<string, object>)["ACMP"] as NSCompany).OID);
                    using (var q = AppVALVIVIO.dbService.database.CreateQuery(sqlLostReason))
                    {
                        while (q.Read())
                            slip.lostList.Add(new npIDName { OIDStr = q.GetValueString(0), Name = q.GetValueString(1) });
                    }
                    // Stage also reads Meaning. It is stored as text in ExName, and the stage
                    // handler compares it to "10" and "11".
                    var sqlStage = string.Format("select OID, Name,Meaning from ProposalStage where (Company is null or Company = {0})",
                        ((Application.Current.Properties as System.Collections.Generic.IDictionary<string, object>)["ACMP"] as NSCompany).OID);
                    using (var q = AppVALVIVIO.dbService.database.CreateQuery(sqlStage))
                    {
                        while (q.Read())
                            slip.stageList.Add(new npIDName { OIDStr = q.GetValueString(0), Name = q.GetValueString(1), ExName = q.GetValueInt32(2).Value.ToString() });
                    }
                    // Find returns the matching instance from the list itself, so the picker can
                    // locate it among its items. With no match it returns null and the picker
                    // shows no selection.
                    slip.Project = slip.projectList.Find(x => x.OID == slip._ProjectOID);
                    slip.SpecCode1 = slip.specList1.Find(x => x.OID == slip._SpecCode1OID);
                    slip.SpecCode2 = slip.specList2.Find(x => x.OID == slip._SpecCode2OID);
                    // String-keyed selections are resolved only when a stored key exists.
                    // Otherwise Stage, LostReason and PaymentType keep whatever value slip already
                    // holds.
                    if (!string.IsNullOrEmpty(slip._StageOID))
                        slip.Stage = slip.stageList.Find(x => x.OIDStr == slip._StageOID);
                    if (!string.IsNullOrEmpty(slip._LostReasonOID))
                        slip.LostReason = slip.lostList.Find(x => x.OIDStr == slip._LostReasonOID);
                    if (!string.IsNullOrEmpty(slip._PaymentOID))
                        slip.PaymentType = slip.paymentList.Find(x => x.OIDStr == slip._PaymentOID);

                    // ItemsSource is bound before SelectedItem so that the selected object can be
                    // found in the items when the selection binding applies.
                    spSpecCode1.SetBinding(Picker.ItemsSourceProperty, "specList1");
                    spSpecCode1.SetBinding(Picker.SelectedItemProperty, "SpecCode1");
                    // Pickers display the Name of each npIDName. The whole object is what gets
                    // written back to the slip property.
                    spSpecCode1.ItemDisplayBinding = new Binding("Name");

                    spSpecCode2.SetBinding(Picker.ItemsSourceProperty, "specList2");
                    spSpecCode2.SetBinding(Picker.SelectedItemProperty, "SpecCode2");
                    spSpecCode2.ItemDisplayBinding = new Binding("Name");

                    spProjectCode.SetBinding(Picker.ItemsSourceProperty, "projectList");
                    spProjectCode.SetBinding(Picker.SelectedItemProperty, "Project");
                    spProjectCode.ItemDisplayBinding = new Binding("Name");

                    spPaymentMethod.SetBinding(Picker.ItemsSourceProperty, "paymentList");
                    spPaymentMethod.SetBinding(Picker.SelectedItemProperty, "PaymentType");
                    spPaymentMethod.ItemDisplayBinding = new Binding("Name");

                    spLostReason.SetBinding(Picker.ItemsSourceProperty, "lostList");
                    spLostReason.SetBinding(Picker.SelectedItemProperty, "LostReason");
                    spLostReason.ItemDisplayBinding = new Binding("Name");

                    // Binding the stage selection fires SelectedIndexChanged, but the handler is
                    // attached only in OnAppearing, so visibility is applied there instead.
                    spStage.SetBinding(Picker.ItemsSourceProperty, "stageList");
                    spStage.SetBinding(Picker.SelectedItemProperty, "Stage");
                    spStage.ItemDisplayBinding = new Binding("Name");

                }
                catch (System.Exception ex)
                {
                    // Logs under message code M450 with the exception text, then shows it. The
                    // page still opens with whatever was filled before the failure.
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.M450, null, "PROPOSAL.PopulateSelectionItems() => " + ex.Message);
                    this.OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = Resx.AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
                }
            }
            /// <summary>
            /// Runs on every appearance, including the return from the customer list page. It
            /// copies the chosen customer into the slip and refreshes the stage-driven sections.
            /// </summary>
            protected override void OnAppearing()
            {
                // Base handling runs first, so the page-level appearance logic is done before this
                // page's own updates.
                base.OnAppearing();
                // The "CST" key must exist, because the indexer throws otherwise. A non-null value
                // replaces the slip's account each time the page appears, not only after a new
                // choice.
                if ((Application.Current.Properties as IDictionary<string, object>)["CST"] != null)
                {
                    // A value that is not NSCurrAcc becomes null through as, and the next line
                    // then dereferences it.
                    slip.CurrentAccount = (Application.Current.Properties as IDictionary<string, object>)["CST"] as NSCurrAcc;
                    btnCurrAcc.Text = slip.CurrentAccount.Code + "," + slip.CurrentAccount.Name;
                }
                // Attached here and detached in OnDisappearing, so the handler is attached once
                // while the page is visible, even across repeated appearances.
                spStage.SelectedIndexChanged += SpStage_SelectedIndexChanged;
                // Called directly so the sections match the stage already loaded from the slip,
                // since no change event fires for it.
                SpStage_SelectedIndexChanged(spStage, EventArgs.Empty);
            }

        /// <summary>
        /// Shows outcome sections by the selected stage's Meaning, held in ExName. With no stage
        /// selected, nothing changes and the sections keep their last visibility.
        /// </summary>
        private void SpStage_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (spStage.SelectedItem != null)
            {
                // Trace: Meaning "10" shows completion date, dispatch date and dispatched, and
                // hides winner, lost reason and lost description. "11" shows completion date,
                // winner, lost reason and lost description. Any other value hides all six.
                scompletiondate.IsVisible = (spStage.SelectedItem as npIDName).ExName == "10" || (spStage.SelectedItem as npIDName).ExName == "11";
                sdispatchdate.IsVisible = (spStage.SelectedItem as npIDName).ExName == "10";
                sdispatched.IsVisible = (spStage.SelectedItem as npIDName).ExName == "10";
                swinner.IsVisible = (spStage.SelectedItem as npIDName).ExName == "11";
                slostreason.IsVisible = (spStage.SelectedItem as npIDName).ExName == "11";
                slostdescription.IsVisible = (spStage.SelectedItem as npIDName).ExName == "11";

                // Checked after the visibility updates, so the defaults apply only to sections
                // that are now shown.
                if (sdispatchdate.IsVisible)
                {
                    // A year below 2000 is treated as unset; for example DateTime's default, year
                    // 1, becomes today. The value is written to the slip, so it is saved even if
                    // the date is never touched.
                    if (slip.DispatchDate.Year < 2000)
                        slip.DispatchDate = DateTime.Today;
                    
                }
                // Same rule for the completion date, which is shown for both "10" and "11".
                if (scompletiondate.IsVisible)
                {
                    if (slip.CompletionDate.Year < 2000)
                        slip.CompletionDate = DateTime.Today;
                }

            }
        }

        /// <summary>
        /// Detaches the stage handler so the next OnAppearing can attach it again without the
        /// handler running twice per change.
        /// </summary>
        protected override void OnDisappearing()
        {
            spStage.SelectedIndexChanged -= SpStage_SelectedIndexChanged;
            base.OnDisappearing();
        }
    }
}
