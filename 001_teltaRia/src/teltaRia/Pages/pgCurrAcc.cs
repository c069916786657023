/*
 * Shows a visit screen for the account stored in the "CST" application property and controls how
 * the visit is ended. ConstructUI reads the shared "CST" and "WST" properties, builds a header
 * with the account's code, name and avatar, and adds two tabs that swap an actions view and an
 * info view in one content area. It then loads any existing visit and today's estimated minutes
 * from RouteDef. OnAppearing wires the tab handlers and starts a one-second timer that ticks the
 * actions view, and OnDisappearing undoes both. The exit toolbar command runs a chain of checks
 * before EndVisit and navigation to a map or route-list page.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.UI;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.UI;
using teltaRia.Core.Utils;
using teltaRia.Resx;
using teltaRia.Pages.Popups;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml.Internals;
using ImageCircle.Forms.Plugin.Abstractions;
using teltaRia.Pages.ToGO;
using Acr.UserDialogs;

namespace teltaRia.Pages
{
    public partial class pgCurrAcc : SlideOverKit.MenuContainerPage, INSPage
    {
        /// <summary>
        /// Created in OnAppearing and stopped, disposed and set to null in OnDisappearing, so each
        /// appearance gets a fresh timer; it fires every second on a System.Timers thread.
        /// </summary>
        Timer timer;
        /// <summary>
        /// Comes from GetExistingVisitID for the current account; when it IsEmpty, ConstructUI
        /// fills its StartDate from the "VDS" property.
        /// </summary>
        public npActivityInfo npvisitinfo;

        NSCurrAcc currAcc;
        /// <summary>
        /// Stays null unless "WST" holds a value; when null, the card-info tab is visible and the
        /// route list opens in Common mode instead of WorkOrder mode.
        /// </summary>
        NSWorkOrder workOrder;

        VALVIVIOButton btnActions;
        VALVIVIOButton btnCardInfo;
        /// <summary>
        /// A 3-unit underline in row 1 of lgridtabs; the tab handlers move it between column 0 and
        /// column 1 to mark the selected tab.
        /// </summary>
        BoxView boxSelected;
        Grid lgridtabs;
        /// <summary>
        /// The content host; after every tab switch it holds exactly one of cwActionView or
        /// cwInfoView, because each switch clears it before adding.
        /// </summary>
        StackLayout stackcontent;

        cwActions cwActionView;
        cwInfo cwInfoView;

        /// <summary>
        /// Actions is 0, so an unset viewType means Actions; this matches btnActions starting with
        /// the selected style.
        /// </summary>
        enum enumActiveView
        {
            Actions=0,
            Info
        }

        /// <summary>
        /// The tab handlers act only when switching away from the other value, so clicking the tab
        /// that is already active does nothing.
        /// </summary>
        enumActiveView viewType;

        /// <summary>
        /// EstMinute from today's RouteDef row for this account; it stays null when no row matches.
        /// </summary>
        public int? estimatedminend = null;
        /// <summary>
        /// Substituted for the #TOTALMIN# token in the exit query and starts at 0.
        /// </summary>
        public int TotalMinute = 0;
        public pgCurrAcc()
        {
            

            // All layout building and data loading runs synchronously while the page is
            // constructed.
            ConstructUI();
        }

        /// <summary>
        /// Builds the whole page from shared application properties, selects the first tab, adds
        /// the exit command and slide menu, shows lock warnings, and loads the visit and route
        /// estimate.
        /// </summary>
        public void ConstructUI()
        {
            // Without a "CST" value, it shows a loading dialog with the no-data label, replaces
            // the main page with the startup navigation page, and returns before any field or view
            // is created.
            if (Application.Current.Properties["CST"] == null)
            {
                UserDialogs.Instance.ShowLoading(Resx.AppLocalization.LBL_NODATA);
                Application.Current.MainPage = Styles.GenerateNavigationPage(new NavigationPage(new mpStartup(null)));
                return;
            }

            currAcc = Application.Current.Properties["CST"] as NSCurrAcc;

            if (Application.Current.Properties["WST"] != null)
            {
                workOrder = Application.Current.Properties["WST"] as NSWorkOrder;
            }

            // Logs that the visit screen was opened, using the account OID and the text
            // "code,name".
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Visit, currAcc.OID, currAcc.Code + "," + currAcc.Name);

            //Fiyat Girişi şartlarının tespiti
            Application.Current.Properties["HASPRCENTRY"] = ConditionHelper.HasPriceEntry();

            Title = AppLocalization.LBL_CUSTVISIT;
            //null a set et
            Icon = null;

            btnActions = new VALVIVIOButton
            {
                Style = Styles.ButtonTabSelectedStyle,
                Text = AppLocalization.BTN_ACTIONS,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // Hidden when a work order is present; BtnCardInfo_Clicked can still be called
            // directly further down when "VDSRD" is "Y".
            btnCardInfo = new VALVIVIOButton
            {
                Style = Styles.ButtonTabStyle,
                Text = AppLocalization.BTN_CARDINFO,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                IsVisible = workOrder == null
            };

            // Two equal star columns, one per tab; row 0 (45 high) holds the buttons and row 1 (3
            // high) holds the underline.
            lgridtabs = new Grid
            {
                ColumnSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                RowDefinitions =
                {
                    new RowDefinition(){ Height = new GridLength(45)},
                    new RowDefinition(){ Height = new GridLength(3)}
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(){ Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition(){ Width = new GridLength(1, GridUnitType.Star)}
                }
            };

            lgridtabs.Children.Add(btnActions, 0, 0);
            lgridtabs.Children.Add(btnCardInfo, 1, 0);

            boxSelected = new BoxView
            {
                HeightRequest = 3,
                Margin = new Thickness(10, 0, 10, 0),
                BackgroundColor = Colors.MainColor
            };

            // The underline starts under column 0, the Actions tab, to match the initial viewType.
            lgridtabs.Children.Add(boxSelected, 0, 1);

            // The header is a 70-high coloured bar with the code and name, then a 55-high white
            // strip with the tabs and a 1-unit divider. Both are indented 130 on the left so the
            // overlaid avatar does not cover them.
            var stacklayout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children =
                {
                    new Grid
                    {
                        BackgroundColor = Colors.MainColor,
                        Padding =new Thickness(0,0,0,0),
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            new StackLayout
                            {
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Children =
                                {
                                    new Label
                                    {
                                        // The left margin of 130 keeps the text clear of the
                                        // avatar that stackpp places over the left of the header.
                                        HorizontalOptions = LayoutOptions.Start,
                                        VerticalOptions = LayoutOptions.FillAndExpand,
                                        VerticalTextAlignment = TextAlignment.Center,
                                        Margin = new Thickness(130,0,5,15),
                                        TextColor = Color.White,
                                        FontSize = FontSizeHelper.GetFontSize( NSFontSize.Main),
                                        Text = currAcc.Code + ", "  + currAcc.Name
                                    }
                                }
                            }
                        },
                        HeightRequest = 70
                    },
                    new StackLayout
                    {
                        Spacing = 0,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        BackgroundColor = Color.White,
                        HeightRequest = 55,
                        Orientation = StackOrientation.Vertical,
                        Children =
                        {
                            new StackLayout {
                                BackgroundColor = Color.White,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Orientation = StackOrientation.Horizontal,
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                Margin = new Thickness(130,0,0,0),
                                Children = { lgridtabs }
                            },
                            new BoxView
                            {
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                HeightRequest = 1,
                                BackgroundColor = Colors.LightGray
                            }
                        },
                    }
                }
            };


            // Holds an expanding spacer above a 72x72 circular avatar, so the avatar sits at the
            // bottom of its 90-high box and overlaps the header.
            var stackpp = new StackLayout
            {
                Children =
                {
                    new StackLayout
                    {
                        VerticalOptions = LayoutOptions.StartAndExpand,
                    },
                    new CircleImage
                    {
                        Margin = new Thickness(30,0,0,0),
                        BorderColor = Color.White,
                        FillColor = Color.Transparent,
                        BorderThickness = 3,
                        HeightRequest = 72,
                        WidthRequest = 72,
                        VerticalOptions = LayoutOptions.End,
                        HorizontalOptions = LayoutOptions.Center,
                        Source = ImageSource.FromStream(() =>
                        {
                            // The avatar image bytes come from the platform IAvatarCreator. It
                            // receives the first two characters of the name, or the whole name
                            // when it is shorter than two: "Acme" gives "Ac", and "A" gives "A".
                            return new MemoryStream(DependencyService.Get<IAvatarCreator>(DependencyFetchTarget.GlobalInstance)
                                .CreateAvatar(currAcc.Name.Length > 1 ? currAcc.Name.Substring(0, 2) : currAcc.Name));
                        })
                    }
                }
            };

            // With flags All, the rectangle (1,1,1,1) makes the header fill the whole
            // AbsoluteLayout. stackpp uses PositionProportional, so it sits at the top-left corner
            // at a fixed size of 100x90 and floats above the header.
            AbsoluteLayout.SetLayoutBounds(stacklayout, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stacklayout, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(stackpp, new Rectangle(0, 0, 100, 90));
            AbsoluteLayout.SetLayoutFlags(stackpp, AbsoluteLayoutFlags.PositionProportional);

            // Both views are created once here; the cwInfo constructor used depends on whether a
            // work order exists.
            cwActionView = new cwActions(currAcc,workOrder,this);

                if (workOrder != null)
                {
                    cwInfoView = new cwInfo(currAcc, workOrder, this);
                }
                else
                {
                    cwInfoView = new cwInfo(currAcc, this);
                }

            stackcontent = new StackLayout
            {
                Padding = new Thickness(2,0,2,0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.HavyLightGrey
            };

            // Stacks the AbsoluteLayout, which holds the header and avatar, above the tab content
            // area.
            var main = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 0),
                BackgroundColor = Colors.HavyLightGrey,
                Spacing = 0,
                Children =
                {
                    new AbsoluteLayout
                    {
                        Children =
                        {
                            stacklayout ,
                            stackpp
                        }
                    },
                    stackcontent
                }
            };

            Content = main;

            stackcontent.Children.Clear();

            // When "VDSRD" is "Y", the page opens on the info tab by calling the click handler
            // with null arguments. viewType is still Actions at this point, so the handler
            // performs the switch; otherwise the actions view is shown.
            if (Convert.ToString(Application.Current.Properties["VDSRD"]) != "Y")
            {
                stackcontent.Children.Add(cwActionView);
            }
            else
            {
                BtnCardInfo_Clicked(btnCardInfo, null);
            }

            Icon = null;

            // The exit command either leaves the visit open and navigates away, or validates and
            // ends the visit before navigating.
            this.ToolbarItems.Add(new ToolbarItem
            {
                Text = AppLocalization.LBL_EXIT.ToUpper(),
                Priority = 1,
                Order = ToolbarItemOrder.Primary,
                Command = new Command(async () =>
                {
                    // Parameter P2470 optionally holds a SQL template. When it is present, its
                    // tokens are replaced and the query is run; a first column of 0 blocks the
                    // exit and shows column 1 as the message.
                    string pvisitend = ParamHelper.GetStringParameterValue("P2470");
                    if (!string.IsNullOrEmpty(pvisitend))
                    {
                        // A null value in "VISIT_ESTIMATEDINT" is sent to the query as -1.
                        var estmin = (int?)Application.Current.Properties["VISIT_ESTIMATEDINT"];
                        var userinfo = Application.Current.Properties["USR"] as NSUser;
                        // Backticks in the template become single quotes. Text values pass through
                        // EscapeSql, so embedded quotes are doubled. "#CURRACCCODE#" does not
                        // occur inside "#CURRACCCODE1#", so the order of these replacements does
                        // not matter.
                        pvisitend = pvisitend.Replace("`", "'")
                            .Replace("#USERID#", userinfo.OId.ToString())
                            .Replace("#USERNAME", EscapeSql(userinfo.UserName))
                            .Replace("#COMPANYID",(Application.Current.Properties["ACMP"] as NSCompany).OID.ToString())
                            .Replace("#BRANCHID",(Application.Current.Properties["ABCH"] as NSBranch).OID.ToString())
                            .Replace("#ESTVMIN", estmin.HasValue ? Convert.ToString(estmin) : "-1")
                            .Replace("#TOTALMIN#",TotalMinute.ToString())
                            .Replace("#CURRACCID#", currAcc.OID.ToString())
                            .Replace("#CURRACCCODE#", EscapeSql(currAcc.Code))
                            .Replace("#CURRACCCODE1#", EscapeSql(currAcc.CustomCode1))
                            .Replace("#CURRACCCODE2#", EscapeSql(currAcc.CustomCode2))
                            .Replace("#CURRACCCODE3#", EscapeSql(currAcc.CustomCode3))
                            .Replace("#CURRACCCODE4#", EscapeSql(currAcc.CustomCode4))
                            ;

                        using(var rd = AppVALVIVIO.dbService.database.CreateQuery(pvisitend))
                        {
                            // If there is no row, or the first column is nonzero, the exit
                            // continues.
                            if (rd.Read())
                            {
                                if (rd.GetValueInt32(0) == 0)
                                {
                                    this.OnNotify(new NSNotify { Type = enumNotifyType.Information, Data = rd.GetValueString(1) });

                                    return;
                                }
                            }
                        }
                    }


                    // Passes the work order OID, or null when there is no work order. If no
                    // uncompleted visit exists, the else branch only navigates and never calls
                    // EndVisit.
                    if (AppVALVIVIO.odService.CheckUncompleteVisitExists(currAcc.OID,workOrder != null ? workOrder.OID : null))
                    {
                        // Choosing cancel returns a text that matches neither branch below, so
                        // nothing happens.
                        string act = await DisplayActionSheet(
                               AppLocalization.LBL_EXIT.ToUpper(),
                               AppLocalization.BTN_CANCEL,
                               AppLocalization.BTN_ENDTHEVISIT,
                               new string[] {
                                    AppLocalization.BTN_ROUTELIST
                                });

                        if (act == AppLocalization.BTN_ENDTHEVISIT)
                        {
                             // A recorded skip reason bypasses all the mandatory checks below;
                             // with no skip reason, each check logs, notifies and stops the exit
                             // at the first failure.
                             npIDName skip = AppVALVIVIO.odService.GetVisitSkipReason(((NSCurrAcc)Application.Current.Properties["CST"]).OID);
                            if (skip == null)
                            {
                                // The checks run in this order: surveys, tasks, MDO records, then
                                // customer location when PRM_GPSISMANDATORYFORVISITEND is set.
                                if (AppVALVIVIO.odService.HasAvailableMandatorySurvey((NSCurrAcc)Application.Current.Properties["CST"]))
                                {
                                    AppVALVIVIO.odService.AddSystemLog(
                                        enumLogType.Message, ODataService.enumMNo.Visit,
                                        currAcc.OID,
                                        AppLocalization.WARN_MANDATORYSURVEYS);

                                    this.OnNotify(new NSNotify { Type = enumNotifyType.Information, Data = AppLocalization.WARN_MANDATORYSURVEYS });

                                    return;
                                }

                                if (AppVALVIVIO.odService.HasAvailableMandatoryTask((NSCurrAcc)Application.Current.Properties["CST"]))
                                {
                                    AppVALVIVIO.odService.AddSystemLog(
                                        enumLogType.Message, ODataService.enumMNo.Visit,
                                        currAcc.OID,
                                        AppLocalization.WARN_MANDATORYTASKS);

                                    this.OnNotify(new NSNotify { Type = enumNotifyType.Information, Data = AppLocalization.WARN_MANDATORYTASKS });

                                    return;
                                }

                                if (AppVALVIVIO.odService.HasAvailableMandatoryMDO((NSCurrAcc)Application.Current.Properties["CST"]))
                                {
                                    AppVALVIVIO.odService.AddSystemLog(
                                        enumLogType.Message, ODataService.enumMNo.Visit,
                                        currAcc.OID,
                                        AppLocalization.WARN_MANDATORYMDOS);

                                    this.OnNotify(new NSNotify { Type = enumNotifyType.Information, Data = AppLocalization.WARN_MANDATORYMDOS });

                                    return;
                                }


                                if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_GPSISMANDATORYFORVISITEND) && currAcc.GetLocation() == null)
                                {
                                    AppVALVIVIO.odService.AddSystemLog(
                                           enumLogType.Message, ODataService.enumMNo.Visit,
                                           currAcc.OID,
                                           AppLocalization.WARN_NEEDLOCATIONCUSTOMER);

                                    await DisplayAlert(AppLocalization.LBL_WARN.ToUpper(), AppLocalization.WARN_NEEDLOCATIONCUSTOMER, AppLocalization.BTN_CONTINUE);
                                    return;
                                }

                            }


                            // The distance check runs when there is no skip reason, or when the
                            // skip reason's Name contains "@".
                            if (skip == null || (skip != null && skip.Name.Contains("@")))
                            {
                                // Only accounts with an OID greater than -1 are checked for
                                // distance.
                                if (currAcc.OID > -1)
                                {
                                    // P0670 turns the distance check on. When P0664 is set, it
                                    // applies only to accounts in the route, and when P0663 is
                                    // set, it is skipped for accounts already visited today.
                                    if (ParamHelper.GetBoolParameterValue("P0670"))
                                    {
                                        bool canvalid = true;

                                        if (ParamHelper.GetBoolParameterValue("P0664"))
                                        {
                                            canvalid = AppVALVIVIO.odService.IsCurrAccInRoute(currAcc.OID);
                                        }

                                        if (canvalid && ParamHelper.GetBoolParameterValue("P0663"))
                                        {
                                            canvalid = !AppVALVIVIO.odService.IsCurrAccHasVisitToday(currAcc.OID);
                                        }

                                        if (canvalid)
                                        {

                                            // Accounts without both stored coordinates skip the
                                            // distance check entirely.
                                            if (currAcc.Latitude.HasValue && currAcc.Longitude.HasValue)
                                            {
                                                // The using block disposes the loading dialog on
                                                // every path out of it, including the early returns.
                                                using (IProgressDialog prgb = UserDialogs.Instance.Loading())
                                                {
                                                    prgb.Title = AppLocalization.MSG_GETTINGLOCATIONWAIT;
                                                    prgb.Show();

                                                    // Waits up to 8 seconds for a position fix.
                                                    Position lct = await CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromMilliseconds(8000));

                                                    if (lct != null)
                                                    {
                                                        // The fresh fix is kept in the "GPS" property for
                                                        // other pages.
                                                        Application.Current.Properties["GPS"] = lct;
                                                        // The helper result is multiplied by 1000 before
                                                        // comparison. For example, 0.25 becomes 250, and
                                                        // with P0662 at 200 the exit is refused.
                                                        double distance = LocationHelper.GetDistance((double)currAcc.Latitude, (double)currAcc.Longitude, lct.Latitude, lct.Longitude, 'M') * 1000;
                                                        double criteria = ParamHelper.GetIntParameterValue("P0662");

                                                        // Takes the absolute value so a negative helper
                                                        // result is compared by its size.
                                                        if (distance < 0)
                                                        {
                                                            distance *= -1;
                                                        }

                                                        // The comparison is strict, so a distance exactly
                                                        // equal to the criterion is accepted.
                                                        if (distance > criteria)
                                                        {
                                                            AppVALVIVIO.odService.AddSystemLog(
                                                                enumLogType.Message, default(ODataService.enumMNo),
                                                                currAcc.OID,
                                                            "VisitEnd() => " +
                                                                string.Format(AppLocalization.WARN_LOCATIONCRITERIANOTMATCH,
                                                                    distance, criteria));

                                                            await DisplayAlert(
                                                                AppLocalization.LBL_WARN,
                                                                string.Format(AppLocalization.WARN_LOCATIONCRITERIANOTMATCH,
                                                                    distance,
                                                                    criteria),
                                                                    AppLocalization.LBL_CLOSE);

                                                            return;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // With no position fix, the exit is logged and
                                                        // refused, and the notice goes through the
                                                        // application's OnNotify.
                                                        AppVALVIVIO.odService.AddSystemLog(
                                                            enumLogType.Message, default(ODataService.enumMNo),
                                                            currAcc.OID,
                                                            "VisitEnd() => " + AppLocalization.WARN_LOCATIONNOTRETRIEVED);

                                                        ((NSApplication)Application.Current).OnNotify(new NSNotify
                                                        {
                                                            Type = enumNotifyType.Information,
                                                            Data = AppLocalization.WARN_LOCATIONNOTRETRIEVED
                                                        });

                                                        return;
                                                    }
                                                }
                                            }

                                        }

                                    }
                                }

                            }

                            // When P0440 is "02", a positive unclosed total blocks the exit; the
                            // total is shown with two decimals, so 12.5 is shown as 12.50.
                            if (ParamHelper.GetStringParameterValue("P0440") == "02")
                            {
                                double precdoctotal = AppVALVIVIO.odService.HasUnclosedInvoiceForKuyum((NSCurrAcc)Application.Current.Properties["CST"]);
                                if (precdoctotal > 0)
                                {
                                    await DisplayAlert(AppLocalization.LBL_WARN.ToUpper(),
                                        string.Format("Kapanmamış peşin belge(ler) mevcut! Kapanmamış Tutar: {0:0.00}", precdoctotal), AppLocalization.BTN_CONTINUE);
                                    return;
                                }
                            }


                            // Reached only after every check above has passed; the visit is ended
                            // with the current local time.
                            AppVALVIVIO.odService.EndVisit(currAcc, DateTime.Now);

                            // Navigation priority: when "2GOVISIT" is "X", open the map page;
                            // otherwise, when "PNDSP" is set, open pending dispatches; otherwise
                            // open the route list in WorkOrder or Common mode. This branch passes
                            // true, while the branches that leave the visit open pass false.
                            if (Convert.ToString(Application.Current.Properties["2GOVISIT"]) == "X")
                            {
                                Application.Current.MainPage = new mpStartup(new pgtoGOMap(true));
                            }
                            else if (Application.Current.Properties["PNDSP"] != null)
                            {
                                Application.Current.MainPage = new mpStartup(new pgRouteList(true, enumRouteListOpenMode.PendingDispatches));
                            }
                            else
                            {
                                Application.Current.MainPage = new mpStartup(new pgRouteList(true,
                                    workOrder == null ? enumRouteListOpenMode.Common : enumRouteListOpenMode.WorkOrder));
                            }

                        }
                        else if (act == AppLocalization.BTN_ROUTELIST)
                        {
                            // Leaves the visit open and goes to the same targets as after ending
                            // it, but passes false.
                            if (Convert.ToString(Application.Current.Properties["2GOVISIT"]) == "X")
                            {
                                Application.Current.MainPage = new mpStartup(new pgtoGOMap(false));
                            }
                            else if (Application.Current.Properties["PNDSP"] != null)
                            {
                                Application.Current.MainPage = new mpStartup(new pgRouteList(false, enumRouteListOpenMode.PendingDispatches));
                            }
                            else
                            {
                                Application.Current.MainPage = new mpStartup(new pgRouteList(false,
                                    workOrder == null ? enumRouteListOpenMode.Common : enumRouteListOpenMode.WorkOrder));
                            }
                        }
                    }
                    else
                    {
                        // With no uncompleted visit there is nothing to end, so it navigates
                        // directly using the same priority.
                        if (Convert.ToString(Application.Current.Properties["2GOVISIT"]) == "X")
                        {
                            Application.Current.MainPage = new mpStartup(new pgtoGOMap(false));
                        }
                        else if (Application.Current.Properties["PNDSP"] != null)
                        {
                            Application.Current.MainPage = new mpStartup(new pgRouteList(false, enumRouteListOpenMode.PendingDispatches));
                        }
                        else
                        {
                            Application.Current.MainPage = new mpStartup(new pgRouteList(false,
                                workOrder == null ? enumRouteListOpenMode.Common : enumRouteListOpenMode.WorkOrder));
                        }
                    }

                })
            });

            this.SlideMenu = new cwCollectionChoose(this);

            // Shows a warning only for the first lock type that matches; any other lock type shows
            // nothing.
            if (currAcc.LockType == enumCurrAccLockType.LockAllOperations)
            {
                this.OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_LOCKALLOPERATIONS });
            }
            else if (currAcc.LockType == enumCurrAccLockType.LockCollectionOperations)
            {
                this.OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_LOCKCOLLECTIONS });
            }
            else if (currAcc.LockType == enumCurrAccLockType.LockInvoceOperations)
            {
                this.OnNotify(new NSNotify { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_LOCKINVOICE });
            }

            npvisitinfo = AppVALVIVIO.odService.GetExistingVisitID(currAcc.OID);

            if (npvisitinfo.IsEmpty)
            {
                // Unboxes the "VDS" property as a DateTime to serve as the start of a visit that
                // does not exist yet.
                npvisitinfo.StartDate = (DateTime)Application.Current.Properties["VDS"];

            }

            // The date is formatted as yyyy-MM-dd and only rows with a non-null EstimatedVTime
            // count; column 1 (EstMinute) of the first row becomes estimatedminend.
            string cmdstr = string.Format("select EstimatedVTime, EstMinute from RouteDef df where df.RDate = '{0}' and df.CurrAcc = {1} and EstimatedVTime is not null ",
                            string.Format("{0:yyyy-MM-dd}", DateTime.Today),
                             currAcc.OID);

            using (var rd = AppVALVIVIO.dbService.database.CreateQuery(cmdstr))
            {
                if (rd.Read())
                {
                    estimatedminend = rd.GetValueInt32(1);
                }
            }
        }

        /// <summary>
        /// Doubles single quotes so a value such as a'b becomes a''b inside a quoted literal. A
        /// null result given to String.Replace removes the token entirely.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Clears these four shared properties every time the page is shown, including when
            // returning from a child page.
            Application.Current.Properties["ACT_CURRACCSLIP"] = null;
            Application.Current.Properties["WMS_ORDEROID"] = null;
            Application.Current.Properties["WMS_CURRACCNAME"] = null;
            Application.Current.Properties["PROPOSAL_ITEMS"] = null;

            // Handlers are attached here and detached in OnDisappearing, so each button keeps
            // exactly one subscription across repeated appearances.
            btnActions.Clicked += BtnActions_Clicked;
            btnCardInfo.Clicked += BtnCardInfo_Clicked;

            timer = new Timer(1000);
            timer.AutoReset = true;

            timer.Elapsed += Timer_Elapsed;

            timer.Start();

            // Refreshes the actions view and rebuilds the info view each time the page appears.
            RefreshItems();

            // Checks whether unsent EFieldLog rows with WNo 10 exist, only outside the "2GOVISIT"
            // mode and only when PRM_OGDASYONU is set. If so, it pushes the logs-only sync popup
            // from the main thread when the service is reachable.
            if (Convert.ToString(Application.Current.Properties["2GOVISIT"]) != "X" && ParamHelper.GetBoolParameterValue(ParamHelper.PRM_OGDASYONU) && AppVALVIVIO.odService.IsRecordExists("EFieldLog", " IsSend = 0 and WNo = 10 "))
            {
                Device.BeginInvokeOnMainThread(() => 
                { 
                
                if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                    {
                        Navigation.PushPopupAsync(new ppSyncSend(isOnlyLogs : true),false);
                    }
                });
            }
        }

        /// <summary>
        /// Runs on a timer thread every second; it does nothing until cwActionView exists.
        /// </summary>
        void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (cwActionView != null)
            {
                cwActionView.UpdateTimer();
            }
        }

        /// <summary>
        /// Switches to the info tab only from the actions tab. It restyles both buttons, moves the
        /// underline to column 1 and puts cwInfoView in the content area.
        /// </summary>
        private void BtnCardInfo_Clicked(object sender, EventArgs e)
        {
            if (viewType == enumActiveView.Actions)
            {
                viewType = enumActiveView.Info;

                btnActions.Style = Styles.ButtonTabStyle;
                btnCardInfo.Style = Styles.ButtonTabSelectedStyle;

                // The underline is removed and added again because Grid.Children.Add takes the
                // cell position; this moves it to row 1, column 1.
                lgridtabs.Children.Remove(boxSelected);
                lgridtabs.Children.Add(boxSelected, 1, 1);

                stackcontent.Children.Clear();
                stackcontent.Children.Add(cwInfoView);
            }
        }

        /// <summary>
        /// Mirrors BtnCardInfo_Clicked: it switches back only from the info tab and moves the
        /// underline to column 0.
        /// </summary>
        private void BtnActions_Clicked(object sender, EventArgs e)
        {
            if (viewType == enumActiveView.Info)
            {
                viewType = enumActiveView.Actions;
                btnCardInfo.Style = Styles.ButtonTabStyle;
                btnActions.Style = Styles.ButtonTabSelectedStyle;

                lgridtabs.Children.Remove(boxSelected);
                lgridtabs.Children.Add(boxSelected, 0, 1);

                stackcontent.Children.Clear();
                stackcontent.Children.Add(cwActionView);
            }
        }

        /// <summary>
        /// Clears "RP_SLIPNO", detaches both tab handlers, and stops and disposes the timer, so no
        /// tick reaches the actions view while the page is hidden.
        /// </summary>
        protected override void OnDisappearing()
        {
            Application.Current.Properties["RP_SLIPNO"] = null;
            btnActions.Clicked -= BtnActions_Clicked;
            btnCardInfo.Clicked -= BtnCardInfo_Clicked;
            timer.Elapsed -= Timer_Elapsed;

            timer.Stop();
            timer.Dispose();
            timer = null;
                        
            base.OnDisappearing();
        }

        /// <summary>
        /// Forwards notifications to the application-wide OnNotify, which is the same path the exit
        /// checks use.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            ((NSApplication)Application.Current).OnNotify(data);
        }

        public void RefreshPage()
        {
            RefreshItems();
        }

        /// <summary>
        /// The actions view is refreshed in place, but the info view is recreated without touching
        /// stackcontent. If the info tab is showing, the new instance appears only the next time
        /// that tab is selected.
        /// </summary>
        public void RefreshItems()
        {
            if (cwActionView != null) cwActionView.RefreshItems();
            if (workOrder != null)
            {
                cwInfoView = new cwInfo(currAcc, workOrder, this);
            }
            else
            {
                cwInfoView = new cwInfo(currAcc, this);
            }
        }

        /// <summary>
        /// Pushes the logs-only sync popup when the REST service reports it is available.
        /// </summary>
        private void ShowSyncSendPopup()
        {
            if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
            {
                Navigation.PushPopupAsync(new ppSyncSend(isOnlyLogs: true), false);
            }
        }
    }
}
