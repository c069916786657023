/*
 * A popup that asks for one or two verification codes, checks them and passes them to the page
 * that opened it. The constructor picks which entry fields are visible from smsID and eCode.
 * ApplyClicked checks the input and calls IVerificationPage.CheckSMSVerification before closing
 * the popup. When smsID is anything other than "-99", the expected SMS code is the text before the
 * first '|' in smsID.
 */
using teltaRia.Core.Helpers;
using teltaRia.Core.Utils;
using Rg.Plugins.Popup.Pages;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace teltaRia.Pages.Popups
{
    public class ppSMSVerification : PopupPage 
    {    
        /// <summary>
        /// Either the literal "-99", which selects the two-field mode, or a '|'-separated value
        /// whose first segment is the code the user must type.
        /// </summary>
        string _smsID;
        Entry edCode;
        Entry edCode2;
        IVerificationPage _page;
        /// <summary>
        /// Texts for the two bold labels. l2 is only assigned in the "-99" branch.
        /// </summary>
        string l1, l2;
        public ppSMSVerification(string smsID, IVerificationPage sourcePage, string eCode)
        {
            CloseWhenBackgroundIsClicked = false;
            _smsID = smsID;
            _page = sourcePage;
            l1 = Resx.AppLocalization.LBL_PLSENTVERIFCODE;
            // In "-99" mode, eCode chooses the visible fields: "x1" shows both, "x2" only the
            // second, "x3" only the first, and any other value leaves both hidden.
            if (smsID == "-99")
            {
                l1 = "KVKK Onay Kodu";
                l2 = "ETK Onay Kodu";
                edCode = new Entry { Placeholder = "KVKK Onay Kodu" };
                edCode2 = new Entry { Placeholder = "ETK Onay Kodu" };
                edCode.IsVisible = false;
                edCode2.IsVisible = false;
                if (eCode == "x1") { 
                    edCode.IsVisible = true;
                    edCode2.IsVisible = true;
                }
                else if(eCode=="x2")
                {
                    edCode.IsVisible = false;
                    edCode2.IsVisible = true;
                }

                if (eCode == "x3")
                {
                    edCode.IsVisible = true;
                    edCode2.IsVisible = false;
                }
            }
            else
            {
                // In the normal SMS mode only the first entry is shown, and the second stays
                // hidden so its label hides too.
                edCode = new Entry { Placeholder = Resx.AppLocalization.LBL_SMSVERCOCODE };

                edCode2 = new Entry { Placeholder = "ETK Onay Kodu" };
                edCode2.IsVisible = false;
            }
        
            // Each label copies its entry's IsVisible when the layout is built, so visibility must
            // be settled before this point. Changing an entry's visibility later does not hide or
            // show its label.
            StackLayout mainLayout = new StackLayout
            {
                Spacing = 10,
                Margin = new Thickness(30, 30, 30, 30),
                Padding = new Thickness(20, 30, 20, 20),
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 220,
                Orientation = StackOrientation.Vertical,
                Children = {
                 new Label{ FontAttributes=FontAttributes.Bold, Text=l1, IsVisible=edCode.IsVisible },
                 edCode,
                 new Label{ FontAttributes=FontAttributes.Bold, Text=l2, IsVisible=edCode2.IsVisible },
                 edCode2,
                 new StackLayout{
                     Padding=new Thickness(10, 10, 10, 10),
                     Orientation=StackOrientation.Horizontal,
                     Children=
                     {
                        new Button { Text = Resx.AppLocalization.BTN_APPLY, Style = Styles.ButtonStyleThemeGreen,
                            Command = new Command(() =>
                            {
                                ApplyClicked();
                            })
                        },

                        new Button { Text = Resx.AppLocalization.BTN_CANCEL, Style = Styles.ButtonStyleThemeRed,
                            Command = new Command(() =>
                            {
                                // PopAsync is not awaited, so this catch only covers exceptions
                                // thrown while the pop is being started.
                                try
                                {
                                    Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(false);
                                }
                                catch { }
                            })
                        }
                     }
                 }
                }
            };
            this.Content = mainLayout;
        }

        void ApplyClicked()
        {
            // For example, with _smsID "4821|x" the user must type exactly "4821". On a mismatch
            // the field is cleared and the source page is never called.
            if(_smsID != "-99")
            {
                string[] sms = _smsID.Split('|');
                if (edCode.Text != sms[0])
                {
                    DisplayAlert(Resx.AppLocalization.LBL_WARN, "Girilen sms onay kodu uyumsuz!", Resx.AppLocalization.LBL_CLOSE);
                    edCode.Text = "";
                    return;
                }
            }
            

            // Only the first entry is checked for being empty, and only when it is visible. The
            // second entry's text is passed on even when it is empty or null.
            if (edCode.IsVisible && string.IsNullOrEmpty(edCode.Text))
            {
                DisplayAlert(Resx.AppLocalization.LBL_WARN, "Kod girilmeli!", Resx.AppLocalization.LBL_CLOSE);
                return;
            }

            // The source page receives both texts before the popup closes, so it handles the codes
            // while the popup is still on the stack.
            _page.CheckSMSVerification(edCode.Text, edCode2.Text);
            try
            {
                Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync(false);
            }
            catch { }
        }

        protected override void OnAppearing()
        {
            // The layout is forced before the base appearing logic runs.
            ForceLayout();
            base.OnAppearing();
        }
    }
}
