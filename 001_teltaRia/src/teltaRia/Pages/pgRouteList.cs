using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using teltaRia.Templates.ListTemplates;
using FAB.Forms;
using SlideOverKit;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public class pgRouteList : MenuContainerPage, INSPage
    {
        public CancellationTokenSource cts;
        public bool _fromvisit = false;

        enumRouteListOpenMode _mode;
        RouteListFilter filter;
        List<npRouteListItem> itmList = new List<npRouteListItem>();

        SearchBar searchBar;
        ListView lstCustomer;
        Button btnInRoute;
        Button btnAbroad;
        Button btnNewPoints;
        FloatingActionButton btnNewPoint;
        cwVisitChoose visitChoose;

        public pgRouteList(bool isFromVisit, enumRouteListOpenMode mode)
        {
            _mode = mode;
            filter = new RouteListFilter() { FilterType = enumRouteFilterType.InRoute, SortType = enumRouteSortType.Priority, RouteDate = DateTime.Today };

            if (_mode == enumRouteListOpenMode.ServiceDesk || _mode == enumRouteListOpenMode.WorkOrder)
                Title = AppLocalization.LBL_WORKORDERS;
            else if (_mode == enumRouteListOpenMode.PendingDispatches)
                Title = AppLocalization.LBL_PENDINGDISPATCHES;
            else
                Title = AppLocalization.LBL_CUSTVISIT;

            searchBar = new SearchBar
            {
                Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                SearchCommand = new Command(() => RefreshItems())
            };

            btnInRoute = new Button { Text = AppLocalization.LBL_INROUTE, HorizontalOptions = LayoutOptions.FillAndExpand };
            btnAbroad = new Button { Text = AppLocalization.LBL_ABROAD, HorizontalOptions = LayoutOptions.FillAndExpand };
            btnInRoute.Clicked += (s, e) => { filter.FilterType = enumRouteFilterType.InRoute; RefreshItems(); };
            btnAbroad.Clicked += (s, e) => { filter.FilterType = enumRouteFilterType.Abroad; RefreshItems(); };
            // new points (P0521): their filter and the add button opening an empty point
            btnNewPoints = new Button { Text = AppLocalization.LBL_NEWPOINTS, HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = (_mode == enumRouteListOpenMode.Sfa || _mode == enumRouteListOpenMode.Common) && ParamHelper.GetBoolParameterValue(ParamHelper.PRM_NEWPOINT) };
            btnNewPoints.Clicked += (s, e) => { filter.FilterType = enumRouteFilterType.NewPoints; RefreshItems(); };
            btnNewPoint = new FloatingActionButton { Source = "ic_action_add.png", Size = FabSize.Normal, RippleColor = Color.Gray, NormalColor = Colors.MainColor, IsVisible = btnNewPoints.IsVisible };
            btnNewPoint.Clicked += async (s, e) => { await Navigation.PushAsync(new pgNewPoint(-1, enumFieldCurrAccRuleCurrAccType.Customer)); };

            lstCustomer = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                HasUnevenRows = true,
                ItemTemplate = (_mode == enumRouteListOpenMode.ServiceDesk || _mode == enumRouteListOpenMode.WorkOrder)
                    ? new DataTemplate(typeof(RouteListServiceItemTemplate))
                    : new DataTemplate(typeof(RouteListItemTemplate))
            };
            lstCustomer.ItemSelected += LstCustomer_ItemSelected;

            ToolbarItems.Add(new ToolbarItem(AppLocalization.LBL_SORT, null, new Action(async () =>
            {
                string act = await DisplayActionSheet(AppLocalization.LBL_SORT, AppLocalization.BTN_CANCEL, null, "A-Z", "Z-A", AppLocalization.LBL_PRIORITY, AppLocalization.LBL_NEARBY);
                if (act == "A-Z")
                    filter.SortType = enumRouteSortType.byAZ;
                else if (act == "Z-A")
                    filter.SortType = enumRouteSortType.byZA;
                else if (act == AppLocalization.LBL_PRIORITY)
                    filter.SortType = enumRouteSortType.Priority;
                else if (act == AppLocalization.LBL_NEARBY)
                    filter.SortType = enumRouteSortType.Nearby;
                else
                    return;
                RefreshItems();
            })));
            // the map of the same list: work orders, or the customers of the route
            ToolbarItems.Add(new ToolbarItem(AppLocalization.LBL_MAP, "ic_map.png", new Action(async () =>
            {
                await Navigation.PushAsync(new pgRouteMap(_mode == enumRouteListOpenMode.ServiceDesk || _mode == enumRouteListOpenMode.WorkOrder ? _mode : enumRouteListOpenMode.Sfa));
            })));

            visitChoose = new cwVisitChoose(this);
            SlideMenu = visitChoose;

            StackLayout stack = new StackLayout
            {
                Children =
                {
                    searchBar,
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { btnInRoute, btnAbroad, btnNewPoints } },
                    lstCustomer
                }
            };
            RelativeLayout layout = new RelativeLayout();
            layout.Children.Add(stack, Constraint.RelativeToParent(parent => parent.X), Constraint.RelativeToParent(parent => parent.Y),
                Constraint.RelativeToParent(parent => parent.Width), Constraint.RelativeToParent(parent => parent.Height));
            layout.Children.Add(btnNewPoint, Constraint.RelativeToParent(parent => parent.Width - btnNewPoint.Width - 16),
                Constraint.RelativeToParent(parent => parent.Height - btnNewPoint.Height - 16));
            Content = layout;
        }

        async System.Threading.Tasks.Task PopulateList()
        {
            string today = string.Format("{0:yyyy-MM-dd}", filter.RouteDate);
            int company = (Application.Current.Properties["ACMP"] as NSCompany).OID;
            // the row's balance (CurrAccBalance) and today's visits of the customer: ended, still open
            string common = "b.Debit, b.Credit, " +
                            $"(select count(*) from EVisitInfo v where v.CurrAcc = c.OID and v.Company = c.Company and date(v.StartDate) = '{today}' and v.EndDate is not null), " +
                            $"(select count(*) from EVisitInfo v where v.CurrAcc = c.OID and v.Company = c.Company and date(v.StartDate) = '{today}' and v.EndDate is null)";
            string query;

            if (_mode == enumRouteListOpenMode.ServiceDesk || _mode == enumRouteListOpenMode.WorkOrder)
            {
                query = "select c.OID, c.Code, c.Name, 0, 0, c.Latitude, c.Longitude, wo.OID, wo.Status, wo.DueDate, wo.Description, " + common + ", " +
                        "trim(ifnull(wo.Address1, '') || ' ' || ifnull(wo.Address2, '')), wt.Name, ws.Name, wg.Name, wo.PlannedDate " +
                        "from CurrAcc c left join CurrAccBalance b on (b.CurrAcc = c.OID and b.Company = c.Company), WorkOrder wo " +
                        "left join WorkOrderType wt on wt.OID = wo.Type left join WorkOrderSubType ws on ws.OID = wo.SubType left join WorkOrderGroup wg on wg.OID = wo.WGroup " +
                        $"where c.OID = wo.CurrAcc and c.Company = {company} and wo.Company = {company}" +
                        (filter.FilterType == enumRouteFilterType.InRoute ? $" and wo.PlannedDate = '{today}'" : "");
            }
            else if (_mode == enumRouteListOpenMode.PendingDispatches)
            {
                query = "select distinct c.OID, c.Code, c.Name, 0, 0, c.Latitude, c.Longitude, null, null, null, null, " + common + " " +
                        "from CurrAcc c left join CurrAccBalance b on (b.CurrAcc = c.OID and b.Company = c.Company), PendingDisp pd " +
                        $"where c.OID = pd.CurrAcc and c.Company = {company} and pd.Company = {company}";
            }
            else
            {
                query = "select c.OID, c.Code, c.Name, df.Priority, df.EstMinute, c.Latitude, c.Longitude, null, null, df.EstimatedVTime, null, " + common + " from CurrAcc c " +
                        $"left join RouteDef df on (df.RDate = '{today}' and df.CurrAcc = c.OID and df.Company = c.Company) " +
                        $"left join CurrAccBalance b on (b.CurrAcc = c.OID and b.Company = c.Company) where c.Company = {company}";
                string inRoute = $"select d.CurrAcc from RouteDef d where d.RDate = '{today}' and d.Company = {company}";
                if (filter.FilterType == enumRouteFilterType.InRoute)
                    query += $" and c.OID in ({inRoute})";
                else if (filter.FilterType == enumRouteFilterType.Abroad)
                    query += $" and c.OID not in ({inRoute})";
                else if (filter.FilterType == enumRouteFilterType.NewPoints)
                    query += " and c.OID < 0";
            }

            if (!string.IsNullOrEmpty(searchBar.Text))
                query += $" and (c.Code like '%{searchBar.Text.Replace("'", "''")}%' or c.Name like '%{searchBar.Text.Replace("'", "''")}%')";

            Xamarin.Essentials.Location pos = null;
            if (filter.SortType == enumRouteSortType.Nearby)
            {
                cts = new CancellationTokenSource();
                pos = await Xamarin.Essentials.Geolocation.GetLocationAsync(new Xamarin.Essentials.GeolocationRequest(Xamarin.Essentials.GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10)), cts.Token);
            }

            itmList = new List<npRouteListItem>();
            using (IDbQuery qry = AppVALVIVIO.dbService.database.CreateQuery(query))
            {
                while (qry.Read())
                {
                    npRouteListItem itm = new npRouteListItem()
                    {
                        ItemMode = _mode,
                        OId = qry.GetValueInt32(0).Value,
                        Code = qry.GetValueString(1),
                        Title = qry.GetValueString(2),
                        Priority = qry.GetValueInt32(3),
                        EstMinute = qry.GetValueInt32(4),
                        HasLocationCoord = qry.GetValueDouble(5).HasValue && qry.GetValueDouble(6).HasValue,
                        WorkOrderOID = qry.GetValueString(7),
                        Debit = qry.GetValueDouble(11) ?? 0,
                        Credit = qry.GetValueDouble(12) ?? 0,
                        IsVisited = qry.GetValueInt32(13) > 0,
                        UnCompletedVisit = qry.GetValueInt32(14) > 0
                    };
                    if (itm.WorkOrderOID != null)
                    {
                        itm.WorkOrderStatus = (enumWorkOrderStatus)Enum.ToObject(typeof(enumWorkOrderStatus), qry.GetValueInt32(8) ?? 0);
                        itm.DueDate = qry.GetValueDateTime(9);
                        itm.Summary = qry.GetValueString(10);
                        itm.FullAddress = qry.GetValueString(15);
                        itm.ServiceType = qry.GetValueString(16);
                        itm.ServiceSubType = qry.GetValueString(17);
                        itm.ServiceGroup = qry.GetValueString(18);
                        itm.EstimatedVTime = qry.GetValueDateTime(19);
                    }
                    else
                    {
                        itm.EstimatedVTime = qry.GetValueDateTime(9);
                    }
                    if (pos != null && itm.HasLocationCoord)
                        itm.Distance = LocationHelper.GetDistance(pos.Latitude, pos.Longitude, qry.GetValueDouble(5).Value, qry.GetValueDouble(6).Value, 'K') * 1000;
                    itmList.Add(itm);
                }
            }

            switch (filter.SortType)
            {
                case enumRouteSortType.byAZ:
                    itmList = itmList.OrderBy(x => x.Title).ToList();
                    break;
                case enumRouteSortType.byZA:
                    itmList = itmList.OrderByDescending(x => x.Title).ToList();
                    break;
                case enumRouteSortType.byVisit:
                    itmList = itmList.OrderBy(x => x.IsVisited).ThenBy(x => x.Title).ToList();
                    break;
                case enumRouteSortType.Nearby:
                    itmList = itmList.OrderBy(x => x.HasLocationCoord ? x.Distance : double.MaxValue).ToList();
                    break;
                case enumRouteSortType.Priority:
                    itmList = itmList.OrderBy(x => x.Priority ?? int.MaxValue).ThenBy(x => x.Title).ToList();
                    break;
            }
        }

        async void RefreshItems()
        {
            try
            {
                await PopulateList();
                lstCustomer.ItemsSource = null;
                lstCustomer.ItemsSource = itmList;
            }
            catch (Exception ex)
            {
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
            }
        }

        private void LstCustomer_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            npRouteListItem itm = lstCustomer.SelectedItem as npRouteListItem;
            if (itm == null)
                return;

            visitChoose.currAcc = AppVALVIVIO.odService.GetCurrAcc(itm.OId);
            visitChoose.workOrder = itm.WorkOrderOID != null ? AppVALVIVIO.odService.GetWorkOrder(itm.WorkOrderOID) : null;
            visitChoose.IsDispatchVisit = _mode == enumRouteListOpenMode.PendingDispatches;
            visitChoose.Prepare();
            ShowMenuAction?.Invoke();
            lstCustomer.SelectedItem = null;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (_fromvisit)
            {
                _fromvisit = false;
                HideMenu();
            }
            RefreshItems();
        }

        protected override void OnDisappearing()
        {
            if (cts != null && !cts.IsCancellationRequested)
                cts.Cancel();
            base.OnDisappearing();
        }

        public void OnNotify(NSNotify nSNotify)
        {
            (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(nSNotify);
        }

        public void RefreshPage()
        {
            RefreshItems();
        }
    }
}
