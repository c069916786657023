/*
 * Shows a page that either starts a new work activity or closes the current one, depending on
 * whether the data service reports an existing activity. ConstructUI asks the service first and
 * clears the stored activity guid when there is none. It then builds one of two layouts: a
 * start-kilometre form, or a read-only summary with an end-kilometre field. The two buttons call
 * StartNewActivity or EndNewActivity, which validate the kilometre text, call the data service,
 * store or use AppVALVIVIO.ActivityGuid and pop the page. When the page disappears it asks the
 * startup page kept under the AMP application property to refresh its activity button.
 */
using System;
using Xamarin.Forms;
using teltaRia.Core.Helpers;
using teltaRia.Core.UI;
using teltaRia.Resx;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Db;
using teltaRia.Core.Objects;
using mobileNSCoreLib.eTrans.Core;
using mobileNSCoreLib.eTrans.Helpers;

namespace teltaRia.Pages
{
    /// <summary>
    /// The layout is chosen once, in ConstructUI. The entry fields are shared between that method
    /// and the button handlers, so their contents are read only when a button is tapped.
    /// </summary>
    public class pgActivity : NSPage
    {
        /// <summary>
        /// edStartKM is created in both modes; edEndKM is created only in end mode, which is also
        /// the only mode whose button calls EndNewActivity.
        /// </summary>
        Entry edStartKM,edEndKM;

        public override void ConstructUI()
        {          
            // The service result decides the mode: a null activity means nothing is open, so the
            // stored guid is cleared to keep the two in agreement.
            npActivityInfo activity = AppVALVIVIO.odService.GetExistingActivity();
            if(activity == null)
            {
                AppVALVIVIO.ActivityGuid = null;
            }
            #region StartActivity
            // The mode is picked from the guid, not the activity object. A null activity always
            // clears the guid first, so the else branch only runs with a non-null activity, which
            // its reads of StartKM, StartDate and EndDate rely on.
            if (AppVALVIVIO.ActivityGuid == null) 
            {
                Title = AppLocalization.LBL_ACTIVITYSTART;
                // The numeric keyboard does not guarantee a whole number, so the text is still
                // parsed in StartNewActivity.
                edStartKM = new Entry { Keyboard = Keyboard.Numeric };
                
                Content = new StackLayout
                {
                    Children =
                    {
                        new StackLayout
                        {
                            BackgroundColor = Colors.HavyLightGrey,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Children =
                            {
                                    new Frame()
                                    {
                                        Margin = new Thickness(10,10,10,10),
                                        BorderColor = Colors.OutLineColor,
                                        HasShadow = Styles.HasCardGroupShadow,
                                        Content = new StackLayout
                                        {
                                            Padding = new Thickness(8,8,8,8),
                                            Orientation = StackOrientation.Vertical,
                                            BackgroundColor = Color.White,
                                            Children =
                                            {
                                                new StackLayout
                                                { Orientation = StackOrientation.Vertical,
                                                    Children =
                                                    {
                                                        new Label
                                                        {
                                                            Text = AppLocalization.LBL_STARTKM,
                                                            TextColor = Colors.MediumGrey,
                                                        },
                                                        edStartKM
                                                    }
                                                },
                                            }
                                        }
                                    },

                                    new StackLayout
                                    {
                                        Padding = new Thickness(40,0,40,0),
                                        Children = {new VALVIVIOButton
                                            {
                                                 Style=Styles.ButtonStyleThemeGreen,
                                                Text = AppLocalization.BTN_STARTACTIVITY.ToUpper(),
                                                Command = new Command(() => {StartNewActivity();})
                                            }
                                        }
                                    }
                            }
                        }
                    }
                };
            }
            #endregion
            #region EndActivity
            else
            {
                Title = AppLocalization.LBL_ACTIVITYEND;

                // Start kilometres come from the stored activity and the field is disabled, so
                // only the end value can be edited in this mode.
                edStartKM = new Entry { Keyboard = Keyboard.Numeric,IsEnabled = false, Text = activity.StartKM.ToString() };
                // Once the activity has an end date, both this field and the end button are
                // disabled, leaving the page read-only; with no end date the field accepts input.
                edEndKM = new Entry { Keyboard = Keyboard.Numeric ,IsEnabled = !activity.EndDate.HasValue};

                Content = new StackLayout
                {
                    Children =
                    {
                        new StackLayout
                        {
                            BackgroundColor = Colors.HavyLightGrey,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Children =
                            {
                                    new Frame()
                                    {
                                        Margin = new Thickness(10,10,10,10),
                                        BorderColor = Colors.OutLineColor,
                                        HasShadow = Styles.HasCardGroupShadow,
                                        Content = new StackLayout
                                        {
                                            Padding = new Thickness(8,8,8,8),
                                            Orientation = StackOrientation.Vertical,
                                            BackgroundColor = Color.White,
                                            Children =
                                            {
                                                new StackLayout
                                                { Orientation = StackOrientation.Vertical,
                                                    Children =
                                                    {
                                                        new Label
                                                        {
                                                            // Date and time are two views of the same StartDate
                                                            // value: dd.MM.yyyy for the day, then HH:mm on a
                                                            // 24-hour clock, so half past two in the afternoon
                                                            // shows as 14:30.
                                                            Text = AppLocalization.LBL_STARTDATE,
                                                            TextColor = Colors.MediumGrey,
                                                        },
                                                        new Label
                                                        {
                                                            Text =  $"{activity.StartDate:dd.MM.yyyy}",
                                                            TextColor = Colors.DarkGray,
                                                        }
                                                    }
                                                },
                                                new StackLayout
                                                {
                                                     Orientation = StackOrientation.Vertical,
                                                    Children =
                                                    {
                                                        new Label
                                                        {
                                                            Text = AppLocalization.LBL_STARTHOUR,
                                                            TextColor = Colors.MediumGrey,
                                                        },
                                                        new Label
                                                        {
                                                            Text =  $"{activity.StartDate:HH:mm}",
                                                            TextColor = Colors.DarkGray,
                                                        }
                                                    }
                                                },
                                            }
                                        }
                                    },

                                    new Frame()
                                    {
                                        Margin = new Thickness(10,10,10,10),
                                        BorderColor = Colors.OutLineColor,
                                        HasShadow = Styles.HasCardGroupShadow,
                                        Content = new StackLayout
                                        {
                                            Padding = new Thickness(8,8,8,8),
                                            Orientation = StackOrientation.Vertical,
                                            BackgroundColor = Color.White,
                                            Children =
                                            {
                                                new StackLayout
                                                { Orientation = StackOrientation.Vertical,
                                                    Children =
                                                    {
                                                        new Label
                                                        {
                                                            Text = AppLocalization.LBL_STARTKM,
                                                            TextColor = Colors.MediumGrey                                                            
                                                        },
                                                        edStartKM
                                                    }
                                                },
                                                new StackLayout
                                                { Orientation = StackOrientation.Vertical,
                                                    Children =
                                                    {
                                                        new Label
                                                        {
                                                            Text = AppLocalization.LBL_ENDKM,
                                                            TextColor = Colors.MediumGrey,
                                                        },
                                                        edEndKM
                                                    }
                                                }
                                            }
                                        }
                                    },

                                    new StackLayout
                                    {
                                        Padding = new Thickness(40,0,40,0),
                                        Children = {new VALVIVIOButton
                                            {
                                                // The button uses the same enabled rule as edEndKM,
                                                // so an activity that already has an end date cannot
                                                // be ended again from this page.
                                                Style=Styles.ButtonStyleThemeRed,
                                                IsEnabled = !activity.EndDate.HasValue,
                                                Text = AppLocalization.BTN_ENDACTIVITY.ToUpper(),
                                                Command = new Command(() => {EndNewActivity();})
                                            }
                                        }
                                    }
                            }
                        }
                    }
                };
            }
            #endregion

            // Called after Title and Content have been assigned in either branch.
            base.ConstructUI();
        }
        
        /// <summary>
        /// Validates the start kilometre text and opens a new activity. Empty text is treated as
        /// "0". When the boolean parameter P0512 is on, that zero is rejected; when it is off, the
        /// activity may start at 0 km. Text that is not a whole number, such as "12.5" or "abc",
        /// fails int.TryParse and shows the same error. On success, the guid returned by the
        /// service is stored in AppVALVIVIO.ActivityGuid before the page is popped, so the next
        /// visit opens in end mode.
        /// </summary>
        private void StartNewActivity()
        {
            if (string.IsNullOrEmpty(edStartKM.Text))
            {
                edStartKM.Text = "0";
            }

            if (ParamHelper.GetBoolParameterValue("P0512") && edStartKM.Text == "0")
            {
                OnNotify(new mobileNSCoreLib.Objects.NSNotify
                {
                    Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                    Data = "KM bilgisi girilmeli!"
                });
                // Returning here keeps the page open, so the user can correct the value and tap
                // again.
                return;
            }

            if (!int.TryParse(edStartKM.Text, out int startKM))
            {
                OnNotify(new mobileNSCoreLib.Objects.NSNotify
                {
                    Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                    Data = "KM bilgisi girilmeli!"
                });
                return;
            }

            // This guid is what EndNewActivity later passes to EndExistingActivity.
            AppVALVIVIO.ActivityGuid = AppVALVIVIO.odService.StartNewActivity(startKM);

            // PopAsync is not awaited; the method returns while the navigation is still running.
            Navigation.PopAsync();

        }
        
        /// <summary>
        /// Validates the end kilometre text and closes the open activity. Empty text becomes "0"
        /// and non-numeric text is rejected. When P0512 is on, zero or a value below the start is
        /// also rejected: with a start of 1200, an end of 1150 fails while 1250 passes. With P0512
        /// off, any whole number, including 0, is accepted.
        /// </summary>
        private void EndNewActivity()
        {
            if (string.IsNullOrEmpty(edEndKM.Text))
            {
                edEndKM.Text = "0";
            }

            if (!int.TryParse(edEndKM.Text, out int endKM))
            {
                OnNotify(new mobileNSCoreLib.Objects.NSNotify
                {
                    Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                    Data = "KM bilgisi girilmeli!"
                });
                return;
            }

            // The activity is read again rather than reused from ConstructUI, so the range check
            // uses the start kilometres the service currently holds; if the service returns null,
            // the check is skipped.
            npActivityInfo npInfo = AppVALVIVIO.odService.GetExistingActivity();
            if(npInfo != null && ParamHelper.GetBoolParameterValue("P0512"))
            {
                if(edEndKM.Text == "0" || endKM < npInfo.StartKM)
                {
                    OnNotify(new mobileNSCoreLib.Objects.NSNotify
                    {
                        Type = mobileNSCoreLib.Objects.enumNotifyType.Error,
                        Data = "KM bilgisi girilmeli!"
                    });
                    return;
                }
            }

            // Uses the guid stored when the activity was started or found; the service call
            // completes before any navigation starts.
            AppVALVIVIO.odService.EndExistingActivity(AppVALVIVIO.ActivityGuid.Value, endKM);
            

            Navigation.PopAsync();

            // After this page is popped, the startup page stored under the AMP property is told to
            // navigate to pgMine.
            mpStartup mp = (Application.Current.Properties["AMP"] as mpStartup);
            mp.NavigatePage(new pgMine());
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        /// <summary>
        /// Runs whenever the page leaves the screen, including after either button pops it, so the
        /// startup page's activity button matches the new state.
        /// </summary>
        protected override void OnDisappearing()
        {
            (Application.Current.Properties["AMP"] as mpStartup).RefreshActivityButton();
            base.OnDisappearing();

        }
    }

}
