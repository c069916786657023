/*
 * Turns one configured form field, given as a number, into a captioned vertical row of
 * Xamarin.Forms controls for editing a record, and returns that row. Each branch binds its
 * controls by property name (such as "Name" or "TaxType") to the page's binding context. Only when
 * record.OID is -1 does a branch first write defaultValue into the record. Several branches keep
 * controls or values in page fields so that later events can reach them: the tax-type picker shows
 * or hides the tax office, tax number and identification rows, and the main-customer selector sets
 * selCurrAcc, which the tax-type handler reads. Country, province and district pickers call
 * GetProvices, GetDistrict and GetTaxOffices as their selections change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Resx;
using teltaRia.Core.UI;
using teltaRia.Core.Helpers;
using mobileNSCoreLib;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using DLToolkit.Forms.Controls;

namespace teltaRia.Pages
{
    public partial class pgNewPoint : ContentPage,INSPage,IVerificationPage
    {
        /// <summary>
        /// The field argument is cast to enumFieldCurrAccRuleField and chooses the branch.
        /// allowEdit is applied to some controls (for example Name, Country and the category
        /// buttons) but not to others (for example TaxOffice, Phone or Address). ismMandatory only
        /// appends " *" to the caption. A non-empty caption replaces the localized default label.
        /// additionalField is read only by the additional-field branch, to pick which extra field
        /// to show.
        /// </summary>
        private StackLayout BuildControl(int field, bool allowEdit, bool ismMandatory, String defaultValue, Int32? additionalField, String caption)
        {
            // Stays null when no branch assigns it. That happens for an enum value with no case,
            // or for an additional field that is missing or whose DataType is outside 0 to 6.
            StackLayout res = null;

            // Enum.ToObject does not check that the number is defined in the enum. An unknown id
            // therefore produces a value that matches no case, and the method returns null instead
            // of throwing.
            enumFieldCurrAccRuleField efield = (enumFieldCurrAccRuleField)Enum.ToObject(typeof(enumFieldCurrAccRuleField), field);
            switch (efield)
            {
                // Plain text fields follow one pattern. An Entry is bound two-way by property
                // name, a default is copied into the record only for a new record, and a grey
                // caption label sits above the control.
                case enumFieldCurrAccRuleField.Name:
                    {
                        Entry ename = new Entry() { IsEnabled = allowEdit };
                        ename.SetBinding(Entry.TextProperty, "Name");
                        // OID -1 is how this method recognises a record that has not been saved
                        // yet, so existing records keep their stored values. No empty check is
                        // made here, so a null defaultValue sets Name to null on a new record.
                        if (record.OID == -1)
                        {
                            record.Name = defaultValue;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        // Caption trace: caption null and ismMandatory true gives LBL_NAME in
                        // upper case followed by " *". Caption "Title" with ismMandatory false
                        // gives just "Title", which is not upper-cased.
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_NAME.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(ename);
                        break;
                    }
                case enumFieldCurrAccRuleField.AlternativeName:
                    {
                        Entry ealternativename = new Entry() { IsEnabled = allowEdit };
                        ealternativename.SetBinding(Entry.TextProperty, "AlternativeName");
                        if (record.OID == -1)
                        {
                            record.AlternativeName = defaultValue;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_ALTERNATIVENAME.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(ealternativename);
                        break;
                    }
                case enumFieldCurrAccRuleField.ContactPerson:
                    {
                        Entry econtactname = new Entry() { IsEnabled = allowEdit };
                        // The same new-record rule applies to ContactPerson. An empty or null
                        // default leaves an existing record untouched but is written as-is into a
                        // new one.
                        econtactname.SetBinding(Entry.TextProperty, "ContactPerson");
                        if (record.OID == -1)
                        {
                            record.ContactPerson = defaultValue;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_CONTACTPERSON.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(econtactname);
                        break;
                    }
                case enumFieldCurrAccRuleField.TaxType:
                    {
                        // The three items are added in a fixed order, and the picker's
                        // SelectedIndex, not a text value, is bound to TaxType. Reordering these
                        // items changes which index each choice produces.
                        Picker ename = new Picker() { IsEnabled = allowEdit };
                        ename.SetBinding(Picker.SelectedIndexProperty, "TaxType");
                        ename.Items.Add(AppLocalization.LBL_TAX_PRIVATECOMPANY);
                        ename.Items.Add(AppLocalization.LBL_TAX_INDIVIDUAL);
                        ename.Items.Add(AppLocalization.LBL_TAX_INDVCOMPANY);
                        // Only non-empty defaults are parsed. An empty default leaves TaxType as
                        // the record already had it.
                        if ((record.OID == -1) && (!String.IsNullOrEmpty(defaultValue)))
                        {
                            // Convert.ToInt32 throws for text such as "abc" or for numbers beyond
                            // the Int32 range. The empty catch swallows either case, and TaxType
                            // keeps its previous value.
                            try
                            {
                                // The string is trimmed and converted again for each comparison.
                                // Trace: " 5 " becomes 5 and sets TaxType to 5, and "1" sets 1.
                                // "3" or "-2" fall through to the last branch and set 0.
                                if (Convert.ToInt32(defaultValue.Trim()) == 0)
                                {
                                    record.TaxType = 0;
                                }
                                else if (Convert.ToInt32(defaultValue.Trim()) == 1)
                                {
                                    record.TaxType = 1;
                                }
                                else if (Convert.ToInt32(defaultValue.Trim()) == 5)
                                {
                                    record.TaxType = 5;
                                }
                                else
                                {
                                    record.TaxType = 0;
                                }
                            }
                            catch { }
                        }
                        // Runs on each selection change of this picker. It acts only when a main
                        // customer has been picked through the distributor selector below
                        // (selCurrAcc), that customer has hasFirm equal to 1, and the
                        // DETAILCOMPANY parameter is on.
                        ename.SelectedIndexChanged += (sender, e) =>
                        {
                            if ((selCurrAcc != null) && (selCurrAcc.hasFirm == 1))
                            {
                                // The parameter is read each time the handler runs, not once when
                                // the control is built.
                                bool bDetailCompany = ParamHelper.GetBoolParameterValue("DETAILCOMPANY");

                                if (bDetailCompany)
                                {
                                    // Index 0 shows the three tax rows and sets TaxType to 0.
                                    // Index 2 shows them and sets TaxType to 5. Index 1, or no
                                    // selection (-1), hides them and does not write TaxType here.
                                    // Example: choosing the third item sets TaxType to 5 even
                                    // though the selected index is 2.
                                    bool bShowAttribute = false;
                                    if (ename.SelectedIndex == 0)
                                    {
                                        bShowAttribute = true;
                                        record.TaxType = 0;
                                    }
                                    else if (ename.SelectedIndex == 2)
                                    {
                                        bShowAttribute = true;
                                        record.TaxType = 5;
                                    }
                                    // Each row field is assigned only when its own field is built,
                                    // so it may be null if the rule set does not include that
                                    // field. The checks run at event time, so rows built after the
                                    // tax-type picker are still found.
                                    if (sdTaxOffice != null)
                                    {
                                        sdTaxOffice.IsVisible = bShowAttribute;
                                    }
                                    if (sdTaxNumber != null)
                                    {
                                        sdTaxNumber.IsVisible = bShowAttribute;
                                    }
                                    if (sdIdentification != null)
                                    {
                                        sdIdentification.IsVisible = bShowAttribute;
                                    }
                                }
                            }
                        };

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_TAXTYPE.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(ename);
                        break;
                    }
                case enumFieldCurrAccRuleField.TaxOffice:
                    {
                        // edTaxOffice and sdTaxOffice are kept in page fields. sdTaxOffice is what
                        // the tax-type handler shows or hides, so the label and the entry toggle
                        // together.
                        edTaxOffice = new Entry();
                        edTaxOffice.SetBinding(Entry.TextProperty, "TaxOffice");

                        if (record.OID == -1)
                        {
                            record.TaxOffice = defaultValue;
                        }

                        sdTaxOffice = new StackLayout { Orientation = StackOrientation.Vertical };
                        sdTaxOffice.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_TAXOFFICE.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        sdTaxOffice.Children.Add(edTaxOffice);

                        res = sdTaxOffice;
                        break;
                    }
                case enumFieldCurrAccRuleField.TaxNumber:
                    {
                        // The numeric keyboard only changes the on-screen keyboard, and the bound
                        // TaxNumber stays a string. The row is kept in sdTaxNumber for the
                        // tax-type handler.
                        edTaxNumber = new Entry { Keyboard = Keyboard.Numeric };
                        edTaxNumber.SetBinding(Entry.TextProperty, "TaxNumber");
                        if (record.OID == -1)
                        {
                            record.TaxNumber = defaultValue;
                        }

                        sdTaxNumber = new StackLayout { Orientation = StackOrientation.Vertical };
                        sdTaxNumber.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_TAXNUMBER.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        sdTaxNumber.Children.Add(edTaxNumber);

                        // res and sdTaxNumber point to the same layout, so the row returned to the
                        // caller is the one the tax-type handler hides.
                        res = sdTaxNumber;
                        break;
                    }
                case enumFieldCurrAccRuleField.IdentificationNo:
                    {
                        // Same arrangement as the tax number: the row is stored in
                        // sdIdentification so that the tax-type selection can hide it.
                        edIdentification = new Entry { Keyboard = Keyboard.Numeric };
                        edIdentification.SetBinding(Entry.TextProperty, "IdentificationNo");
                        if (record.OID == -1)
                        {
                            record.IdentificationNo = defaultValue;
                        }

                        sdIdentification = new StackLayout { Orientation = StackOrientation.Vertical };
                        sdIdentification.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_IDENTIFICATIONNO.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        sdIdentification.Children.Add(edIdentification);

                        res = sdIdentification;
                        break;
                    }
                case enumFieldCurrAccRuleField.TAPDKNo:
                    {
                        Entry ename = new Entry();
                        ename.SetBinding(Entry.TextProperty, "TAPDKNo");
                        if (record.OID == -1)
                        {
                            record.TAPDKNo = defaultValue;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        // The default caption here is a fixed literal rather than a localized
                        // resource, and it is upper-cased like the others.
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? "TAPDK No".ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(ename);
                        break;
                    }
                case enumFieldCurrAccRuleField.Address:
                    {
                        // Two entries share one caption and bind to Address1 and Address2.
                        // defaultValue only seeds Address1, so Address2 of a new record keeps
                        // whatever it already held.
                        Entry address1 = new Entry();
                        address1.SetBinding(Entry.TextProperty, "Address1");
                        Entry address2 = new Entry();
                        address2.SetBinding(Entry.TextProperty, "Address2");
                        if (record.OID == -1)
                        {
                            record.Address1 = defaultValue;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_ADDRESS.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(address1);
                        res.Children.Add(address2);
                        break;
                    }
                case enumFieldCurrAccRuleField.Country:
                    {
                        // Items come from the Countries property, the selection is bound to
                        // Country, and each item shows its Name. A country change calls
                        // GetProvices. This is the first step of a chain in which a province
                        // change calls GetDistrict and, when enabled, a district change calls
                        // GetTaxOffices.
                        pkCountry = new Picker { IsEnabled = allowEdit };
                        pkCountry.SetBinding(Picker.ItemsSourceProperty, "Countries");
                        pkCountry.SetBinding(Picker.SelectedItemProperty, "Country");
                        pkCountry.ItemDisplayBinding = new Binding("Name");
                        pkCountry.SelectedIndexChanged += (sender, e) =>
                        {
                            GetProvices();
                        };
                        // The default is matched against a country Code, not a name, and is also
                        // saved in defCountry. List.Find returns null for an unknown code, so
                        // Country becomes null and no item is selected.
                        if ((record.OID == -1) && (!String.IsNullOrEmpty(defaultValue)))
                        {
                            defCountry = defaultValue;
                            record.Country = record.Countries.Find(p => p.Code == defaultValue);
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_COUNTRY.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(pkCountry);
                        break;
                    }
                case enumFieldCurrAccRuleField.Province:
                    {
                        // Province and district defaults are only stored in defProvince and
                        // defDistrict. This branch neither loads a list nor selects an item,
                        // unlike the country branch, which matches its default at once.
                        if (record.OID == -1)
                        {
                            record.defProvince = defaultValue;
                        }

                        // pkProvince is kept in a page field. Its selection changes call
                        // GetDistrict.
                        pkProvince = new Picker();
                        pkProvince.SetBinding(Picker.ItemsSourceProperty, "Provinces");
                        pkProvince.SetBinding(Picker.SelectedItemProperty, "Province");
                        pkProvince.ItemDisplayBinding = new Binding("Name");
                        pkProvince.SelectedIndexChanged += (sender, e) =>
                        {
                            GetDistrict();
                        };

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_PROVINCE.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(pkProvince);
                        break;
                    }
                case enumFieldCurrAccRuleField.District:
                    {
                        if (record.OID == -1)
                        {
                            record.defDistrict = defaultValue;
                        }

                        // pkDistrict is kept in a page field, bound to Districts and District.
                        pkDistrict = new Picker();
                        pkDistrict.SetBinding(Picker.ItemsSourceProperty, "Districts");
                        pkDistrict.SetBinding(Picker.SelectedItemProperty, "District");
                        pkDistrict.ItemDisplayBinding = new Binding("Name");

                        // The district picker reacts to changes only when REGIONASDISTRICTDEPEND
                        // is on; with it off, changing the district calls nothing. The same
                        // parameter decides, in the region branch, whether regions are loaded from
                        // the service.
                        if (ParamHelper.GetBoolParameterValue("REGIONASDISTRICTDEPEND"))
                        {
                            pkDistrict.SelectedIndexChanged += (sender, e) =>
                            {
                                GetTaxOffices();
                            };
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_DISTRICT.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(pkDistrict);
                        break;
                    }
                case enumFieldCurrAccRuleField.TaxOfficeID:
                    {
                        if (record.OID == -1)
                        {
                            record.defTaxOffice = defaultValue;
                        }

                        // The tax office by id is chosen through a button, not a picker. Its text
                        // is bound to TaxOfficeID, and a click goes to PkTaxOfficeID_Clicked. The
                        // default goes into defTaxOffice. The row is kept in sdTaxOfficeID, which
                        // the tax-type handler does not touch.
                        pkTaxOfficeID = new Button { Style = Styles.ButtonStyleThemeGray };
                        pkTaxOfficeID.SetBinding(Button.TextProperty, "TaxOfficeID");
                        pkTaxOfficeID.Clicked += PkTaxOfficeID_Clicked;

                        sdTaxOfficeID = new StackLayout { Orientation = StackOrientation.Vertical };
                        sdTaxOfficeID.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_TAXOFFICE.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        sdTaxOfficeID.Children.Add(pkTaxOfficeID);

                        res = sdTaxOfficeID;
                        break;
                    }
                // This is a free-text district name, separate from the District picker. Both use
                // LBL_DISTRICT as their default caption, so a form with both shows the same label
                // twice unless a caption is supplied.
                case enumFieldCurrAccRuleField.DistrictName:
                    {
                        Entry ename = new Entry();
                        ename.SetBinding(Entry.TextProperty, "DistrictName");
                        if (record.OID == -1)
                        {
                            record.DistrictName = defaultValue;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_DISTRICT.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(ename);
                        break;
                    }
                case enumFieldCurrAccRuleField.PostalCode:
                    {
                        Entry ename = new Entry();
                        ename.SetBinding(Entry.TextProperty, "PostalCode");
                        if (record.OID == -1)
                        {
                            record.PostalCode = defaultValue;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_ZIPCODE.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(ename);
                        break;
                    }
                case enumFieldCurrAccRuleField.Phone:
                    {
                        // edPhone and edMobilePhone are stored in page fields. Phone and
                        // MobilePhone use the numeric keyboard, while Fax uses the telephone
                        // keyboard.
                        edPhone = new Entry { Keyboard = Keyboard.Numeric };
                        edPhone.SetBinding(Entry.TextProperty, "Phone");
                        if (record.OID == -1)
                        {
                            record.Phone = defaultValue;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_PHONENUMBER.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(edPhone);
                        break;
                    }
                case enumFieldCurrAccRuleField.Fax:
                    {
                        Entry ename = new Entry { Keyboard = Keyboard.Telephone };
                        ename.SetBinding(Entry.TextProperty, "Fax");
                        if (record.OID == -1)
                        {
                            record.Fax = defaultValue;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_FAX.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(ename);
                        break;
                    }
                case enumFieldCurrAccRuleField.MobilePhone:
                    {
                        edMobilePhone = new Entry { Keyboard = Keyboard.Numeric };
                        edMobilePhone.SetBinding(Entry.TextProperty, "MobilePhone");
                        if (record.OID == -1)
                        {
                            record.MobilePhone = defaultValue;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_MOBILEPHONE.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(edMobilePhone);
                        break;
                    }
                case enumFieldCurrAccRuleField.EMail:
                    {
                        // Only the keyboard is set to Email; no format check is made when the
                        // value is entered here.
                        Entry ename = new Entry { Keyboard = Keyboard.Email };
                        ename.SetBinding(Entry.TextProperty, "EMail");
                        if (record.OID == -1)
                        {
                            record.EMail = defaultValue;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_EMAIL.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(ename);
                        break;
                    }
                case enumFieldCurrAccRuleField.DistributorMainCustomer:
                    {
                        // The command opens CurrAccSelect on the navigation of the main page,
                        // which has to be a MasterDetailPage because the as cast yields null
                        // otherwise. It passes the current selCurrAcc and record.OID. PushAsync is
                        // not awaited, so the command returns while the selection page is still
                        // open.
                        btnCurrAcc = new Button() { Style = Styles.ButtonEntryStyle, Text = "...", Command = new Command(() =>
                        {
                            MasterDetailPage mp = Application.Current.MainPage as MasterDetailPage;
                            var navPage = new CurrAccSelect(AppVALVIVIO.odService, selCurrAcc, 1, record.OID, true, (value) =>
                            {
                                selCurrAcc = value;
                                if (selCurrAcc != null)
                                {
                                    record.Distributor = selCurrAcc.Name;
                                    record.DistributorOID = selCurrAcc.OID;
                                }
                            });
                            mp.Navigation.PushAsync(navPage);
                        })
                        };

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_MAINCUSTOMER.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(btnCurrAcc);
                        break;
                    }
                case enumFieldCurrAccRuleField.AdditionalGroup1:
                    {
                        // The list is fetched from the service only while record.AddGroup1s is
                        // empty, so building the field again reuses the first list. This branch
                        // passes 0 and the second-group branch passes 1.
                        if(record.AddGroup1s.Count == 0)
                        {
                            record.AddGroup1s = AppVALVIVIO.odService.GetCurrAccAddGroups(0);
                        }

                        Picker pkAdditionalGroup1 = new Picker();
                        pkAdditionalGroup1.SetBinding(Picker.ItemsSourceProperty, "AddGroup1s");
                        pkAdditionalGroup1.SetBinding(Picker.SelectedItemProperty, "AdditionalGroup1");
                        pkAdditionalGroup1.ItemDisplayBinding = new Binding("Name");

                        // Defaults here are matched by Name, not Code. A name with no match leaves
                        // AdditionalGroup1 null.
                        if ((record.OID == -1) && (!String.IsNullOrEmpty(defaultValue)))
                        {
                            record.AdditionalGroup1 = record.AddGroup1s.Find(p => p.Name == defaultValue);
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_ADDGRP1.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(pkAdditionalGroup1);
                        break;
                    }
                case enumFieldCurrAccRuleField.AddtionalGroup2:
                    {
                        if (record.AddGroup2s.Count == 0)
                        {
                            record.AddGroup2s = AppVALVIVIO.odService.GetCurrAccAddGroups(1);
                        }

                        Picker pkAdditionalGroup2 = new Picker();
                        pkAdditionalGroup2.SetBinding(Picker.ItemsSourceProperty, "AddGroup2s");
                        pkAdditionalGroup2.SetBinding(Picker.SelectedItemProperty, "AdditionalGroup2");
                        pkAdditionalGroup2.ItemDisplayBinding = new Binding("Name");


                        if ((record.OID == -1) && (!String.IsNullOrEmpty(defaultValue)))
                        {
                            record.AdditionalGroup2 = record.AddGroup2s.Find(p => p.Name == defaultValue);
                        }
                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_ADDGRP2.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(pkAdditionalGroup2);
                        break;
                    }
                case enumFieldCurrAccRuleField.ImageAttachments:
                    {
                        // Photo grid with three columns and a row height of 128 inside a list 130
                        // high, so one row of photos fits in view. Its items are not set in this
                        // method; lstPhotos is kept in a page field.
                        lstPhotos = new FlowListView
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.Fill,
                            FlowColumnTemplate = new DataTemplate(typeof(PhotoTemplate)),
                            HeightRequest = 130,
                            BackgroundColor = Color.Transparent,
                            FlowColumnCount = 3,
                            SeparatorVisibility = SeparatorVisibility.None,
                            HasUnevenRows = false,
                            IsGroupingEnabled = false,
                            RowHeight = 128,
                        };

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_PHOTOS.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Micro)});
                        res.Children.Add(lstPhotos);
                        res.Children.Add(new Button() { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Micro), Style = Styles.ButtonStyleThemeRed, Text = AppLocalization.BTN_ADD.ToUpper(), HorizontalOptions = LayoutOptions.Start, WidthRequest = 100, Command = new Command(() =>
                        {
                            // The add button opens pgImageCapture as a popup and hands it the
                            // page's CreateRecord method as a delegate. The PushAsync task is not
                            // awaited.
                            Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new pgImageCapture(CreateRecord));
                        }) });
                        break;
                    }
                case enumFieldCurrAccRuleField.GPSCoordinates:
                    {
                        // The image shows the bound LocationUrl and is visible only while
                        // IsLocationChanged is true, which the map callback below sets after a
                        // pick.
                        imgLoc = new Image { BackgroundColor = Color.Black, Aspect = Aspect.AspectFill, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center, WidthRequest = 200, HeightRequest = 130 };
                        imgLoc.SetBinding(Image.SourceProperty, "LocationUrl");
                        imgLoc.SetBinding(Image.IsVisibleProperty, "IsLocationChanged");

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_LOCATION.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Micro) });
                        res.Children.Add(imgLoc);
                        res.Children.Add(new Button() { FontSize = FontSizeHelper.GetFontSize(NSFontSize.Micro), Style = Styles.ButtonStyleThemeRed, Text = AppLocalization.BTN_UPDATE.ToUpper(), HorizontalOptions = LayoutOptions.Start, WidthRequest = 100, Command = new Command(() => 
                        {
                            // pgMapPick starts from the record's current latitude and longitude. A
                            // non-null result overwrites the URL, the image and both coordinates,
                            // and sets IsLocationChanged. A null result changes nothing.
                            Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new pgMapPick(record.Latitude, record.Longitude, record.OID, (value) =>
                            {
                                if (value != null)
                                {
                                    record.LocationUrl = value.Url;
                                    // FromStream takes a factory, and each call wraps the same
                                    // Attachment bytes in a new MemoryStream, so the image can be
                                    // loaded more than once.
                                    record.LocationUrlImage = ImageSource.FromStream(() => new System.IO.MemoryStream(value.Attachment));
                                    record.Longitude = value.Longitude;
                                    record.Latitude = value.Latitude;
                                    record.IsLocationChanged = true;
                                    // When PhotoYes is 0, picking a location goes straight on to
                                    // btnAddPhoto_Clicked.
                                    if (record.PhotoYes == 0)
                                    {
                                        btnAddPhoto_Clicked();
                                    }
                                }
                            }));
                        })
                        });
                        break;
                    }
                case enumFieldCurrAccRuleField.Category:
                    {
                        // Two styles are built in code: a light grey, full-width style for the
                        // five level buttons, and a 42-wide red "X" style for the matching remove
                        // buttons.
                        Style catButtonStyle = new Style(typeof(Button))
                        {
                            Setters = {
                            new Setter { Property = Button.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                            new Setter { Property = Button.BackgroundColorProperty, Value = Colors.LightGray },
                            new Setter { Property = Button.TextColorProperty, Value = Color.Black }
                        }
                        };
                        Style btnDeleteCat = new Style(typeof(Button))
                        {
                            Setters = {
                            new Setter { Property = Button.WidthRequestProperty, Value = 42},
                            new Setter { Property = Button.HorizontalOptionsProperty, Value = LayoutOptions.End },
                            new Setter { Property = Button.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand},
                            new Setter { Property = Button.BackgroundColorProperty, Value = Color.Red },
                            new Setter { Property = Button.TextColorProperty, Value = Color.White },
                            new Setter { Property = Button.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Large, typeof(Button))},
                            new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold},
                            new Setter { Property = Button.TextProperty, Value = "X"}
                        }
                        };

                        // All ten buttons and five rows are stored in page fields and recreated on
                        // each call, replacing any built earlier.
                        pkCategory = new Button { Style = catButtonStyle };
                        pkCategory2 = new Button { Style = catButtonStyle };
                        pkCategory3 = new Button { Style = catButtonStyle };
                        pkCategory4 = new Button { Style = catButtonStyle };
                        pkCategory5 = new Button { Style = catButtonStyle };
                        btCatRemove = new Button { Style = btnDeleteCat, IsVisible = false };
                        btCat2Remove = new Button { Style = btnDeleteCat, IsVisible = false };
                        btCat3Remove = new Button { Style = btnDeleteCat, IsVisible = false };
                        btCat4Remove = new Button { Style = btnDeleteCat, IsVisible = false };
                        btCat5Remove = new Button { Style = btnDeleteCat, IsVisible = false };

                        // Five rows form a category path. Level 1 is always visible, level 2 is
                        // indented 30, and levels 3 to 5 are indented 60. Levels 2 to 5 stay
                        // hidden until the level above holds a category.
                        stackCat = new StackLayout() { Spacing = 1, IsVisible = true, Orientation = StackOrientation.Horizontal };
                        stackCat.Children.Add(pkCategory);
                        stackCat.Children.Add(btCatRemove);

                        stackCat2 = new StackLayout() { Spacing = 1, IsVisible = false, Orientation = StackOrientation.Horizontal, Padding = new Thickness(30, 0, 0, 0) };
                        stackCat2.Children.Add(pkCategory2);
                        stackCat2.Children.Add(btCat2Remove);

                        stackCat3 = new StackLayout() { Spacing = 1, IsVisible = false, Orientation = StackOrientation.Horizontal, Padding = new Thickness(60, 0, 0, 0) };
                        stackCat3.Children.Add(pkCategory3);
                        stackCat3.Children.Add(btCat3Remove);

                        stackCat4 = new StackLayout() { Spacing = 1, IsVisible = false, Orientation = StackOrientation.Horizontal, Padding = new Thickness(60, 0, 0, 0) };
                        stackCat4.Children.Add(pkCategory4);
                        stackCat4.Children.Add(btCat4Remove);

                        stackCat5 = new StackLayout() { Spacing = 1, IsVisible = false, Orientation = StackOrientation.Horizontal, Padding = new Thickness(60, 0, 0, 0) };
                        stackCat5.Children.Add(pkCategory5);
                        stackCat5.Children.Add(btCat5Remove);

                        // For a new record with a default, the category is looked up by name
                        // through the service, and its place in the tree is then rebuilt into cat1
                        // to cat5. If the service returns null, all five stay as they were.
                        if (record.OID == -1)
                        {
                            if (!String.IsNullOrEmpty(defaultValue))
                            {
                                record.Category = AppVALVIVIO.odService.GetCurrAccCategoryByName(defaultValue);

                                if (record.Category != null)
                                {
                                    List<int> catOps = new List<int>();
                                    // Searches each root in categories for the node with the found
                                    // OID, then collects that node's OID and up to five ancestors,
                                    // stopping at the first missing parent. catOps therefore runs
                                    // leaf first. Every break in this block leaves the outer loop,
                                    // so only the first tree that contains the node is used.
                                    for (int i = 0; i < categories.Count; i++)
                                    {
                                        npCategory cat = ConditionHelper.FindnpCategory(categories[i], record.Category.OID);
                                        if (cat != null)
                                        {
                                            catOps.Add(cat.OID);

                                            if (cat.Parent == null)
                                            {
                                                break;
                                            }

                                            catOps.Add(cat.Parent.OID);

                                            if (cat.Parent.Parent == null)
                                            {
                                                break;
                                            }

                                            catOps.Add(cat.Parent.Parent.OID);

                                            if (cat.Parent.Parent.Parent == null)
                                            {
                                                break;
                                            }

                                            catOps.Add(cat.Parent.Parent.Parent.OID);

                                            if (cat.Parent.Parent.Parent.Parent == null)
                                            {
                                                break;
                                            }

                                            catOps.Add(cat.Parent.Parent.Parent.Parent.OID);

                                            if (cat.Parent.Parent.Parent.Parent.Parent == null)
                                            {
                                                break;
                                            }

                                            catOps.Add(cat.Parent.Parent.Parent.Parent.Parent.OID);

                                            break;
                                        }
                                    }

                                    // Reversing puts the root first, and k numbers the levels: k
                                    // from 0 to 4 fills cat1 to cat5 by searching the trees again
                                    // for each OID. Trace: leaf C under B under root A gives
                                    // catOps [C, B, A], reversed to [A, B, C], so cat1 = A, cat2 =
                                    // B and cat3 = C. A sixth entry, possible when the node has
                                    // five ancestors, gets k = 5 and is not used.
                                    if (catOps.Count > 0)
                                    {
                                        int k = 0;
                                        foreach (int val in Enumerable.Reverse(catOps))
                                        {
                                            if (k == 0)
                                            {
                                                for (int i = 0; i < categories.Count; i++)
                                                {
                                                    // cat1 is assigned on every pass, so it ends as the
                                                    // match or, if no tree holds the OID, as null.
                                                    cat1 = ConditionHelper.FindnpCategory(categories[i], val);
                                                    if (cat1 != null)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (k == 1)
                                            {
                                                for (int i = 0; i < categories.Count; i++)
                                                {
                                                    cat2 = ConditionHelper.FindnpCategory(categories[i], val);
                                                    if (cat2 != null)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (k == 2)
                                            {
                                                for (int i = 0; i < categories.Count; i++)
                                                {
                                                    cat3 = ConditionHelper.FindnpCategory(categories[i], val);
                                                    if (cat3 != null)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (k == 3)
                                            {
                                                for (int i = 0; i < categories.Count; i++)
                                                {
                                                    cat4 = ConditionHelper.FindnpCategory(categories[i], val);
                                                    if (cat4 != null)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (k == 4)
                                            {
                                                for (int i = 0; i < categories.Count; i++)
                                                {
                                                    cat5 = ConditionHelper.FindnpCategory(categories[i], val);
                                                    if (cat5 != null)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            k++;
                                        }
                                    }

                                    // Each filled level shows its name, cut to the first
                                    // _maxstrlen characters when longer. It also reveals its
                                    // remove button and opens the next row so a deeper level can
                                    // be chosen. Trace for the A, B, C path: rows 1 to 4 become
                                    // visible, rows 1 to 3 show names, and row 4 is an empty
                                    // button.
                                    if (cat1 != null)
                                    {
                                        pkCategory.Text = cat1.Name.Length > _maxstrlen ? cat1.Name.Substring(0, _maxstrlen) : cat1.Name;
                                        btCatRemove.IsVisible = true;
                                        stackCat2.IsVisible = true;
                                    }

                                    if (cat2 != null)
                                    {
                                        pkCategory2.Text = cat2.Name.Length > _maxstrlen ? cat2.Name.Substring(0, _maxstrlen) : cat2.Name;
                                        btCat2Remove.IsVisible = true;
                                        stackCat3.IsVisible = true;
                                    }

                                    if (cat3 != null)
                                    {
                                        pkCategory3.Text = cat3.Name.Length > _maxstrlen ? cat3.Name.Substring(0, _maxstrlen) : cat3.Name;
                                        btCat3Remove.IsVisible = true;
                                        stackCat4.IsVisible = true;
                                    }

                                    if (cat4 != null)
                                    {
                                        pkCategory4.Text = cat4.Name.Length > _maxstrlen ? cat4.Name.Substring(0, _maxstrlen) : cat4.Name;
                                        btCat4Remove.IsVisible = true;
                                        stackCat5.IsVisible = true;
                                    }

                                    if (cat5 != null)
                                    {
                                        pkCategory5.Text = cat5.Name.Length > _maxstrlen ? cat5.Name.Substring(0, _maxstrlen) : cat5.Name;
                                        btCat5Remove.IsVisible = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Existing records show whatever cat1 to cat5 already hold in the page
                            // fields. This branch does not look the category up again.
                            if (cat1 != null)
                            {
                                pkCategory.Text = cat1.Name.Length > _maxstrlen ? cat1.Name.Substring(0, _maxstrlen) : cat1.Name;
                                btCatRemove.IsVisible = true;
                                stackCat2.IsVisible = true;
                            }

                            if (cat2 != null)
                            {
                                pkCategory2.Text = cat2.Name.Length > _maxstrlen ? cat2.Name.Substring(0, _maxstrlen) : cat2.Name;
                                btCat2Remove.IsVisible = true;
                                stackCat3.IsVisible = true;
                            }

                            if (cat3 != null)
                            {
                                pkCategory3.Text = cat3.Name.Length > _maxstrlen ? cat3.Name.Substring(0, _maxstrlen) : cat3.Name;
                                btCat3Remove.IsVisible = true;
                                stackCat4.IsVisible = true;
                            }

                            if (cat4 != null)
                            {
                                pkCategory4.Text = cat4.Name.Length > _maxstrlen ? cat4.Name.Substring(0, _maxstrlen) : cat4.Name;
                                btCat4Remove.IsVisible = true;
                                stackCat5.IsVisible = true;
                            }

                            if (cat5 != null)
                            {
                                pkCategory5.Text = cat5.Name.Length > _maxstrlen ? cat5.Name.Substring(0, _maxstrlen) : cat5.Name;
                                btCat5Remove.IsVisible = true;
                            }
                        }

                        // Read-only forms disable all ten buttons but leave their visibility as
                        // set above, so the chosen path is still shown.
                        if (!allowEdit)
                        {
                            pkCategory.IsEnabled = false;
                            btCatRemove.IsEnabled = false;
                            pkCategory2.IsEnabled = false;
                            btCat2Remove.IsEnabled = false;
                            pkCategory3.IsEnabled = false;
                            btCat3Remove.IsEnabled = false;
                            pkCategory4.IsEnabled = false;
                            btCat4Remove.IsEnabled = false;
                            pkCategory5.IsEnabled = false;
                            btCat5Remove.IsEnabled = false;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_CATEGORY.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(stackCat);
                        res.Children.Add(stackCat2);
                        res.Children.Add(stackCat3);
                        res.Children.Add(stackCat4);
                        res.Children.Add(stackCat5);

                        // Each of the ten buttons gets its own handler. Because the buttons are
                        // new on every call, a handler is never attached twice to the same button.
                        pkCategory.Clicked += PkCategory_Clicked;
                        pkCategory2.Clicked += PkCategory2_Clicked;
                        pkCategory3.Clicked += PkCategory3_Clicked;
                        pkCategory4.Clicked += PkCategory4_Clicked;
                        pkCategory5.Clicked += PkCategory5_Clicked;

                        btCatRemove.Clicked += BtCatRemove_Clicked;
                        btCat2Remove.Clicked += BtCat2Remove_Clicked;
                        btCat3Remove.Clicked += BtCat3Remove_Clicked;
                        btCat4Remove.Clicked += BtCat4Remove_Clicked;
                        btCat5Remove.Clicked += BtCat5Remove_Clicked;
                        break;
                    }
                case enumFieldCurrAccRuleField.DefaultPaymentMethod:
                    {
                        Picker ename = new Picker() { IsEnabled = allowEdit };
                        // SelectedIndex is bound to DefaultPaymentMethod, but the default is
                        // stored as the parsed number plus one: "0" gives 1 and "1" gives 2. Text
                        // that is not a number is caught and leaves the value unchanged.
                        ename.SetBinding(Picker.SelectedIndexProperty, "DefaultPaymentMethod");
                        ename.Items.Add(AppLocalization.LBL_PAY_CASH);
                        ename.Items.Add(AppLocalization.LBL_PAY_PAYABLE);
                        if ((record.OID == -1) && (!String.IsNullOrEmpty(defaultValue)))
                        {
                            try
                            {
                                record.DefaultPaymentMethod = Convert.ToInt32(defaultValue.Trim()) + 1;
                            }
                            catch { }
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_PAYMENTMETHOD.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(ename);
                        break;
                    }
                case enumFieldCurrAccRuleField.AdditionalField:
                    {
                        // A missing additionalField, or one that FindAdditionalField does not
                        // find, leaves res null. A found field is marked IsUsedOnForm before its
                        // type is checked, so it stays marked even when its DataType has no branch
                        // and nothing is shown.
                        if (additionalField.HasValue)
                        {
                            NSAddFieldValue _field = record.FindAdditionalField(additionalField.Value);
                            if (_field != null)
                            {
                                _field.IsUsedOnForm = true;
                                // DataType codes handled: 0 switch, 3 text, 1 whole number, 2
                                // decimal, 4 date, 5 single choice, 6 multiple choice. Binding
                                // paths are built from FieldName; for a FieldName of X, this
                                // switch binds to "X.BoolValue".
                                if (_field.DataType == 0)
                                {
                                    Switch ename = new Switch() { IsEnabled = allowEdit };
                                    ename.SetBinding(Switch.IsToggledProperty, _field.FieldName + ".BoolValue");
                                    if ((record.OID == -1) && (!String.IsNullOrEmpty(defaultValue)))
                                    {
                                        // Only the exact text "1" turns the switch on; "true" or "
                                        // 1" give false.
                                        _field.BoolValue = ((defaultValue == "1") ? true : false);
                                    }

                                    res = new StackLayout { Orientation = StackOrientation.Vertical };
                                    res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? _field.Caption.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                                    res.Children.Add(ename);
                                }
                                else if (_field.DataType == 3)
                                {
                                    Entry ename = new Entry { IsEnabled = allowEdit };
                                    ename.SetBinding(Entry.TextProperty, _field.FieldName + ".StringValue");
                                    if ((record.OID == -1) && (!String.IsNullOrEmpty(defaultValue)))
                                    {
                                        _field.StringValue = defaultValue;
                                    }

                                    res = new StackLayout { Orientation = StackOrientation.Vertical };
                                    res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? _field.Caption.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                                    res.Children.Add(ename);
                                }
                                else if (_field.DataType == 1)
                                {
                                    Entry ename = new Entry { IsEnabled = allowEdit, Keyboard = Keyboard.Numeric };
                                    ename.SetBinding(Entry.TextProperty, _field.FieldName + ".IntegerValue");
                                    if ((record.OID == -1) && (!String.IsNullOrEmpty(defaultValue)))
                                    {
                                        // Unlike the tax-type branch, there is no try here, so a
                                        // default such as "abc" throws FormatException out of this
                                        // method.
                                        _field.IntegerValue = Convert.ToInt32(defaultValue);
                                    }

                                    res = new StackLayout { Orientation = StackOrientation.Vertical };
                                    res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? _field.Caption.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                                    res.Children.Add(ename);
                                }
                                else if (_field.DataType == 2)
                                {
                                    Entry ename = new Entry { IsEnabled = allowEdit, Keyboard = Keyboard.Numeric };
                                    ename.SetBinding(Entry.TextProperty, _field.FieldName + ".DoubleValue");
                                    if ((record.OID == -1) && (!String.IsNullOrEmpty(defaultValue)))
                                    {
                                        _field.DoubleValue = Convert.ToDouble(defaultValue);
                                    }

                                    res = new StackLayout { Orientation = StackOrientation.Vertical };
                                    res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? _field.Caption.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                                    res.Children.Add(ename);
                                }
                                else if (_field.DataType == 4)
                                {
                                    // Dates take no default; the DatePicker shows whatever
                                    // DateTimeValue already holds.
                                    DatePicker ename = new DatePicker { IsEnabled = allowEdit };
                                    ename.SetBinding(DatePicker.DateProperty, _field.FieldName + ".DateTimeValue");

                                    res = new StackLayout { Orientation = StackOrientation.Vertical };
                                    res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? _field.Caption.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                                    res.Children.Add(ename);
                                }
                                else if (_field.DataType == 5)
                                {
                                    Picker ename = new Picker { IsEnabled = allowEdit };
                                    // Lists of more than 30 items use a "..." button that opens
                                    // npIDNameSelect, instead of the picker.
                                    if (_field.Items.Count > 30)
                                    {
                                        Button btnDetail = new Button { Style = Styles.ButtonEntryStyle, Text = "...", ClassId = _field.Code };
                                        btnDetail.Command = new Command(() =>
                                        {
                                            MasterDetailPage mp = Application.Current.MainPage as MasterDetailPage;
                                            // The callback sets _field.Item, moves the button's
                                            // ClassId to the chosen item's Code, and stores the
                                            // chosen Name in Application.Current.Properties under
                                            // "ADDFIELD_" plus that Code. The last argument
                                            // preselects the item whose Name equals defaultValue,
                                            // or none when the default is empty. Unlike the picker
                                            // branch, the default is not written into _field.Item
                                            // here.
                                            var navPage = new npIDNameSelect(AppVALVIVIO.odService, (selected) =>
                                            {
                                                _field.Item = selected;
                                                btnDetail.ClassId = selected.Code;
                                                Application.Current.Properties["ADDFIELD_" + btnDetail.ClassId] = selected.Name;
                                            }, _field.ClassObject, (String.IsNullOrEmpty(defaultValue)) ? null : _field.Items.Find(p => p.Name == defaultValue));
                                            mp.Navigation.PushAsync(navPage);
                                        });

                                        // btnAddFields collects these buttons on the page.
                                        btnAddFields.Add(btnDetail);

                                        // Clears the entry keyed by the field's own Code when the
                                        // row is built. After a pick, the key uses the chosen
                                        // item's Code instead. Example: field Code F and chosen
                                        // Code A leave "ADDFIELD_F" null and set "ADDFIELD_A" to
                                        // the chosen name.
                                        Application.Current.Properties["ADDFIELD_" + btnDetail.ClassId] = null;

                                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? _field.Caption.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                                        res.Children.Add(btnDetail);
                                    }
                                    else
                                    {
                                        // Short lists bind straight to the picker. ItemsSource
                                        // uses FieldName + "Items", a separate property rather
                                        // than a path into the field, while the selection uses
                                        // FieldName + ".Item". For FieldName X these are "XItems"
                                        // and "X.Item".
                                        ename.SetBinding(Picker.ItemsSourceProperty, _field.FieldName + "Items");
                                        ename.SetBinding(Picker.SelectedItemProperty, _field.FieldName + ".Item");
                                        ename.ItemDisplayBinding = new Binding("Name");
                                        if ((record.OID == -1) && (!String.IsNullOrEmpty(defaultValue)))
                                        {
                                            _field.Item = _field.Items.Find(p => p.Name == defaultValue);
                                        }

                                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? _field.Caption.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                                        res.Children.Add(ename);
                                    }
                                }
                                else if (_field.DataType == 6)
                                {
                                    // Multi-select binds to "XItems" and "XSelectedItems" for a
                                    // FieldName of X, and takes no default.
                                    MultiPickerView<npIDName> ename = new MultiPickerView<npIDName> { IsEnabled = allowEdit };
                                    ename.SetBinding(MultiPickerView<npIDName>.ItemsSourceProperty, _field.FieldName + "Items");
                                    ename.SetBinding(MultiPickerView<npIDName>.SelectedItemsProperty, _field.FieldName + "SelectedItems");

                                    res = new StackLayout { Orientation = StackOrientation.Vertical };
                                    res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? _field.Caption.ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                                    res.Children.Add(ename);
                                }
                            }
                        }
                        break;
                    }
                case enumFieldCurrAccRuleField.CMAccount:
                    {
                        Switch ename = new Switch { IsEnabled = allowEdit };
                        // This switch and the other two switch fields below share the rule that
                        // only "1" turns a default on. Their default captions are used without
                        // upper-casing.
                        ename.SetBinding(Switch.IsToggledProperty, "IsCMAccount");
                        if ((record.OID == -1) && (!String.IsNullOrEmpty(defaultValue)))
                        {
                            record.IsCMAccount = (defaultValue == "1") ? true : false;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_CMACCOUNT : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(ename);
                        break;
                    }
                case enumFieldCurrAccRuleField.ResponsibleUser:
                    {
                        Switch ename = new Switch { IsEnabled = allowEdit };
                        ename.SetBinding(Switch.IsToggledProperty, "IsResponsible");
                        if ((record.OID == -1) && (!String.IsNullOrEmpty(defaultValue)))
                        {
                            record.IsResponsible = (defaultValue == "1") ? true : false;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? AppLocalization.LBL_RESPONIBLEME : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(ename);
                        break;
                    }
                // Custom code defaults are copied even when empty, like the plain text fields. The
                // default caption is a literal, upper-cased.
                case enumFieldCurrAccRuleField.CustomCode1:
                    {
                        Entry ename = new Entry() { IsEnabled = allowEdit };
                        ename.SetBinding(Entry.TextProperty, "CustomCode1");

                        if (record.OID == -1)
                        {
                            record.CustomCode1 = defaultValue;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? "Ö.Kod 1".ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(ename);
                        break;
                    }
                case enumFieldCurrAccRuleField.CustomCode2:
                    {
                        Entry ename = new Entry() { IsEnabled = allowEdit };
                        ename.SetBinding(Entry.TextProperty, "CustomCode2");

                        if (record.OID == -1)
                        {
                            record.CustomCode2 = defaultValue;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? "Ö.Kod 2".ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(ename);
                        break;
                    }
                case enumFieldCurrAccRuleField.Region:
                    {
                        if (record.OID == -1)
                        {
                            record.defRegion = defaultValue;
                        }

                        // Regions are fetched from the service only when REGIONASDISTRICTDEPEND is
                        // off and the list is still empty. With the parameter on, this branch
                        // leaves record.Regions as it is.
                        if (!ParamHelper.GetBoolParameterValue("REGIONASDISTRICTDEPEND") && (record.Regions.Count == 0))
                        {
                            record.Regions = AppVALVIVIO.odService.GetRegions();
                        }

                        pkregion = new Picker();
                        pkregion.SetBinding(Picker.ItemsSourceProperty, "Regions");
                        pkregion.SetBinding(Picker.SelectedItemProperty, "Region");
                        pkregion.ItemDisplayBinding = new Binding("Name");
                        // The default is kept in defRegion and is also matched by Name straight
                        // away. With an empty or not yet loaded list the match gives null, while
                        // defRegion still holds the name.
                        if ((record.OID == -1) && (!String.IsNullOrEmpty(defaultValue)))
                        {
                            record.Region = record.Regions.Find(p => p.Name == defaultValue);
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? "Bölge".ToUpper() : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(pkregion);
                        break;
                    }
                case enumFieldCurrAccRuleField.eInvoice:
                    {
                        Switch ename = new Switch { IsEnabled = allowEdit };
                        ename.SetBinding(Switch.IsToggledProperty, "IsEInvoiceUser");
                        if ((record.OID == -1) && (!String.IsNullOrEmpty(defaultValue)))
                        {
                            record.IsEInvoiceUser = (defaultValue == "1") ? true : false;
                        }

                        res = new StackLayout { Orientation = StackOrientation.Vertical };
                        res.Children.Add(new Label() { Text = (String.IsNullOrEmpty(caption) ? "E-Fatura M." : caption) + (ismMandatory ? " *" : ""), TextColor = Colors.MediumGrey });
                        res.Children.Add(ename);
                        break;
                    }
            }

            // Null when no branch built a row; otherwise a new StackLayout is returned on each
            // call.
            return res;
        }
    }
}
