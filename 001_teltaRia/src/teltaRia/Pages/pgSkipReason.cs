/*
 * Lets the user pick a skip reason and an optional description for the customer stored in
 * Application.Current.Properties["CST"], then records the choice and closes the page. ConstructUI
 * builds a picker and an editor bound to a private ReasonData object. On its first appearance,
 * FillData loads the reason list, fills the picker, preloads any stored reason and then sets the
 * binding context. ButtonClicked reads the bound index and description and takes one of three
 * paths: in the location flow it marks the location form done and logs; a reason whose ExName is
 * "1" must first pass a GPS distance check; any other reason is saved directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using mobileNSCoreLib;
using mobileNSCoreLib.Paging;
using Xamarin.Forms;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;

namespace teltaRia.Pages
{
    public class pgSkipReason : NSPage
    {
        /// <summary>
        /// Created in ConstructUI and filled with reason names in FillData, so ConstructUI must run
        /// before FillData.
        /// </summary>
        private Picker pkReason;

        /// <summary>
        /// isLocation chooses which reason list FillData loads and which path ButtonClicked takes;
        /// locForm is used only in the location path, where its isDone flag is set.
        /// </summary>
        public pgSkipReason(bool isLocation, ppCurrAccLocation locForm)
        {
            _isLocation = isLocation;
            _locForm = locForm;
        }

        /// <summary>
        /// Binding source for the page. The picker's SelectedIndex and the editor's Text are bound
        /// to these properties by name, so renaming them breaks the bindings.
        /// </summary>
        class ReasonData
        {
            /// <summary>
            /// Indexes both the picker items and the reasons list, which are filled in the same
            /// order; -1 means nothing is selected. It starts at 0, so when no reason is stored,
            /// the first item is preselected once the binding applies.
            /// </summary>
            public int ReasonIndex { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Null until FillData runs. FillData's null check makes it load only once per page
        /// instance, so returning to the page keeps the user's edits.
        /// </summary>
        ReasonData data;
        /// <summary>
        /// Reasons in picker order; ButtonClicked maps the selected index back to a reason OID
        /// through this list.
        /// </summary>
        List<npIDName> reasons;
    
        bool _isLocation = false;
        ppCurrAccLocation _locForm;

        public override void ConstructUI()
        {
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("[BEGIN] pgSkipReason ConstructUI");

            Title = Resx.AppLocalization.LBL_SKIPREASON;

            pkReason = new Picker();
            pkReason.SetBinding(Picker.SelectedIndexProperty, "ReasonIndex");

            Editor edtDescription = new Editor();
            edtDescription.SetBinding(Editor.TextProperty, "Description");

            Content = new StackLayout()
            {
                Children =
                {
                    new StackLayout()
                    {
                        BackgroundColor = Core.Helpers.Colors.HavyLightGrey,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            new Frame()
                            {
                                Margin = new Thickness(10,10,10,10),
                                BorderColor = Core.Helpers.Colors.OutLineColor,
                                HasShadow = Core.Helpers.Styles.HasCardGroupShadow,
                                Content = new StackLayout()
                                {
                                    Padding = new Thickness(8,8,8,8),
                                    Orientation = StackOrientation.Vertical,
                                    BackgroundColor = Color.White,
                                    Children =
                                    {
                                        new StackLayout()
                                        {
                                            Orientation = StackOrientation.Vertical,
                                            Children =
                                            {
                                                new Label()
                                                {
                                                    Text = Resx.AppLocalization.LBL_REASON,
                                                    TextColor = Core.Helpers.Colors.MediumGrey
                                                },
                                                pkReason
                                            }
                                        },
                                        new StackLayout()
                                        {
                                            Orientation = StackOrientation.Vertical,
                                            Children =
                                            {
                                                new Label()
                                                {
                                                    Text = Resx.AppLocalization.LBL_DESCRIPTION,
                                                    TextColor = Core.Helpers.Colors.MediumGrey
                                                },
                                                edtDescription
                                            }
                                        },
                                    }
                                }
                            },
                            new StackLayout()
                            {
                                BackgroundColor = Color.Transparent,
                                Padding = new Thickness(8,8,8,8),
                                Children =
                                {
                                    new Button() { Text = Resx.AppLocalization.BTN_SAVE.ToUpper(), Style = Core.Helpers.Styles.ButtonStyleThemeGreen, Command = new Command(() => ButtonClicked()) }
                                }
                            },
                        }
                    }
                }
            };

            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("[END] pgSkipReason ConstructUI");

            base.ConstructUI();
        }

        /// <summary>
        /// Failures inside the try are logged and shown as an error notification instead of
        /// escaping this async void handler.
        /// </summary>
        private async void ButtonClicked()
        {
            // ReasonIndex is -1 when the picker has no selection or the stored reason was not in
            // the list; in that case the code only logs and warns.
            if (data.ReasonIndex != -1)
            {
                try
                {
                    // Location path: SaveSkipReason is not called here. The reason OID goes only
                    // into the system log, and the caller's form is flagged done before the page
                    // closes.
                    if (_isLocation)
                    {
                        _locForm.isDone = true;
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Skip, ODataService.enumMNo.SkipReasonForLocation, ((NSCurrAcc)Application.Current.Properties["CST"]).OID, data.Description, reasons[data.ReasonIndex].OID);
                        await Navigation.PopAsync();
                        return;
                    }

                    // Reasons with ExName "1" require the device to be near the customer's stored
                    // coordinates.
                    if (reasons[data.ReasonIndex].ExName == "1")
                    {
                        NSCurrAcc currAcc = ((NSCurrAcc)Application.Current.Properties["CST"]);

                        if (currAcc.Latitude != null && currAcc.Longitude != null)
                        {
                            using (Acr.UserDialogs.IProgressDialog prgb = Acr.UserDialogs.UserDialogs.Instance.Loading())
                            {
                                prgb.Title = Resx.AppLocalization.MSG_GETTINGLOCATIONWAIT;
                                prgb.Show();
                                // Waits up to 8 seconds for a position fix while the loading
                                // dialog shows. The using block disposes the dialog on every exit,
                                // including the early returns below.
                                var position = await Plugin.Geolocator.CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromMilliseconds(8000));
                                if (position != null)
                                {
                                    // The helper's result is multiplied by 1000, made non-negative
                                    // and compared with parameter P0662. For example, a helper
                                    // value of 0.25 gives 250: with P0662 = 200 the save is
                                    // refused with a warning, and with P0662 = 300 it goes ahead.
                                    double dist = Core.Helpers.LocationHelper.GetDistance(currAcc.Latitude.Value, currAcc.Longitude.Value, position.Latitude, position.Longitude, 'M') * 1000;
                                    double configDist = Core.Helpers.ParamHelper.GetIntParameterValue("P0662");
                                    if (dist < 0)
                                        dist *= -1;
                                    if (dist > configDist)
                                    {
                                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Warning, ODataService.enumMNo.None, currAcc.OID, "SkipReason->GPS() => " + string.Format(Resx.AppLocalization.WARN_LOCATIONCRITERIANOTMATCH, dist, configDist));

                                        await DisplayAlert(Resx.AppLocalization.LBL_WARN, string.Format(Resx.AppLocalization.WARN_LOCATIONCRITERIANOTMATCH, dist, configDist), Resx.AppLocalization.LBL_CLOSE);
                                        return;
                                    }
                                }
                                else
                                {
                                    // No position: log, warn and keep the page open without
                                    // saving.
                                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Warning, ODataService.enumMNo.None, currAcc.OID, "SkipReason->GPS() => " + Resx.AppLocalization.WARN_LOCATIONNOTRETRIEVED);

                                    OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                                    {
                                        Type = mobileNSCoreLib.Objects.enumNotifyType.Warning,
                                        Data = Resx.AppLocalization.WARN_LOCATIONNOTRETRIEVED
                                    });
                                    return;
                                }

                                // Reached only when a position was found and lay within the
                                // configured distance.
                                AppVALVIVIO.odService.SaveSkipReason((NSCurrAcc)Application.Current.Properties["CST"], reasons[data.ReasonIndex].OID, data.Description);
                                await Navigation.PopAsync();
                            }
                        }
                    }
                    else
                    {
                        // Reasons without the GPS requirement are saved straight away.
                        AppVALVIVIO.odService.SaveSkipReason((NSCurrAcc)Application.Current.Properties["CST"], reasons[data.ReasonIndex].OID, data.Description);
                        await Navigation.PopAsync();
                    }
                }
                catch (Exception ex)
                {
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.SkipReasonForVisit, ((NSCurrAcc)Application.Current.Properties["CST"]).OID, "Saving() => " + ex.Message);

                    OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                    {
                        Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                        Data = Resx.AppLocalization.MSG_ERRWHLSAVE + " " + ex.Message
                    });
                }
            }
            else
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Warning, ODataService.enumMNo.SkipReasonForVisit, ((NSCurrAcc)Application.Current.Properties["CST"]).OID, "Saving() => " + Resx.AppLocalization.MSG_SELECTREASON);

                OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                {
                    Type = mobileNSCoreLib.Objects.enumNotifyType.Warning,
                    Data = Resx.AppLocalization.MSG_SELECTREASON
                });
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("[BEGIN] pgSkipReason OnAppearing");

            // Called on every appearance, but does its work only the first time; see the data
            // field.
            FillData();

            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("[END] pgSkipReason OnAppearing");
        }

        private void FillData()
        {
            if (data == null)
            {
                try
                {
                    data = new ReasonData();

                    // Picker items are added in list order, so a picker index is also a list
                    // index.
                    reasons = AppVALVIVIO.odService.GetSkipReasons(_isLocation);

                    foreach (npIDName itm in reasons)
                    {
                        pkReason.Items.Add(itm.Name);
                    }

                    // A reason already stored for this customer preselects its entry and fills the
                    // description. FindIndex returns -1 when the stored OID is not in the list,
                    // which leaves nothing selected.
                    npIDName skipReason = AppVALVIVIO.odService.GetVisitSkipReason(((NSCurrAcc)Application.Current.Properties["CST"]).OID);
                    if (skipReason != null)
                    {
                        data.ReasonIndex = reasons.FindIndex(o => o.OID == skipReason.OID);
                        data.Description = skipReason.Name;
                    }


                    // Set last so the bindings read the preloaded values.
                    BindingContext = data;
                }
                catch (Exception ex)
                {
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.SkipReason, ((NSCurrAcc)Application.Current.Properties["CST"]).OID, "FillData() => " + ex.Message);

                    OnNotify(new mobileNSCoreLib.Objects.NSNotify()
                    {
                        Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                        Data = Resx.AppLocalization.LBL_ERRWHLPOP + " " + ex.Message
                    });
                }
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }
    }
}
