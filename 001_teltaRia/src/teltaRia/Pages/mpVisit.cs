/*
 * Builds the side menu of a master-detail page for one customer account visit and sends each menu
 * choice to a page. The constructor reads the current account from the application properties
 * under "CST", draws the header and the list, and starts PrepareModulItems. PrepareModulItems
 * fills the item list off the main thread and hands it to the ListView on the main thread.
 * Lstmenu_ItemSelected switches on each item's Id, so the ids PrepareModulItems assigns must match
 * the switch cases. OnAppearing attaches the selection handlers, OnDisappearing removes them, and
 * RefreshPage refreshes the open detail page and then rebuilds the menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using mobileNSCoreLib.Paging;
using Xamarin.Forms;
using teltaRia.Core.Objects;
using ImageCircle.Forms.Plugin.Abstractions;
using System.Threading.Tasks;
using teltaRia.Core.Utils;
using teltaRia.Core.Helpers;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using Acr.UserDialogs;
using teltaRia.Templates.MenuTemplates;
using teltaRia.Pages.Reports;
using SlideOverKit;
using System.IO;
using mobileNSCoreLib.Rest;
using mobileNSCoreLib.Doc;
using teltaRia.Core.Data;
using teltaRia.Resx;
using Rg.Plugins.Popup.Extensions;

namespace teltaRia.Pages
{
    public class mpVisit : NSMasterPage
    {
        const string imgMenuBackgr = "sidebar.jpg";

        ListView lstmenu;
        /// <summary>
        /// Time of the last accepted menu selection. It starts far in the past so the first
        /// selection always passes the three second check in Lstmenu_ItemSelected.
        /// </summary>
        DateTime _lastmclick = new DateTime(2001, 1, 1, 1, 1, 1);

        /// <summary>
        /// The list being built or shown. PrepareModulItems uses the identity of this reference as
        /// a generation token, so a build whose list has since been replaced never reaches the
        /// ListView.
        /// </summary>
        List<npMenuItem> menuItems = new List<npMenuItem>();

        public mpVisit()
        {

            Title = "Pellano.SFA";
            Icon = null;
            BackgroundColor = Color.White;

            NavigationPage.SetHasNavigationBar(this, false);

            // Stores this page in the application properties under "AMP" so other code can reach
            // the visit menu through that key.
            Xamarin.Forms.Application.Current.Properties["AMP"] = this;

            // The current account must already be stored under "CST" before this page is built,
            // because the avatar and header label below read its Name and Code directly.
            NSCurrAcc currAcc = Xamarin.Forms.Application.Current.Properties["CST"] as NSCurrAcc;

            // The avatar is made from the first two characters of the account name, or the whole
            // name if it has fewer than two; for example, a name starting "Ab" gives "Ab". The
            // stream lambda runs only when the image loads, and each call makes a new
            // MemoryStream.
            CircleImage ci = new CircleImage()
            {
                BorderColor = Color.White,
                FillColor = Color.Transparent,
                BorderThickness = Device.RuntimePlatform == "iOS" ? 3 : 1,
                HeightRequest = 62,
                WidthRequest = 62,
                Source = ImageSource.FromStream(() => { return new MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(currAcc.Name.Length > 1 ? currAcc.Name.Substring(0, 2) : currAcc.Name)); }),
            };

            StackLayout slHeader = new StackLayout()
            {
                Padding = new Thickness(0, 10, 0, 5),
                BackgroundColor = Color.Transparent,
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    new StackLayout()
                    {
                        BackgroundColor = Color.Transparent,
                        Padding=new Thickness(10,4,0,10),
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            ci,
                            new StackLayout()
                            {
                                BackgroundColor = Color.Transparent,
                                Orientation = StackOrientation.Vertical,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                VerticalOptions = LayoutOptions.Center,
                                Children =
                                {
                                    new Label()
                                    {
                                        BackgroundColor = Color.Transparent,
                                        Text=currAcc.Code + "," +currAcc.Name,
                                        FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                                        TextColor = Colors.DarkGray
                                    }
                                }
                            }
                        }
                    }
                }
            };

            // The header is 120 units tall on iOS and 80 elsewhere. Both branches of the
            // HorizontalOptions test give FillAndExpand.
            Grid headerGrid = new Grid()
            {
                Padding = new Thickness(0, 0, 0, 0),
                HorizontalOptions = Device.RuntimePlatform == "iOS" ? LayoutOptions.FillAndExpand : LayoutOptions.FillAndExpand,
                HeightRequest = Device.RuntimePlatform == "iOS" ? 120 : 80,
                Children =
                {
                    slHeader
                }
            };


            // Returns to this constructor at its first await, before any item is added. The list
            // is filled later off the main thread, so lstmenu below exists by the time the items
            // are assigned to it.
            PrepareModulItems();


            lstmenu = new ListView()
            {
                ItemTemplate = new DataTemplate(typeof(ImageMenuItemTemplate)),
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
                SeparatorVisibility = SeparatorVisibility.None,
                SeparatorColor = Colors.LightGray,
            };


            ContentPage cp = new ContentPage() { Title = "Menu", Icon = "settings.png", BackgroundColor = Color.White };

            cp.Content = new StackLayout
            {
                Children =
                {
                    headerGrid,
                    new BoxView(){  HorizontalOptions = LayoutOptions.Fill, HeightRequest=1,  Margin=new Thickness(10,0,10,0),BackgroundColor = Colors.LightGray },
                    new StackLayout()
                    {
                        Padding=new Thickness(10,0,10,0),
                        BackgroundColor = Color.Transparent,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Children=
                        {
                            lstmenu,
                        }
                        
                    }
                }
            };

            // The menu page becomes the master panel, and the detail opens on the account page
            // inside a styled NavigationPage. Menu report cases push onto this detail stack.
            Master = cp;

            Detail = Styles.GenerateNavigationPage(new NavigationPage(new pgCurrAcc()));
        }

        /// <summary>
        /// Clearing the selection after a tap lets the same row be chosen again. It also raises
        /// ItemSelected with a null item, which the selection handler returns on at once.
        /// </summary>
        void Lstmenu_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            (sender as ListView).SelectedItem = null;
        }

        /// <summary>
        /// Handlers are attached here and detached in OnDisappearing, so each appearance adds
        /// exactly one subscription and a selection is not handled twice.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            lstmenu.ItemSelected += Lstmenu_ItemSelected;
            lstmenu.ItemTapped += Lstmenu_ItemTapped;
        }

        /// <summary>
        /// Opens the page for the chosen menu item. Selections within three seconds of the last
        /// accepted one are ignored. For example, if a selection is accepted at 0 s, one at 2 s is
        /// dropped and one at 3.5 s is accepted. While an action runs, the master panel is closed
        /// and the list is disabled. The list is enabled again after the switch, whether the action
        /// succeeded or its exception was caught.
        /// </summary>
        async void Lstmenu_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {


            npMenuItem item = e.SelectedItem as npMenuItem;

            if (item == null)
                return;

            if ((DateTime.Now - _lastmclick).TotalSeconds > 3)
            {
                // If the current detail page is a MenuContainerPage, its own slide menu is hidden
                // before navigating, so it does not stay open over the new page.
                if (null != Detail && Detail is NavigationPage && (Detail as NavigationPage).CurrentPage is MenuContainerPage)
                    ((Detail as NavigationPage).CurrentPage as MenuContainerPage).HideMenu();

                // The timestamp is taken before the await calls below, so a second tap during a
                // slow push is already inside the three second window.
                _lastmclick = DateTime.Now;

                IsPresented = false;
                lstmenu.IsEnabled = false;

                ForceLayout();


                try
                {
                    // Ids 2 to 25 push onto the detail navigation stack. The other cases push onto
                    // this page's own Navigation, or show a popup.
                    switch (item.Id)
                    {
                        case 2:
                            await Detail.Navigation.PushAsync(new ppCurrAccInfo());
                            break;
                        case 10:
                            await Detail.Navigation.PushAsync(new pgReportView(enumReport.CurrAccTransaction));
                            break;
                        case 15:
                            await Detail.Navigation.PushAsync(new pgReportView(enumReport.Invoices));
                            break;
                        case 16:
                            await Detail.Navigation.PushAsync(new pgReportView(enumReport.ProdutSlipItems));
                            break;
                        case 20:
                            await Detail.Navigation.PushAsync(new pgReportView(enumReport.UnclosedTransactions));
                            break;
                        case 25:
                            await Detail.Navigation.PushAsync(new pgReportView(enumReport.POrders));
                            break;
                        case 120:
                            {
                                // Opens the sync popup with -1 as its argument and without
                                // animation.
                                await Navigation.PushPopupAsync(new teltaRia.Pages.Popups.ppSyncGetLite(-1), false);
                            }

                            break;
                        case 50:
                            {

                                // No collection can start while a data sync is pending; the user
                                // gets a warning, and break leaves the switch with the list
                                // re-enabled.
                                if (AppVALVIVIO.CheckSyncIsNeeded())
                                {
                                    await DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.WARN_UPDATEDATA, AppLocalization.LBL_CLOSE);
                                    break;
                                }

                                // The account lookups and the building of the action sheet run on
                                // a pool thread. Only the sheet's option callbacks push pages.
                                await Task.Run(() =>
                                {
                                    NSCurrAcc currAcc = Xamarin.Forms.Application.Current.Properties["CST"] as NSCurrAcc;
                                    NSCurrAcc _cr = null;

                                    // The paying account is the distributor's main customer when
                                    // one is set. If that customer cannot be found locally, the
                                    // visited account is used instead and a warning notification
                                    // is raised.
                                    if (currAcc.DistributorMainCustomer != null)
                                    {
                                        _cr = AppVALVIVIO.odService.GetCurrAcc(currAcc.DistributorMainCustomer.Value);

                                        if (_cr == null)
                                        {
                                            _cr = currAcc;
                                            (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = AppLocalization.WARN_DISTMAINCUSTOMER });
                                        }
                                    }
                                    else
                                        _cr = currAcc;

                                    // Each payment type appears only when its boolean parameter is
                                    // on. If all four are off, the sheet shows only the cancel
                                    // button. In every option, CurrAcc is the paying account and
                                    // VCurrAcc is the visited one.
                                    ActionSheetConfig asConfig = new ActionSheetConfig();
                                    asConfig.SetTitle(null);

                                    asConfig.SetCancel(AppLocalization.BTN_CANCEL.ToUpper());

                                    if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_CASHCOLLECTION))

                                        asConfig.Add(AppLocalization.BTN_CASHCOLLECTION.ToUpper(),
                                            async () =>
                                            {
                                                // The new collection, its fresh Guid and its receipt
                                                // number are created only when this option is
                                                // tapped, not when the sheet is built.
                                                await Navigation.PushAsync(new pgCashCollection(new NSCollection()
                                                {
                                                    CurrAcc = _cr,
                                                    VCurrAcc = currAcc,
                                                    OID = Guid.NewGuid(),
                                                    Type = enumCollectionType.Cash,
                                                    ReceiptNumber = CollectionUtil.GetNewReceiptNo(),
                                                    Amount = 0
                                                }));
                                            });

                                    if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_CCCOLLECTION))
                                    {
                                        // The default card plan is looked up once, before the
                                        // sheet is shown. ccid stays null if the parameter is
                                        // empty or no plan matches its code.
                                        int? ccid = null;
                                        string ccCode = Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFCREDITCARDPLAN));

                                        if (!string.IsNullOrEmpty(ccCode))
                                        {
                                            npIDName ccn = AppVALVIVIO.odService.GetCreditCardPlanByCode(ccCode);
                                            if (ccn != null)
                                                ccid = ccn.OID;
                                        }

                                        asConfig.Add(AppLocalization.BTN_CCCOLLECTION.ToUpper(),
                                            async () =>
                                            {
                                                await Navigation.PushAsync(new pgCCCollection(new NSCollection()
                                                {
                                                    CurrAcc = _cr,
                                                    VCurrAcc = currAcc,
                                                    OID = Guid.NewGuid(),
                                                    Type = enumCollectionType.CreditCard,
                                                    ReceiptNumber = CollectionUtil.GetNewReceiptNo(),
                                                    CreditCardPlan = ccid,
                                                    Amount = 0
                                                }));
                                            });
                                    }

                                    if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_CHECKCOLLECTION))
                                        asConfig.Add(AppLocalization.BTN_CHECKCOLLECTION.ToUpper(),
                                            async () =>
                                            {
                                                // A check collection defaults its due date to today
                                                // and its debtor to the visited account's name.
                                                await Navigation.PushAsync(new pgCheckCollection(new NSCollection()
                                                {
                                                    CurrAcc = _cr,
                                                    VCurrAcc = currAcc,
                                                    OID = Guid.NewGuid(),
                                                    Type = enumCollectionType.Check,
                                                    ReceiptNumber = CollectionUtil.GetNewReceiptNo(),
                                                    Debtor = currAcc.Name,
                                                    DueDate = DateTime.Today,
                                                    Amount = 0
                                                }));
                                            });

                                    if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_PNOTECOLLECTION))
                                        asConfig.Add(AppLocalization.BTN_PNOTECOLLECTION.ToUpper(),
                                            async () =>
                                            {
                                                // The due date is today plus the account's
                                                // DefaultDueDay, or today if that is null. For
                                                // example, a DefaultDueDay of 30 gives a due date 30
                                                // days from today.
                                                await Navigation.PushAsync(new pgPNoteCollection(new NSCollection()
                                                {
                                                    CurrAcc = _cr,
                                                    VCurrAcc = currAcc,
                                                    OID = Guid.NewGuid(),
                                                    Type = enumCollectionType.PNote,
                                                    ReceiptNumber = CollectionUtil.GetNewReceiptNo(),
                                                    DueDate = currAcc.DefaultDueDay == null ? DateTime.Today : DateTime.Today.AddDays(currAcc.DefaultDueDay.Value),
                                                    Debtor = currAcc.Name,
                                                    Amount = 0
                                                }));
                                            });

                                    UserDialogs.Instance.ActionSheet(asConfig);

                                });

                                break;
                            }

                        case 378:
                            {
                                NSCurrAcc currAcc = Xamarin.Forms.Application.Current.Properties["CST"] as NSCurrAcc;
                                // Builds a new duty aimed at the current account, with OID -1,
                                // TargetType 10 and a minimum of one photo, and opens it for
                                // editing.
                                NSToGoDuty tgd = new NSToGoDuty();
                                tgd.OID = -1;
                                tgd.TargetID = currAcc.OID.ToString();
                                tgd.TargetName = currAcc.Name;
                                tgd.TargetType = 10;
                                tgd.MinPhotoCount = 1;

                                await Navigation.PushAsync(new teltaRia.Pages.ToGO.pgToGODuty(tgd));
                                break;
                            }

                        case 9800:
                            {
                                NSCurrAcc currAcc = Xamarin.Forms.Application.Current.Properties["CST"] as NSCurrAcc;
                                // Items with FormType 1 are links. The rest open a mobile data
                                // object form for the item's MDO id.
                                if (item.FormType == 1)
                                {
                                    NSUser lusr = Xamarin.Forms.Application.Current.Properties["USR"] as NSUser;

                                    // If no user is stored under "USR", the user record is loaded
                                    // from the local service instead.
                                    if (lusr == null)
                                        lusr = AppVALVIVIO.odService.GetUser();

                                    string lurl = item.Link;

                                    // The "{!%}" marker is checked before the substitutions and
                                    // removed after them. It decides between the in-app web view
                                    // and the system launcher.
                                    bool lopenInternal = false;
                                    if (lurl.Contains("{!%}"))
                                        lopenInternal = true;

                                    // Replaces each placeholder token, exactly as spelled here,
                                    // with the user, company, branch and account values. For
                                    // example, a link that holds "#USERID#" and "{!%}", with user
                                    // OId 7, ends with "7" in place of the token and no marker,
                                    // and opens inside the app.
                                    lurl = item.Link.Replace("#USERID#", lusr.OId.ToString()).Replace("#USERNAME", lusr.UserName)
                                        .Replace("#COMPANYID", (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID.ToString())
                                        .Replace("#BRANCHID", (Xamarin.Forms.Application.Current.Properties["ABCH"] as NSBranch).OID.ToString())
                                        .Replace("#CURRACCID#", currAcc.OID.ToString())
                                        .Replace("#CURRACCCODE#", currAcc.Code)
                                        .Replace("#CURRACCCODE1#", currAcc.CustomCode1)
                                        .Replace("#CURRACCCODE2#", currAcc.CustomCode2)
                                        .Replace("#CURRACCCODE3#", currAcc.CustomCode3)
                                        .Replace("#CURRACCCODE4#", currAcc.CustomCode4);

                                    lurl = lurl.Replace("{!%}", "");

                                    if (lopenInternal)
                                    {
                                        await Navigation.PushAsync(new teltaRia.Pages.Popups.ppWebView(lurl));
                                        break;
                                    }

                                    await Xamarin.Essentials.Launcher.OpenAsync(new Uri(lurl));

                                    break;

                                }
                                // Objects that allow several records open a list of records first,
                                // instead of a single form.
                                if (AppVALVIVIO.odService.IsMDOMultipleRecordAllowd(item.MDO.Value))
                                {

                                    await Navigation.PushAsync(new pgMDOMultiList(item.MDO.Value));
                                    break;
                                }

                                bool rslt = false;
                                npMDO mdo = AppVALVIVIO.odService.GetMobileDataObject(item.MDO.Value);

                                // A BeforeSaveSQL containing "@@" is run as a check query before
                                // the form opens. The "@@" is stripped and the MDO, work order and
                                // account ids are substituted into their placeholders.
                                if (!string.IsNullOrEmpty(mdo.BeforeSaveSQL) && mdo.BeforeSaveSQL.Contains("@@"))
                                {
                                    string sqlstmt = mdo.BeforeSaveSQL.Replace("@@", "").Replace("{MDO.OID}", item.MDO.Value.ToString());

                                   
                                    // The work order placeholder is replaced only when a work
                                    // order is stored under "WST"; otherwise it stays in the
                                    // statement as it is.
                                    if (Xamarin.Forms.Application.Current.Properties["WST"] != null)
                                    {
                                        NSWorkOrder wst = Xamarin.Forms.Application.Current.Properties["WST"] as NSWorkOrder;
                                        sqlstmt = sqlstmt.Replace("{WorkOrder.OID}", wst.OID);
                                    }
                                    if (Xamarin.Forms.Application.Current.Properties["CST"] != null)
                                    {
                                        sqlstmt = sqlstmt.Replace("{CurrAcc.OID}", currAcc.OID.ToString());
                                    }

                                    using (IDbQuery odrCheck = AppVALVIVIO.dbService.database.CreateQuery(sqlstmt))
                                    {
                                        // Any returned row blocks the form. The first column of
                                        // the first row is shown as the alert title, and rslt
                                        // stops the form from opening below.
                                        if (odrCheck.Read())
                                        {
                                            rslt = true;

                                            await DisplayAlert(odrCheck.GetValueString(0), AppLocalization.LBL_WARN, AppLocalization.BTN_CONTINUE);
                                        }
                                    }


                                }

                                if (rslt)
                                    break;

                                // Opens the form with an initial master key built from the object
                                // id, the visited account and the current work order's OID, or
                                // null when there is no work order.
                                await Navigation.PushAsync(new pgMDOTabbedPage(item.MDO.Value, AppVALVIVIO.odService.GetMDOInitialMasterKey(item.MDO.Value, currAcc, (Xamarin.Forms.Application.Current.Properties["WST"] as NSWorkOrder)?.OID)));

                                break;
                            }
                        case 998:
                            {
                                NSCurrAcc currAcc = Xamarin.Forms.Application.Current.Properties["CST"] as NSCurrAcc;

                                // WGroup holds the report id that PrepareModulItems copied from
                                // the server's visit report list. The account OID is passed as
                                // text.
                                await Navigation.PushAsync(new teltaRia.Pages.Reports.pgHtmlReportView(item.WGroup, item.Title, currAcc.OID.ToString()));
                                break;
                            }


                        default:
                            break;
                    }

                }
                catch (Exception ex)
                {
                    (Xamarin.Forms.Application.Current as AppVALVIVIO).OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
                }


                // The list is enabled again here after every accepted selection, including ones
                // that ended early through break or through the catch above.
                lstmenu.IsEnabled = true;
            }

        }

        /// <summary>
        /// Detaches the handlers added in OnAppearing, so a hidden page does not react to list
        /// events.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            lstmenu.ItemSelected -= Lstmenu_ItemSelected;
            lstmenu.ItemTapped -= Lstmenu_ItemTapped;
        }

        /// <summary>
        /// Builds the menu items in a fixed order: card info, reports whose tables have records,
        /// lite sync, collection, account-linked data objects, the task item, and then server visit
        /// reports. The local variable and the field share one new list. At the end, the list is
        /// assigned to the ListView only if the field still refers to it. For example, if
        /// RefreshPage starts build B while build A is still running, A finishes and is skipped,
        /// and only B's list is shown.
        /// </summary>
        async void PrepareModulItems()
        {

            List<npMenuItem> menuItems = this.menuItems = new List<npMenuItem>();

            // The short delay makes the method return to its caller at once. ConfigureAwait(false)
            // lets the database and service calls below continue off the main thread.
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);

            NSCurrAcc currAcc = Xamarin.Forms.Application.Current.Properties["CST"] as NSCurrAcc;

            menuItems.Add(new npMenuItem() { Id = 2, Title = AppLocalization.LBL_CURRACC + " " + AppLocalization.BTN_CARDINFO, ImageName = "ic_report.png" });

            // Each report item is added only when its source table has at least one record, so
            // empty reports never show in the menu. The "Invoice" table enables two items.
            if (AppVALVIVIO.odService.IsRecordExists("CurrAccTr"))
                menuItems.Add(new npMenuItem() { Id = 10, Title = AppLocalization.LBL_CURRACCTRANSACTIONS, ImageName = "ic_report.png" });


            if (AppVALVIVIO.odService.IsRecordExists("Invoice"))
            {
                menuItems.Add(new npMenuItem() { Id = 15, Title = AppLocalization.LBL_INVOICES, ImageName = "ic_report.png" });
                menuItems.Add(new npMenuItem() { Id = 16, Title = AppLocalization.LBL_PRODUCTTRANSACTIONS, ImageName = "ic_report.png" });
            }

            if (AppVALVIVIO.odService.IsRecordExists("CurrAccTrUnC"))
                menuItems.Add(new npMenuItem() { Id = 20, Title = AppLocalization.LBL_UNCOLLECTEDDEBTS, ImageName = "ic_report.png" });

            if (AppVALVIVIO.odService.IsRecordExists("POrderItem"))
                menuItems.Add(new npMenuItem() { Id = 25, Title = AppLocalization.LBL_PENDINGORDERS, ImageName = "ic_report.png" });

            menuItems.Add(new npMenuItem() { Id = 120, Title = AppLocalization.SYNC_LITE, ImageName = "ic_sync.png" });

            // The collection item is hidden when the account is locked for collection operations
            // or when the parameter value equals "01".
            if (currAcc.LockType != enumCurrAccLockType.LockCollectionOperations && ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTCOLLECTION) != "01")
                menuItems.Add(new npMenuItem() { Id = 50, Title = AppLocalization.LBL_COLLECTION, ImageName = "ic_docs.png", BackGroundColor = Color.FromHex("#84A8C3"), TextColor = Xamarin.Forms.Color.White, AdditionalInt = 0, IsHasLocation = false, IsHasLocationL = true });

            // Selects the data objects for the active company, or with no company, whose Title
            // starts with "||" and that are linked to the current account. Column 0 is used as the
            // MDO id and column 2 as the title, with every "||" removed.
            using (IDbQuery odr = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select * from MDO  where (Company is null or Company = {0})
                    and Title like '||%'  
                    and OID in (select MDO from MDOCurrAcc where CurrAcc = {1}) ",
                (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID, currAcc.OID)))
            {
                while (odr.Read())
                {
                    menuItems.Add(new npMenuItem()
                    { Id = 9800, Title = odr.GetValueString(2).Replace("||", ""), MDO = odr.GetValueInt32(0).Value, ImageName = "ic_report.png" });
                }
            }

            #region Go
            // The task item is added only when the "TG150" parameter is on and the "2GOVISIT"
            // property reads "X".
            if (ParamHelper.GetBoolParameterValue("TG150") && Convert.ToString(Xamarin.Forms.Application.Current.Properties["2GOVISIT"]) == "X")
            {
                menuItems.Add(new npMenuItem() { Id = 378, Title = AppLocalization.BTN_CREATETASK, ImageName = "ic_docs.png", BackGroundColor = Color.FromHex("#84A8C3"), TextColor = Xamarin.Forms.Color.White, WGroup = "", IsHasLocation = false, IsHasLocationL = true });

            }
            #endregion

            // The loading dialog stays up while the server's report list is fetched, and the using
            // block ends it. Server errors are caught and ignored, so the menu still shows the
            // locally built items.
            using (var dlg = UserDialogs.Instance.Loading(null, null, null, true))
            {
                dlg.Title = AppLocalization.LBL_LOADING;
                dlg.Show();
                try
                {
                    // Server reports are requested only when the REST service reports itself
                    // available. Each report becomes an item with Id 998 and keeps its Oid in
                    // WGroup.
                    if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                    {

                        try
                        {
                            foreach (NSMobileReport mrep in AppVALVIVIO.restServiceManager.GetVisitReports())
                            {
                                menuItems.Add(new npMenuItem() { Id = 998, Title = mrep.Title, ImageName = "ic_docs.png", BackGroundColor = Color.FromHex("#84A8C3"), TextColor = Xamarin.Forms.Color.White, WGroup = mrep.Oid, IsHasLocation = false, IsHasLocationL = true });
                            }
                        }
                        catch
                        {

                        }

                    }
                }
                catch
                {

                }

                // ItemsSource must be set on the main thread, because this method is running on a
                // pool thread at this point.
                Device.BeginInvokeOnMainThread(() =>
                {

                    if (this.menuItems == menuItems)
                        lstmenu.ItemsSource = menuItems;

                });
            }

        }

        /// <summary>
        /// Refreshes the open detail page if it supports INSPage, then starts a new menu build.
        /// Replacing the list first makes any build still in progress drop its result.
        /// </summary>
        public void RefreshPage()
        {
            if (null != Detail && Detail is NavigationPage && (Detail as NavigationPage).CurrentPage is INSPage)
            {
                ((Detail as NavigationPage).CurrentPage as INSPage).RefreshPage();
            }

            menuItems = new List<npMenuItem>();

            PrepareModulItems();
        }
    }
}
