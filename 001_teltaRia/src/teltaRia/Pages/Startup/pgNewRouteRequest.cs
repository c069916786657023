/*
 * Builds a form for requesting a change to a route plan: the user picks Add or Remove, a route
 * plan, a customer account and, for Add only, a priority. It then sends the request through the
 * REST service manager. Route plans load in the background after the layout is built, and the
 * loaded list is kept in routedef in the same order as the picker items, so the picker index
 * selects the route. The account is picked on a separate list page, and OnAppearing reads it back
 * from the application property "CST". Saving checks the fields, posts the request and closes the
 * page.
 */
using Acr.UserDialogs;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace teltaRia.Pages.Startup
{
    public class pgNewRouteRequest: NSPage
    {
        /// <summary>
        /// Current user read from the application property "USR" when the UI is built.
        /// </summary>
        private NSUser _usr;
        /// <summary>
        /// Set once an account has first been taken from "CST"; together with currAcc, it tells
        /// OnAppearing whether the stored account is new.
        /// </summary>
        private bool _issync;
        private Picker pkType;
        private Picker pkRouteDef;
        private Button btnCurrAcc;
        /// <summary>
        /// Selected account; stays null until OnAppearing finds one, and saving is refused while it
        /// is null.
        /// </summary>
        private NSCurrAcc currAcc = null;
        private Entry edtPriority;
        private Button btPriority;
        private ppKeypad keypadq;
        /// <summary>
        /// Route definitions in the same order as pkRouteDef.Items, so pkRouteDef.SelectedIndex is
        /// also an index into this list. It stays null if loading fails.
        /// </summary>
        private List<NSCodeNameObject> routedef;
        /// <summary>
        /// Holds the priority label and input; shown only while pkType is on Add.
        /// </summary>
        private StackLayout lypr;
        
        #region "CONSTRUCTORS"

        /// <summary>
        /// Builds the whole layout first, then awaits the route-plan load, so base.ConstructUI runs
        /// only after that load has finished or failed.
        /// </summary>
        public override async void ConstructUI()
        {
            this.Title = AppLocalization.LBL_NEW + " " + AppLocalization.LBL_ROUTEPLANREQUEST;

            //Kullanıcı
            _usr = Application.Current.Properties["USR"] as NSUser;

            btnCurrAcc = new Button()
            {
                Style = Styles.ButtonEntryStyle,
                Text = "...",
                Command = new Command(async () =>
                {
                    // Index 1 is Remove, which opens the list with the route id only; Add passes
                    // an extra true. With no route plan chosen, the tap does nothing.
                    if (pkType.SelectedIndex == 1)
                    {
                        if (pkRouteDef.SelectedIndex != -1)
                            await Navigation.PushAsync(new pgOnlineCustList(Convert.ToInt32(routedef[pkRouteDef.SelectedIndex].OID)), false);
                    }
                    else
                    {
                        if (pkRouteDef.SelectedIndex != -1)
                            await Navigation.PushAsync(new pgOnlineCustList(Convert.ToInt32(routedef[pkRouteDef.SelectedIndex].OID),true), false);
                    }
                })
            };

            pkType = new Picker();
            pkType.Items.Add(AppLocalization.BTN_ADD);
            pkType.Items.Add(AppLocalization.BTN_REMOVE);
            // Set before the handler is attached, so the handler does not run for this first
            // value; lypr is visible from the start anyway.
            pkType.SelectedIndex = 0;
            pkType.SelectedIndexChanged += PkType_SelectedIndexChanged;

            pkRouteDef = new Picker();
               
            var qty_groupstyle = new Style(typeof(Button))
            {
                Setters = {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent },
                new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                new Setter { Property = Button.BorderWidthProperty, Value = 0 },
                new Setter { Property = Button.BorderColorProperty, Value = Color.White },
              },
            };
            // The entry and the transparent button share one grid cell. The button is added
            // second, so it covers the entry and takes the taps, which opens the numeric keypad
            // popup instead of the device keyboard.
            edtPriority = new Entry() { WidthRequest = 75, Keyboard = Keyboard.Numeric };
            btPriority = new Button()
            {
                WidthRequest = 75,
                Style = qty_groupstyle
            };
            btPriority.Clicked += BtQuantity_Clicked;
            Grid PriorityGrd = new Grid()
            {
                Padding = new Thickness(0, 0, 0, 0),
                WidthRequest = 75,
            };
            PriorityGrd.Children.Add(edtPriority);
            PriorityGrd.Children.Add(btPriority);

            lypr= new StackLayout() { Orientation = StackOrientation.Vertical,
                Children =
                {
                    new Label
                {
                    Text= AppLocalization.LBL_RPRIORITY,
                    TextColor= Colors.MediumGrey,
                    },
            PriorityGrd
                } };
            #endregion

            #region "GROUP STYLE"

            ScrollView scr = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.HavyLightGrey
            };
            StackLayout sl = new StackLayout
            {
                Margin = new Thickness(8, 10, 8, 10),
                Children =
                {
                    new Frame
                    {
                        BorderColor = Colors.OutLineColor,
                        HasShadow = Styles.HasCardGroupShadow,
                        Content = new StackLayout
                        {
                            Padding = new Thickness(8,8,8,8),
                            Orientation = StackOrientation.Vertical,
                            BackgroundColor = Color.White,
                            Children =
                            {
                                new StackLayout{ Orientation = StackOrientation.Vertical,IsVisible=true,Children={new Label { Text = "Tip", TextColor = Colors.MediumGrey }, pkType}},
                                new StackLayout{ Orientation = StackOrientation.Vertical,Children={new Label { Text = "R.Plan", TextColor = Colors.MediumGrey }, pkRouteDef}},
                                new StackLayout{ Orientation = StackOrientation.Vertical,Children={new Label { Text = AppLocalization.LBL_CURRACC, TextColor = Colors.MediumGrey }, btnCurrAcc}},

                                lypr,
                            }
                        },
                    },
                    new StackLayout
                    {
                        BackgroundColor = Color.Transparent,
                        Padding= new Thickness(8, 8, 8, 8),
                        Children =
                        {
                            new Button { Text = AppLocalization.BTN_SAVE.ToUpper(),
                                Style=Styles.ButtonStyleThemeGreen,
                                Command = new Command(() => { ButtonClicked(); }) },
                        }
                    },
                }
            };

            scr.Content = sl;
            this.Content = scr;
#endregion

            // The route list is filled by PopulateSelectionItems after the page content is already
            // set, so the picker appears empty for a moment.
            await PopulateSelectionItems();
            base.ConstructUI();
        }

        private void PkType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Priority applies only to Add (index 0); Remove hides it, and ButtonClicked then
            // sends priority 1.
            if (pkType.SelectedIndex == 0)
                lypr.IsVisible = true;
            else
                lypr.IsVisible = false;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Takes a new account only the first time, or when the object stored under "CST" is a
            // different instance from currAcc. Returning with the same account keeps the button
            // text as it is.
            if (Application.Current.Properties["CST"] != null)
            {
                if (!_issync || !ReferenceEquals(currAcc, Application.Current.Properties["CST"]))
                {
                    _issync = true;
                    currAcc = Application.Current.Properties["CST"] as NSCurrAcc;
                    btnCurrAcc.Text = currAcc.Name;
                }
          
            }
        }
        private void BtQuantity_Clicked(object sender, EventArgs e)
        {
            // The keypad is created once and reused, so its dismiss handler is attached only once
            // and runs once per dismissal.
            if (keypadq == null)
            {
                keypadq = new ppKeypad(enumKeypadType.Int);
                keypadq.OnDismiss += Keypadq_OnDismiss;
            }

            // Clears the closing flag and sets integer mode each time, because the reused keypad
            // keeps its state from the last time it was shown.
            keypadq.isClosing = false;
            keypadq.ChangeType(enumKeypadType.Int);
            try
            {
                // Closes any open popups before showing the keypad, so only one popup is open.
                PopupNavigation.Instance.PopAllAsync(true);
            }
            catch (Exception) { }
            try
            {
                PopupNavigation.Instance.PushAsync(keypadq, true);
            }
            catch (Exception) { }
        }
        private void Keypadq_OnDismiss(object sender, KeypadDismissEvent e)
        {
            // Copies the keypad value as text; ButtonClicked parses it back with Convert.ToInt32.
            edtPriority.Text = keypadq.value.ToString();
        }

        #region "CLASS METHODS"

        private async Task PopulateSelectionItems()
        {
            // ConfigureAwait(false) lets the service call below run off the UI thread; the picker
            // items are then added back on the main thread.
            await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);

            try
            {
                routedef = AppVALVIVIO.restServiceManager.RRR_GetRouteDefs();
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Items are added in list order, which keeps picker indexes and routedef
                    // indexes aligned.
                    foreach (var def in routedef)
                        pkRouteDef.Items.Add(def.Name);
                });
            }
            catch (Exception ex)
            {
                // On failure the error is logged and shown, and the picker stays empty.
                AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, Core.Data.ODataService.enumMNo.Startup, null, "pgRouteRequest.PopulateSelectionItems => " + AppLocalization.LBL_ERRWHLPOP + "-" + ex.Message);
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
            }
        }

        private async void ButtonClicked()
        {
            await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);

            // Checks run in this order: priority (Add only), account, route plan. The first
            // missing value shows a warning and stops the save.
            if (pkType.SelectedIndex == 0)
            {
                if (string.IsNullOrEmpty(edtPriority.Text))
                {
                    OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_VALUEREQUIRED + " (" + AppLocalization.LBL_RPRIORITY + ")" });
                    return;
                }
            }

            if (currAcc == null)
            {
                OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_VALUEREQUIRED + " (" + AppLocalization.LBL_CURRACC + ")" });
                return;
            }

            if (pkRouteDef.SelectedIndex == -1)
            {
                OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_VALUEREQUIRED + " (" + AppLocalization.LBL_CURRACC + ")" });
                return;
            }


            UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);
            try
            {
               

                // Default used for Remove. For example, Add with priority text "3" and route index
                // 2 sends RouteDef = routedef[2].OID, Priority 3 and RequestType 0. Remove sends
                // Priority 1 and RequestType 1.
                int priority = 1;
                if (pkType.SelectedIndex == 0)           
                    priority = Convert.ToInt32(edtPriority.Text);

                var request = new raRoutePlanRequest()
                {
                    CurrentAccount = currAcc.OID,
                    RouteDef = Convert.ToInt32(routedef[pkRouteDef.SelectedIndex].OID),
                    Priority = priority,
                     RequestType = pkType.SelectedIndex
                    
                };

                // Synchronous call; any exception skips the success path and goes to the catch.
                AppVALVIVIO.restServiceManager.RRR_AddRequest(request);
                UserDialogs.Instance.HideLoading();
                // The success message and leaving the page run on the main thread, because this
                // method continues off the UI thread after the delay.
                Device.BeginInvokeOnMainThread(() =>
                {
          
                    OnNotify(new NSNotify() { Type = enumNotifyType.Information, Data = AppLocalization.MSG_SAVINGCOMPLETE });
                    Navigation.PopAsync();
                });

            }
            catch (Exception ex)
            {
                // The loading indicator is hidden on failure too, and the page stays open so the
                // user can try again.
                UserDialogs.Instance.HideLoading();
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data =AppLocalization.LBL_ERRWHLPOP+" - "+ ex.Message });
            }
        }
        #endregion
    }
}
