/*
 * Builds a page for entering a new product serial record and sending it to the server through the
 * app's REST service manager. One NSProductSerial instance is the binding context, so every input
 * control reads and writes its fields directly. The account and product buttons open list pages;
 * OnAppearing then takes whatever those pages left in Application.Current.Properties under "CST",
 * "CST2" and "PRODUCTLIST" when this page shows again. The manufacturer and serial-state pickers
 * are bound only after a background load fills their lists. Saving checks the required fields,
 * pushes the record, stores it under "CREATEDSERIAL" and pops back.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Acr.UserDialogs;
using teltaRia.Core.Helpers;
using mobileNSCoreLib.PagingHost.WebPageInterfaces;
using mobileNSCoreLib.PagingHost.EntryFilter;
using System.Threading.Tasks;
namespace teltaRia.Pages.WMS
{
    public class pgCreateSerial : ContentPage, INSPage
    {
        /// <summary>
        /// Single record shared by bindings, OnAppearing, PopulateSelectionItems and ButtonClicked;
        /// every edit on the page ends up here.
        /// </summary>
        NSProductSerial record;
        Button btnCurrAcc;
        Button btnPrevCurrAcc;
        Button btnProduct;
        Picker spManufacturer;
        Picker spSerialState;
        DatePicker spManDate;
        mobileNSCoreLib.UI.NullableDatePicker spTestDate;
        Entry edSerial;
        Entry edIdNo;
        /// <summary>
        /// Either argument may be null or empty, in which case the matching record field keeps its
        /// default instead of being prefilled.
        /// </summary>
        public pgCreateSerial(string serialNo, string idNo)
        {
            record = new NSProductSerial();
            if (!string.IsNullOrEmpty(serialNo))
            {
                record.SerialNo = serialNo;
            }
            if (!string.IsNullOrEmpty(idNo))
            {
                record.IDNo = idNo;
            }
            // The test date starts at a fixed early constant and the manufacturing date at January
            // 1 of the current year, so both date pickers show a value from the start.
            record.TestDate = new DateTime(1900, 1, 1);
            record.ManDate = new DateTime(DateTime.Today.Year, 1, 1);
            // The binding context has to be set before the SetBinding calls below so their paths
            // resolve against the record.
            this.BindingContext = record;
            ConstructUI();
            // Bindings come after ConstructUI because the Entry and picker fields are only created
            // there and are null before it.
            edIdNo.SetBinding(Entry.TextProperty, "IDNo");
            edSerial.SetBinding(Entry.TextProperty, "SerialNo");
            spManDate.SetBinding(DatePicker.DateProperty, "ManDate");
            spTestDate.SetBinding(DatePicker.DateProperty, "TestDate");
            // Loading runs on a worker task so the constructor returns at once and the page can be
            // pushed while the lists are still being fetched.
            Task.Run(async () =>
            {
                // The using block closes the loading dialog once the lists are loaded and the
                // picker bindings are queued, even if nothing was returned.
                using (IProgressDialog prgb = UserDialogs.Instance.Loading())
                {
                    prgb.Title = AppLocalization.LBL_LOADING;
                    prgb.Show();
                    await PopulateSelectionItems();
                    // Picker bindings are deferred until the lists exist and are set on the main
                    // thread, since UI objects may only be changed there.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        spManufacturer.SetBinding(Picker.ItemsSourceProperty, "Manufacturers");
                        spManufacturer.SetBinding(Picker.SelectedItemProperty, "Manufacturer");
                        spSerialState.SetBinding(Picker.ItemsSourceProperty, "SerialStates");
                        spSerialState.SetBinding(Picker.SelectedItemProperty, "SerialState");
                        // Each list item is shown through its Name property.
                        spManufacturer.ItemDisplayBinding = new Binding("Name", converter: null);
                        spSerialState.ItemDisplayBinding = new Binding("Name", converter: null);
                    });
                }
            });
         
        }
        /// <summary>
        /// Builds every control and the layout; it sets up no bindings itself, which the
        /// constructor adds afterwards.
        /// </summary>
        void ConstructUI()
        {
            
            Title = "Seri Envanter Ekle";
            // The two account buttons open the same customer list page, the second with a true
            // argument; OnAppearing later reads the choice from "CST" or "CST2".
            btnCurrAcc = new Button { Style = Styles.ButtonEntryStyle, Text = "...", Command = new Command(async () => { await Navigation.PushAsync(new pgWMSCustList(), false); }) };
            btnPrevCurrAcc = new Button { Style = Styles.ButtonEntryStyle, Text = "...", Command = new Command(async () => { await Navigation.PushAsync(new pgWMSCustList(true), false); }) };

            // The product list page receives a filter fragment that is passed through as given;
            // its choice comes back under "PRODUCTLIST".
            btnProduct = new Button { Style = Styles.ButtonEntryStyle, Text = "...", Command = new Command(async () => { await Navigation.PushAsync(new pgOfflineProductList(" and Type in(5,6) "), false); }) };

            edSerial = new Entry();
            edIdNo = new Entry();
            spManufacturer = new Picker();
            spSerialState = new Picker();
            spManDate = new DatePicker();
            spTestDate = new mobileNSCoreLib.UI.NullableDatePicker();

            ScrollView scrv = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.HavyLightGrey,
                Content = new StackLayout
                {
                    Margin = new Thickness(8, 10, 8, 10),
                    Children ={

                        //Müşteri
                        new StackLayout{
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Children = {
                                 new Frame{
                                    BorderColor = Colors.OutLineColor,
                                    HasShadow =  Styles.HasCardGroupShadow, Content = new StackLayout {
                                        Padding = new Thickness(8, 8, 8, 8), Orientation = StackOrientation.Vertical, BackgroundColor = Color.White,
                                        Children = {

                                            new StackLayout{ Orientation = StackOrientation.Vertical, Children    ={
                                                new Label
                                                {
                                                    Text = AppLocalization.LBL_CURRACC.ToUpper(),
                                                    TextColor = Colors.MediumGrey,
                                                
                                                },btnCurrAcc,
                                               new Label
                                                {
                                                    Text = "ÖNCEKİ SAHİBİ",
                                                    TextColor = Colors.MediumGrey,

                                                },btnPrevCurrAcc}},

                                            new StackLayout{ Orientation = StackOrientation.Vertical, Children    ={
                                                new Label
                                                {
                                                    Text = AppLocalization.LBL_PRODUCTS.ToUpper(),
                                                    TextColor = Colors.MediumGrey,

                                                },btnProduct
                                            } },
                                            new StackLayout{ Orientation = StackOrientation.Vertical, Children= {
                                                new Label
                                                {
                                                    Text = AppLocalization.LBL_SERIALNO.ToUpper(),
                                                    TextColor = Colors.MediumGrey,
                                                      FontAttributes = FontAttributes.Bold
                                                },edSerial } },
                                            new StackLayout{ Orientation = StackOrientation.Vertical, Children= {
                                                new Label
                                                {
                                                    Text = AppLocalization.LBL_IDENTIFICATIONNO.ToUpper(),
                                                    TextColor = Colors.MediumGrey,
                                                      FontAttributes = FontAttributes.Bold
                                                },edIdNo
                                            } },

                                            new StackLayout { Orientation = StackOrientation.Vertical, Children = {
                                                new Label {
                                                    Text = "ÜRETİCİ",
                                                      TextColor = Colors.MediumGrey,
                                                      FontAttributes = FontAttributes.Bold

                                                } ,spManufacturer }, },
                                            new StackLayout { Orientation = StackOrientation.Vertical, Children= {

                                                new Label { Text = "ÜRETİM TARİHİ",
                                                TextColor = Colors.MediumGrey,
                                                      FontAttributes = FontAttributes.Bold}
                                            , spManDate}},

                                            new StackLayout { Orientation = StackOrientation.Vertical, Children = {

                                             new Label { Text = "SERİ DURUM",
                                       TextColor = Colors.MediumGrey,
                                                      FontAttributes = FontAttributes.Bold}, spSerialState
                                        }},
                                             new StackLayout{ Orientation = StackOrientation.Vertical, Children= {
                                                new Label
                                                {
                                                    Text = "TEST TARİHİ",
                                                    TextColor = Colors.MediumGrey,
                                                      FontAttributes = FontAttributes.Bold
                                                },spTestDate } },

                                        }
                                    }
                                },
                                          new StackLayout {
                                                BackgroundColor = Color.Transparent,
                                                Padding = new Thickness(8,8,8,8),
                                                Children ={
                                                      new Button{
                                                    // Saving only runs ButtonClicked, which does its own
                                                    // validation before anything is sent.
                                                    Text = AppLocalization.BTN_SAVE.ToUpper(),
                                                    Style = Styles.ButtonStyleThemeGreen,
                                                    Command = new Command(() =>  ButtonClicked())
                                                }
                                                }
}
                            }
                        }
                    }
                }
    };
            // The scroll view is constrained to the parent's position and full width and height,
            // so it fills the whole page.
            RelativeLayout rl = new RelativeLayout();
            rl.Children.Add(scrv,
                Constraint.RelativeToParent((parent) => { return parent.X; }),
                Constraint.RelativeToParent((parent) => { return parent.Y; }),
                Constraint.RelativeToParent((parent) => { return parent.Width; }),
                Constraint.RelativeToParent((parent) => { return parent.Height; }));
            Content = rl;

}
        /// <summary>
        /// Fills the record's two selection lists from one server call, splitting the returned
        /// items by their A1 value.
        /// </summary>
        async Task PopulateSelectionItems()
        {
            // Awaiting a short delay with ConfigureAwait(false) makes the rest continue on a
            // thread-pool thread instead of the caller's context, so the service call below never
            // runs inline on the caller.
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);
            try
            {

                // Fresh empty lists are set before the call, so if the call returns null or
                // throws, the pickers still bind to empty lists rather than null.
                record.Manufacturers = new List<NSCodeNameObject>();
                record.SerialStates = new List<NSCodeNameObject>();

                var data = AppVALVIVIO.restServiceManager.WMS_GetProductManufacturersAndSerialStates();
                if (data != null)
                {
                    foreach (var e in data)
                    {
                        // Items whose A1 is exactly "S" become serial states; every other item,
                        // including one with a null A1, is treated as a manufacturer.
                        if (e.A1 == "S")
                        {
                            record.SerialStates.Add(e);
                        }
                        else
                        {
                            record.Manufacturers.Add(e);
                        }
                    };
                }
            }
            catch (Exception exx) { OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + exx.Message }); };

        }

        /// <summary>
        /// Forwards notifications to the running application, which must be an NSApplication for
        /// the cast to succeed.
        /// </summary>
        public void OnNotify(mobileNSCoreLib.Objects.NSNotify data)
        {
            (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(data);
        }

        public void RefreshPage()
        {
         
        }
        /// <summary>
        /// Checks the required fields in a fixed order: serial number, then product, then
        /// manufacturer. The first missing one produces a warning and ends the method without
        /// sending anything.
        /// </summary>
        async void ButtonClicked()
        {

            using (IProgressDialog prgb = UserDialogs.Instance.Loading())
            {
                prgb.Title = AppLocalization.SYNC_SENDDATA;
                prgb.Show();
                try
                {

                    // Serial number is the only text field checked; the ID number, dates, state
                    // and accounts may stay unset.
                    if (string.IsNullOrEmpty(record.SerialNo))
                    {
                        OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Warn, Data = string.Format(AppLocalization.WARN_EMPTYRECORD, AppLocalization.LBL_SERIALNO) });
                        return;
                    }
                    if (record.Product == null)
                    {
                        OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Warn, Data = string.Format(AppLocalization.WARN_EMPTYRECORD, "ÜRÜN") });
                        return;
                    }
                    if (record.Manufacturer == null)
                    {
                        OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Warn, Data = string.Format(AppLocalization.WARN_EMPTYRECORD, "ÜRETİCİ") });
                        return;
                    }
                    // The record is sent as a whole; any exception here skips the success message
                    // and navigation and goes to the error notification, leaving the page open for
                    // another try.
                    AppVALVIVIO.restServiceManager.PushProductSerial(record);
                    OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Success, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                    // The saved record is left in application properties so the page shown after
                    // the pop can pick it up.
                    Application.Current.Properties["CREATEDSERIAL"] = record;
                    await this.Navigation.PopAsync();

                }
                catch (Exception exx)
                {
                    OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Error, Data = AppLocalization.MSG_ERRWHLSAVE + " " + exx.Message });
                }
            }
        }
  
        /// <summary>
        /// Runs on first display and again each time a pushed list page is popped, which is how the
        /// account and product choices reach the record.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Each key is checked on its own, so choosing only a product leaves the account fields
            // untouched.
            if (Application.Current.Properties["CST"] != null)
            {
                record.CurrAcc = Application.Current.Properties["CST"] as NSCurrAcc;
                // Button text becomes code and name joined by a comma, for example Code "X1" and
                // Name "Demo" give "X1,Demo".
                this.btnCurrAcc.Text = record.CurrAcc.Code + "," + record.CurrAcc.Name;
            }
            if (Application.Current.Properties["CST2"] != null)
            {
                record.PrevCurrAcc = Application.Current.Properties["CST2"] as NSCurrAcc;
                this.btnPrevCurrAcc.Text = record.PrevCurrAcc.Code + "," + record.PrevCurrAcc.Name;
            }
            if (Application.Current.Properties["PRODUCTLIST"] != null)
            {
                record.Product = Application.Current.Properties["PRODUCTLIST"] as npIDName;
                this.btnProduct.Text = record.Product.Code + "," + record.Product.Name;
            }

        }
    }


}
