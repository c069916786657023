/*
 * Shows a Xamarin.Forms page that changes the state of a product serial number. The constructor
 * builds the UI and binds the serial entry to one NSProductSerial record. It then loads the
 * selectable states on a background task, and only after that binds the picker to them. A scanned
 * barcode is resolved through BarcodeHelper into the serial entry. Save checks that a serial
 * number is present, pushes the whole record to the REST service and closes the page. The record
 * is both the BindingContext and the payload, so whatever the bound controls hold at save time is
 * what gets sent.
 */
using Acr.UserDialogs;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace teltaRia.Pages.WMS
{
    public class pgSerialState : ContentPage, INSPage
    {
        /// <summary>
        /// Shared by the bindings, the state loader and the save handler; the picker and entry
        /// write their values into it.
        /// </summary>
        NSProductSerial record;
        Picker spSerialState;
        SearchBar barcodeBar;
        Entry edSerial;

        public pgSerialState()
        {
            record = new NSProductSerial();
            // Starts as an empty string, which the save check treats the same as null, so saving
            // before a serial is entered only produces a warning.
            record.SerialNo = "";
            BindingContext = record;
            this.ConstructUI();
            // Must come after ConstructUI, because edSerial is only created there.
            edSerial.SetBinding(Entry.TextProperty, "SerialNo");
            // The task is not awaited, so the constructor returns at once while the states load;
            // the loading dialog closes when the using block ends, after the picker bindings are
            // queued.
            var task = Task.Run(async () =>
            {
                using (var prgd = UserDialogs.Instance.Loading(null, null, null, true))
                {
                    prgd.Title = AppLocalization.LBL_LOADING;
                    prgd.Show();
                    await this.PopulateSelectionItems();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Bound only after PopulateSelectionItems has assigned and filled
                        // SerialStates, so the picker reads the finished list; this runs on the
                        // main thread because it touches UI objects.
                        spSerialState.SetBinding(Picker.ItemsSourceProperty, "SerialStates");
                        spSerialState.SetBinding(Picker.SelectedItemProperty, "SerialState");
                        spSerialState.ItemDisplayBinding = new Binding("Name");
                    });
                }
            });
        }

        /// <summary>
        /// Runs with ConfigureAwait(false) after the short delay, so everything after it may run
        /// off the UI thread; that is why each UI change is sent through BeginInvokeOnMainThread.
        /// </summary>
        private async Task ProcessBarcode(string barcode)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);
            var _ret = BarcodeHelper.ProcessBarcodeEx(barcode);
            if (_ret != null)
            {
                // A result is used only when it is non-null and has a nonzero Qty; a parsed result
                // with Qty 0 follows the same path as an unknown barcode.
                if(_ret.Qty != 0)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {                        
                        // Writing Entry.Text also updates record.SerialNo through the binding set
                        // in the constructor, which is what the save handler reads.
                        edSerial.Text = _ret.SerialNo;
                    });
                    return;
                }
            }
            // On failure the scan field is cleared and refocused for the next scan, and a warning
            // that names the rejected barcode is raised.
            Device.BeginInvokeOnMainThread(() =>
           {
               barcodeBar.Text = null;
               barcodeBar.Focus();
           });
            this.OnNotify(new NSNotify
            {
                Type = enumNotifyType.WARNING,
                Data = $"{barcode}, {AppLocalization.WARN_NORECORDFOUNDED}"
            });
        }

        /// <summary>
        /// Creates every control that the constructor and handlers later use, so it must run before
        /// any binding or barcode handling.
        /// </summary>
        private void ConstructUI()
        {
            var _isDebugMode = AppVALVIVIO.IsDebugMode;
            this.Title = "Seri Durum Değiştir";
            this.barcodeBar = new SearchBar
            {
                Placeholder = AppLocalization.MSG_ENTERBARCODE,
                SearchCommand = new Command(async () =>
                {
                    // The field is cleared again after processing, so it is empty on both the
                    // success and the failure path.
                    await ProcessBarcode(barcodeBar.Text);
                    barcodeBar.Text = null;
                })
            };
            edSerial = new Entry();
            spSerialState = new Picker();
            var scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.HavyLightGrey,
                Content = new StackLayout
                {
                    Margin = new Thickness(8, 10, 8, 10),
                    Children = {
                        new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Children = {
                                new Frame
                                {
                                    BorderColor= Colors.OutLineColor,
                                    HasShadow =  Styles.HasCardGroupShadow,
                                    Content= new StackLayout
                                    {
                                        Padding = new Thickness (8,8,8,8),
                                        Orientation= StackOrientation.Vertical,
                                        BackgroundColor= Color.White,
                                        Children= {
                                            new StackLayout
                                            {
                                                Orientation = StackOrientation.Vertical,
                                                Children={
                                                    new Label { Text="SERİ DURUM", TextColor = Colors.MediumGrey, FontAttributes=FontAttributes.Bold },
                                                    spSerialState
                                                }
                                            },
                                            new StackLayout
                                            {
                                                Orientation = StackOrientation.Vertical,
                                                Children={
                                                    new Label { Text="Barkod".ToUpper(), TextColor = Colors.MediumGrey, FontAttributes=FontAttributes.Bold },
                                                    barcodeBar
                                                }
                                            },
                                            new StackLayout
                                            {
                                                Orientation = StackOrientation.Vertical,
                                                Children={
                                                    new Label { Text=AppLocalization.LBL_SERIALNO.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes=FontAttributes.Bold },
                                                    edSerial
                                                }
                                            },
                                        }
                                    }
                                },
                                new StackLayout
                                {
                                    BackgroundColor= Color.Transparent,
                                    Padding = new Thickness(8,8,8,8),
                                    Children = {
                                        new Button { Text=AppLocalization.BTN_SAVE.ToUpper(),Style= Styles.ButtonStyleThemeGreen,
                                             Command = new Command(()=>{ ButtonClicked(); }) }
                                    }
                                }
                            }
                        }
                    }
                }
            };
            // The scroll view is pinned to the parent's position and size, so it fills the page.
            var relativeLayout = new RelativeLayout();
            relativeLayout.Children.Add(scrollView,
                Constraint.RelativeToParent(parent => parent.X),
                Constraint.RelativeToParent(parent => parent.Y),
                Constraint.RelativeToParent(parent => parent.Width),
                Constraint.RelativeToParent(parent => parent.Height));
            this.Content = relativeLayout;
        }
        private async Task PopulateSelectionItems()
        {
            // The 1 ms delay with ConfigureAwait(false) lets the synchronous REST call below
            // continue without the captured context.
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false); 
            try
            {
                // A new list is assigned before the call, so a null response or an exception
                // leaves the picker with an empty or partly filled list rather than a null one.
                record.SerialStates = new List<NSCodeNameObject>();
                var _recs = AppVALVIVIO.restServiceManager.WMS_GetProductManufacturersAndSerialStates();
                if (_recs != null)
                {
                    foreach (var _r in _recs)
                    {
                        // Only entries whose A1 equals "S" are kept as selectable states; every
                        // other entry returned by the call is dropped.
                        if(_r.A1 == "S")
                            record.SerialStates.Add(_r);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is reported instead of rethrown, so the constructor's task still goes
                // on to bind the picker.
                this.OnNotify(new NSNotify
                {
                    Type = enumNotifyType.ERROR,
                    Data = $"{AppLocalization.LBL_ERRWHLPOP} - {ex.Message}"
                });
            }
        }
        /// <summary>
        /// Sends every notification from this page to the running NSApplication instance for
        /// display.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            var app = (Application.Current as NSApplication);
            app.OnNotify(data);
        }
        public void RefreshPage()
        {

        }
        /// <summary>
        /// Async void handler started from the Save button's command, so its exceptions are handled
        /// only by the catch below.
        /// </summary>
        private async void ButtonClicked()
        {
            using (var prgd = UserDialogs.Instance.Loading(null, null, null, true))
            {
                prgd.Title = AppLocalization.SYNC_SENDDATA;
                prgd.Show();
                try
                {
                    // Only the serial number is validated; the selected SerialState is sent as it
                    // is, even if nothing was chosen.
                    if (string.IsNullOrEmpty(record.SerialNo))
                    {
                        this.OnNotify(new NSNotify
                        {
                            Type = enumNotifyType.WARNING,
                            Data = string.Format(AppLocalization.WARN_EMPTYRECORD, AppLocalization.LBL_SERIALNO)
                        });
                        // Returning inside the using block still disposes the loading dialog.
                        return;
                    }            
                    // A synchronous call; if it throws, the success notice and the navigation are
                    // skipped and the page stays open with the error shown.
                    AppVALVIVIO.restServiceManager.PushProductSerialState(record);
                    this.OnNotify(new NSNotify
                    {
                        Type = enumNotifyType.SUCCESS,
                        Data = AppLocalization.MSG_SAVINGCOMPLETE
                    });
                    // The page is popped only after a successful push, and the dialog is disposed
                    // once navigation completes.
                    await this.Navigation.PopAsync();
                    return;
                }
                catch (Exception ex)
                {
                    this.OnNotify(new NSNotify
                    {
                        Type = enumNotifyType.ERROR,
                        Data = $"{AppLocalization.MSG_ERRWHLSAVE} {ex.Message}"
                    });
                }
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
