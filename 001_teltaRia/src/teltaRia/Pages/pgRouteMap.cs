/*
 * Shows a map page with customer or work-order pins within a radius chosen on a slider, drawn
 * around the device position. The constructor only builds the controls. OnAppearing wires the
 * events and, while no pins are shown, calls RefreshItems. RefreshItems awaits PopulateList, which
 * gets a position and fills the shared list `ret` from the local database. It then filters `ret`
 * by distance on the main thread and pushes pins, a circle and a region to the map, the region
 * through the bound mapSpan property. The KM button swaps in a new map control before refreshing,
 * and tapping a pin hands it to the pgPinInfo slide menu.
 */
using Acr.UserDialogs;
using mobileNSCoreLib;
using mobileNSCoreLib.Controls;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Rg.Plugins.Popup.Services;
using SlideOverKit;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using TK.CustomMap;
using TK.CustomMap.Interfaces;
using TK.CustomMap.Overlays;
using Xamarin.Forms;
using Position = TK.CustomMap.Position;

namespace teltaRia.Pages
{
    /// <summary>
    /// Map pin that also carries the OID of the row it was built from, so a tapped pin can be
    /// passed to pgPinInfo with its record id.
    /// </summary>
    public class NSRouteMapPin : TKCustomMapPin
    {
        public Int32 Id { get; set; }
        public Double DistanceM { get; set; }
        public String DistanceStr { get; set; }
    }
    public class pgRouteMap : MenuContainerPage, INSPage
    {
        #region defs
        const String ic_search = "ic_action_search.png";
        const String ic_more = "ic_action_more_vert.png";
        NSMapControl map;
        Button btnAbroad;
        Button btnInRoute;
        pgPinInfo pinInfoPage;
        /// <summary>
        /// Chooses which query PopulateList runs: the Sfa branch reads accounts with the route
        /// filter, any other mode reads today's work orders.
        /// </summary>
        enumRouteListOpenMode _mode;



        private Slider slider;
        private Button btKMUpdate;
        private Frame frmSlider;
        /// <summary>
        /// Origin for every distance, the radius circle and the map region; read from the "GPS" app
        /// property in ConstructUI and replaced on each PopulateList call.
        /// </summary>
        private Plugin.Geolocator.Abstractions.Position _pos;
        MapSpan _mapspan;
        /// <summary>
        /// The map's MapRegionProperty is bound to this property, so setting it raises
        /// PropertyChanged and moves the map; RefreshItems sets it after each load.
        /// </summary>
        public MapSpan mapSpan
        {
            get { return _mapspan; }
            set
            {
                _mapspan = value;
                OnPropertyChanged("mapSpan");
            }
        }

        /// <summary>
        /// The same two collections are cleared, refilled and reassigned to the map on every
        /// refresh; an empty _pins is what makes OnAppearing load data.
        /// </summary>
        private ObservableCollection<TKCustomMapPin> _pins = new ObservableCollection<TKCustomMapPin>();
        private ObservableCollection<TKCircle> _circles = new ObservableCollection<TKCircle>();


        /// <summary>
        /// Unfiltered result of the last PopulateList, replaced on each call; the radius filter is
        /// applied later in RefreshItems, not in the query.
        /// </summary>
        List<NSRouteMapPin> ret;

        /// <summary>
        /// Only read in the Sfa branch of PopulateList; the work-order query ignores it.
        /// </summary>
        enum enumRouteFilterType
        {
            Abroad = 0,
            InRoute = 1
        }

        /// <summary>
        /// Starts as InRoute to match btnInRoute being styled as selected when the buttons are
        /// built.
        /// </summary>
        enumRouteFilterType filterType = enumRouteFilterType.InRoute;
        #endregion
        #region constructor
        public pgRouteMap(enumRouteListOpenMode mode)
        {
            _mode = mode;
            ConstructUI();
        }
        #endregion
        #region methods
        public void ConstructUI()
        {
            Icon = null;
            Title = Resx.AppLocalization.LBL_MAP;

            // The "GPS" key must already exist, since the Properties dictionary indexer throws
            // when it is missing; a value of another type becomes null through the as cast.
            _pos = Application.Current.Properties["GPS"] as Plugin.Geolocator.Abstractions.Position;

            Double lt = _pos != null ? _pos.Latitude : 0;
            Double ln = _pos != null ? _pos.Longitude : 0;
            lt = 38.4084;
            ln = 27.117862;

            // Initial view is a 19 km radius around the centre; clustering is switched off so each
            // pin is drawn on its own.
            map = new NSMapControl(MapSpan.FromCenterAndRadius(new Position(lt, ln), Distance.FromKilometers(19)))
            {
                IsShowingUser = true,
                IsClusteringEnabled = false,
                HeightRequest = 100,
                WidthRequest = 960,
                IsRegionChangeAnimated = true
            };
            map.PinSelected += Map_PinSelected;
            map.RouteCalculationFailed += Map_RouteCalculationFailed;
            map.RouteCalculationFinished += Map_RouteCalculationFinished;

            // With this page as binding context, the MapRegion binding follows the mapSpan
            // property instead of a separate view model.
            map.BindingContext = this;
            map.SetBinding(TKCustomMap.MapRegionProperty, "mapSpan");

            btnAbroad = new Button
            {
                 Style=Styles.ButtonStyleGroupUnSelected,
                 Text = Resx.AppLocalization.LBL_ABROAD
            };
            btnInRoute = new Button
            {
                Style = Styles.ButtonStyleGroupSelected,
                Text = Resx.AppLocalization.LBL_INROUTE
            };

            var bt = new StackLayout { 
                Padding=new Thickness(10, 10, 10, 10), 
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Colors.MainColor,
                HorizontalOptions = LayoutOptions.Center,
                Spacing=20,
                IsVisible = _mode == enumRouteListOpenMode.Sfa
            };
            bt.Children.Add(btnAbroad);
            bt.Children.Add(btnInRoute);

            // Slider values are kilometres; RefreshItems uses them for the pin filter, the circle
            // radius and the map region.
            slider = new Slider
            {
                Value = 50,
                Minimum = 0,
                Maximum = 300,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            btKMUpdate = new Button
            {
                Style = Styles.ButtonStyleThemeGray,
                FontAttributes = FontAttributes.Bold,
                Text = slider.Value.ToString() + " KM",
                HorizontalOptions = LayoutOptions.End
            };
            // Slider_ValueChanged is not subscribed until OnAppearing, so the label is rewritten
            // here by hand after the value drops to 25. The cast truncates, so 25.7 would show as
            // "25 KM".
            slider.Value = 25;
            btKMUpdate.Text = ((int)slider.Value).ToString() + " KM";

            frmSlider = new Frame
            {
                HasShadow = true,
                Padding = new Thickness(0, 8, 0, 8),
                BorderColor = Colors.LightGray,
                Margin=new Thickness(5,5,5,15),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                Content = new StackLayout
                {
                    Spacing=0,
                    Padding = new Thickness(5, 0, 10, 0),                    
                    BackgroundColor = Color.White,
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions=LayoutOptions.FillAndExpand,
                    VerticalOptions =LayoutOptions.FillAndExpand,
                    Children = {
                        slider,
                        btKMUpdate
                    }
                }
            };

            // YProportional with Y = 1 pins the frame to the bottom edge, while X and the 290 by
            // 80 size stay absolute.
            AbsoluteLayout.SetLayoutBounds(frmSlider, new Rectangle(0, 1, 290, 80));
            AbsoluteLayout.SetLayoutFlags(frmSlider, AbsoluteLayoutFlags.YProportional);

            // The map fills the whole AbsoluteLayout; it is added before frmSlider, so the slider
            // frame is drawn on top of it.
            AbsoluteLayout.SetLayoutBounds(map, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(map, AbsoluteLayoutFlags.All);
            var baseView = new AbsoluteLayout
            {
                Children =
                {
                    map,
                    frmSlider
                }
            };

            Content = new RelativeLayout
            {
                Children ={ 
                    {
                        baseView,
                        Constraint.RelativeToParent(parent => parent.X),
                        Constraint.RelativeToParent(parent => parent.Y),
                        Constraint.RelativeToParent(parent => parent.Width ),
                        Constraint.RelativeToParent(parent =>parent.Height)
                    }
                }
            };
            ToolbarItems.Add(new ToolbarItem { Icon = ic_search, Priority = 30, Order = ToolbarItemOrder.Primary });


            // As the SlideOverKit SlideMenu, this page is what ShowMenuAction reveals when a pin
            // is tapped.
            pinInfoPage = new pgPinInfo();
            SlideMenu = pinInfoPage;
        }

        /// <summary>
        /// Marks InRoute as selected, swaps the two button styles and reloads; the choice only
        /// changes the Sfa query.
        /// </summary>
        void BtnInRoute_Clicked(object sender, EventArgs e)
        {
            filterType = enumRouteFilterType.InRoute;
            btnInRoute.Style = Styles.ButtonStyleGroupSelected;
            btnAbroad.Style = Styles.ButtonStyleGroupUnSelected;
            RefreshItems();
        }

        /// <summary>
        /// Marks Abroad as selected and reloads; Abroad adds no route condition, so every account
        /// with coordinates is returned.
        /// </summary>
        void BtnAbroad_Clicked(object sender, EventArgs e)
        {
            filterType = enumRouteFilterType.Abroad;
            btnAbroad.Style = Styles.ButtonStyleGroupSelected;
            btnInRoute.Style = Styles.ButtonStyleGroupUnSelected;
            RefreshItems();
        }
        /// <summary>
        /// Waits up to 3 seconds for a position, then fills `ret`. There is no try here, so an
        /// exception from the locator or the database reaches RefreshItems, which reports it.
        /// </summary>
        async Task PopulateList()
        {
            var locator = CrossGeolocator.Current;
            var currentPosition = await locator.GetPositionAsync(TimeSpan.FromMilliseconds(3000));
            // A fresh position starts at fixed fallback coordinates. These stay in place, with an
            // info notice, when the locator returns null.
            _pos = new Plugin.Geolocator.Abstractions.Position();
            _pos.Latitude = 38.4084;
            _pos.Longitude = 27.117862;

            if (currentPosition != null)
            {
                // Caches the fix so the next page built by ConstructUI starts from it.
                Application.Current.Properties["GPS"] = currentPosition;
                this._pos.Latitude = currentPosition.Latitude;
                this._pos.Longitude = currentPosition.Longitude;
            }
            else
            {
                OnNotify(new NSNotify
                {
                    Type = enumNotifyType.Info,
                    Data = String.Format(Resx.AppLocalization.WARN_LOCATIONNOTRETRIEVED)
                });
            }
            int distance = (int)slider.Value;
            ret = new List<NSRouteMapPin>();

            String query = "";
            String whr = "";

            if (_mode == enumRouteListOpenMode.Sfa)
            {
                // Lists every account and left-joins today's RouteDef row, so Priority (column 6)
                // is null for accounts not on today's route. Columns used: 0 OID, 1 Name, 4
                // Latitude, 5 Longitude.
                query =
                               "select c.OID, c.Name, 0 as Debit, 0 as Credit, Latitude, c.Longitude, df.Priority, df.EstimatedVTime, df.EstMinute from CurrAcc c " +
                               $"left join RouteDef df on (df.RDate = '{String.Format("{0:yyyy-MM-dd}", DateTime.Today)}' and df.CurrAcc = c.OID)" +
                               " where 1=1 ";

                whr = "";

                // InRoute keeps only accounts with a RouteDef row dated today, compared as a
                // yyyy-MM-dd literal.
                if (filterType == enumRouteFilterType.InRoute)
                {
                    whr = $" and c.OID in (select d.CurrAcc from RouteDef d where d.RDate = '{String.Format("{0:yyyy-MM-dd}", DateTime.Today)}') ";
                }

                if (!String.IsNullOrEmpty(whr))
                {
                    query += whr;
                }

                using (IDbQuery qry = AppVALVIVIO.dbService.database.CreateQuery(query))
                {
                    while (qry.Read())
                    {
                        // Rows missing either coordinate are skipped in this branch; only the
                        // work-order branch falls back to geocoding an address.
                        if (qry.GetValueDouble(4).HasValue && qry.GetValueDouble(5).HasValue)
                        {
                            Double calcDis = LocationHelper.GetDistance(_pos.Latitude, _pos.Longitude,
                                qry.GetValueDouble(4).Value,
                                qry.GetValueDouble(5).Value, 'K') * 1000;

                            calcDis = Math.Round(calcDis, 2, MidpointRounding.ToEven);

                            // The pin image is the account name drawn on a background chosen by
                            // whether the joined route row has a Priority.
                            var imgdata = DependencyService.Get<IPinCreator>().DrawTextOnImage(
                                qry.GetValueString(1),
                                qry.GetValueInt32(6).HasValue ? "pin_bgr" : "pin_brd",
                                true);
                            // Id reads OID with .Value, which throws if OID is null. The Image
                            // lambda captures imgdata, so each image load gets a new stream over
                            // the same bytes. Anchor (0.5, 0.8) puts the coordinate at the
                            // horizontal centre, 80% down the image.
                            NSRouteMapPin np = new NSRouteMapPin()
                            {
                                Id = qry.GetValueInt32(0).Value,
                                Title = qry.GetValueString(1),                                
                                Position = new Position(qry.GetValueDouble(4).Value, qry.GetValueDouble(5).Value),
                                Image = ImageSource.FromStream(() => new System.IO.MemoryStream(imgdata)),
                                Anchor = new Point(0.5, 0.8f)
                            };
                            ret.Add(np);
                        }
                    }
                }
            }
            else
            {
                // Today's planned work orders, inner-joined to their transactions and accounts. A
                // work order with three transaction rows yields three rows, and so three pins with
                // the same Id. Columns: 0 OID, 1 Name, 2–3 coordinates, 4–8 address parts, 9
                // Status.
                String query1 =
                    $"select c.OID, c.Name, c.Latitude, c.Longitude, wo.Address1, wo.Address2, wo.Country, wo.Province, wo.District, wo.Status " +
                    $"from CurrAcc c, WorkOrder wo, EWorkOrderTransaction tr " + 
                    $" where wo.PlannedDate = '{ String.Format("{0:yyyy-MM-dd}", DateTime.Today)}'" +
                    $"    and tr.WorkOrder = wo.OID" +
                    $"    and c.OID = wo.CurrAcc ";

                using (IDbQuery qry = AppVALVIVIO.dbService.database.CreateQuery(query1))
                {
                    while (qry.Read())
                    {
                        if (qry.GetValueDouble(2).HasValue && qry.GetValueDouble(3).HasValue)
                        {
                            // A null Status boxes to null, and Enum.ToObject then throws
                            // ArgumentNullException; RefreshItems catches it and reports the
                            // error.
                            enumWorkOrderStatus ws = (enumWorkOrderStatus)Enum.ToObject(typeof(enumWorkOrderStatus), qry.GetValueInt32(9));

                            var imgdata = (byte[])null;

                            // Assigned and Closed map to "pin_bgr", FollowUp and InProcess to
                            // "pin_bblw", and any other status to "pin_brd".
                            if (ws == enumWorkOrderStatus.Assigned || ws == enumWorkOrderStatus.Closed)
                            {
                                imgdata = DependencyService.Get<IPinCreator>().DrawTextOnImage(
                                qry.GetValueString(1), "pin_bgr", true);
                            }
                            else if (ws == enumWorkOrderStatus.FollowUp || ws == enumWorkOrderStatus.InProcess)
                            {
                                imgdata = DependencyService.Get<IPinCreator>().DrawTextOnImage(
                                qry.GetValueString(1), "pin_bblw", true);
                            }
                            else
                            {
                                imgdata = DependencyService.Get<IPinCreator>().DrawTextOnImage(
                                qry.GetValueString(1), "pin_brd", true);
                            }

                            NSRouteMapPin np = new NSRouteMapPin()
                            {
                                Id = qry.GetValueInt32(0).Value,
                                Title = qry.GetValueString(1),
                                Position = new Position(qry.GetValueDouble(2).Value, qry.GetValueDouble(3).Value),
                                Image = ImageSource.FromStream(() => new System.IO.MemoryStream(imgdata)),
                                Anchor = new Point(0.5, 0.8f)

                            };
                            ret.Add(np);
                        }
                        else
                        {
                            // Builds the address from Address1, Address2, Country, Province and
                            // District, separated by spaces; null parts interpolate as empty,
                            // which leaves extra spaces.
                            String addr = $"{qry.GetValueString(4)} {qry.GetValueString(5)} {qry.GetValueString(6)} {qry.GetValueString(7)} {qry.GetValueString(8)}";

                            // Geocoding runs synchronously inside the read loop; rows whose
                            // address cannot be resolved (null result) get no pin.
                            var addrPos = LocationHelper.GetLocationFromAddress(addr);
                            if (addrPos != null)
                            {
                                // Same status-to-background mapping as the coordinate case above.
                                enumWorkOrderStatus ws = (enumWorkOrderStatus)Enum.ToObject(typeof(enumWorkOrderStatus), qry.GetValueInt32(9));

                                var imgdata = (byte[])null;

                                if (ws == enumWorkOrderStatus.Assigned || ws == enumWorkOrderStatus.Closed)
                                {
                                    imgdata = DependencyService.Get<IPinCreator>().DrawTextOnImage(
                                    qry.GetValueString(1), "pin_bgr", true);
                                }
                                else if (ws == enumWorkOrderStatus.FollowUp || ws == enumWorkOrderStatus.InProcess)
                                {
                                    imgdata = DependencyService.Get<IPinCreator>().DrawTextOnImage(
                                    qry.GetValueString(1), "pin_bblw", true);
                                }
                                else
                                {
                                    imgdata = DependencyService.Get<IPinCreator>().DrawTextOnImage(
                                    qry.GetValueString(1), "pin_brd", true);
                                }

                                NSRouteMapPin np = new NSRouteMapPin()
                                {
                                    Id = qry.GetValueInt32(0).Value,
                                    Title = qry.GetValueString(1),
                                    Position = new Position(addrPos.Latitude, addrPos.Longitude),
                                    Image = ImageSource.FromStream(() => new System.IO.MemoryStream(imgdata)),
                                    Anchor = new Point(0.5, 0.8f)
                                };
                                ret.Add(np);

                            }
                        }
                    }
                }
            }


        }
        /// <summary>
        /// Only updates the label; the map is not reloaded until the KM button is tapped.
        /// </summary>
        private void Slider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            btKMUpdate.Text = ((int)e.NewValue).ToString() + " KM";
        }
        /// <summary>
        /// async void, so callers do not wait for it. The loading dialog is disposed when the using
        /// block ends. A pin is kept when its distance in metres, divided by 1000, is at most the
        /// slider value: with 25 km, a pin at 24,800 m stays and one at 25,300 m is dropped.
        /// </summary>
        async void RefreshItems()
        {
            using (IProgressDialog prgb = UserDialogs.Instance.Loading())
            {
                prgb.Title = Resx.AppLocalization.LBL_LOADING;
                prgb.Show();
                try
                {
                    await PopulateList();

                    // Copies the reference so the queued lambda works on this result, even if a
                    // later PopulateList replaces `ret` before the lambda runs.
                    var _list = this.ret;
                        // The lambda is only queued, not awaited. The catch below therefore covers
                        // the position and query steps, and the dialog may close before the pins
                        // are drawn.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // Reads the slider when the lambda runs, so the radius is the slider
                            // value at that moment.
                            int dst = (int)slider.Value;
                            _pins.Clear();
                            _circles.Clear();

                            if (map != null)
                            {
                                for (Int32 i = 0; i < _list.Count; i++)
                                {
                                    double distance = LocationHelper.GetDistance(_pos.Latitude, _pos.Longitude,
                                                                                  _list[i].Position.Latitude,
                                                                                 _list[i].Position.Longitude, 'K') * 1000;

                                    distance = Math.Round(distance, 2, MidpointRounding.ToEven);
                                    if (distance / 1000 <= dst)
                                        _pins.Add(_list[i]);
                                }

                                // The circle radius is in metres, so a 25 km setting draws a
                                // 25,000 m circle around the origin.
                                _circles.Add(new TKCircle
                                {
                                    Center = new Position(_pos.Latitude, _pos.Longitude),
                                    Radius = (dst * 1000),
                                    Color = Color.FromRgba(242, 144, 105, 50),
                                    StrokeColor = Color.FromRgba(242, 144, 105, 100),
                                    StrokeWidth = 3
                                });

                                map.Pins = _pins;
                                map.Circles = _circles;

                                // The region radius is 95% of the slider distance, so 25 km gives
                                // a 23.75 km span around the origin.
                                mapSpan = MapSpan.FromCenterAndRadius(new Position(_pos.Latitude, _pos.Longitude), Distance.FromKilometers(dst * 0.95));
                                // The count is pins inside the radius, not all rows returned by
                                // the query.
                                OnNotify(new NSNotify
                                {
                                    Type = enumNotifyType.Info,
                                    Data = String.Format(Resx.AppLocalization.MSG_RECORDFNDCNT, _pins.Count)
                                });
                            }
                        });
                }
                catch (Exception ex)
                {
                    OnNotify(new NSNotify
                    {
                        Type = enumNotifyType.Error,
                        Data = Resx.AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message
                    });
                }
                GC.Collect(GC.MaxGeneration);
            }
        }
        private void Map_RouteCalculationFinished(object sender, TKGenericEventArgs<TKRoute> e)
        {
        }

        private void Map_RouteCalculationFailed(object sender, TKGenericEventArgs<TK.CustomMap.Models.TKRouteCalculationError> e)
        {
        }

        /// <summary>
        /// e.Value as NSRouteMapPin passes null for any other pin type. The map selection is
        /// cleared before the slide menu is shown.
        /// </summary>
        void Map_PinSelected(object sender, TKGenericEventArgs<TKCustomMapPin> e)
        {
            if (pinInfoPage == null)
                pinInfoPage = new pgPinInfo();
            pinInfoPage.GetPin(e.Value as NSRouteMapPin);
            map.SelectedPin = null;
            ShowMenuAction?.Invoke();
        }
        #endregion
        #region Overrides
        /// <summary>
        /// Handlers are attached here and detached in OnDisappearing, so they stay paired across
        /// repeated visits. Data reloads only when _pins is empty, so a visit whose last load found
        /// no pins reloads again.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            slider.ValueChanged += Slider_ValueChanged;
            btKMUpdate.Clicked += BtKMUpdate_Clicked;
            btnAbroad.Clicked += BtnAbroad_Clicked;
            btnInRoute.Clicked += BtnInRoute_Clicked;

            map.PinSelected += Map_PinSelected;
            map.RouteCalculationFailed += Map_RouteCalculationFailed;
            map.RouteCalculationFinished += Map_RouteCalculationFinished;
            if (_pins != null && _pins.Count == 0)
                RefreshItems();
        }
        /// <summary>
        /// Detaches exactly the handlers that OnAppearing attached, in the same set, before the
        /// base call.
        /// </summary>
        protected override void OnDisappearing()
        {
            slider.ValueChanged -= Slider_ValueChanged;
            btKMUpdate.Clicked -= BtKMUpdate_Clicked;
            btnAbroad.Clicked -= BtnAbroad_Clicked;
            btnInRoute.Clicked -= BtnInRoute_Clicked;

            map.PinSelected -= Map_PinSelected;
            map.RouteCalculationFailed -= Map_RouteCalculationFailed;
            map.RouteCalculationFinished -= Map_RouteCalculationFinished;
            base.OnDisappearing();
        }
        #endregion
       #region INSPage
        /// <summary>
        /// Forwards to the application object; Application.Current must be an NSApplication, or the
        /// as cast yields null and the call throws NullReferenceException.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Application.Current as NSApplication).OnNotify(data);
        }
        public void RefreshPage()
        {
        }
        #endregion
        #region events

        /// <summary>
        /// Rebuilds the map control centred on _pos at the new radius, then reloads. Handlers leave
        /// the old control first, so its events no longer reach this page.
        /// </summary>
        private  void BtKMUpdate_Clicked(object sender, EventArgs e)
        {
            _pins.Clear();
            map.PinSelected -= Map_PinSelected;
            map.RouteCalculationFailed -= Map_RouteCalculationFailed;
            map.RouteCalculationFinished -= Map_RouteCalculationFinished;
            var oldMap = map;
            // Relies on the map being a direct child of the AbsoluteLayout built in ConstructUI.
            var baseView = oldMap.Parent as AbsoluteLayout;
            map = null;
            int dst = (int)slider.Value;
            // This control leaves IsClusteringEnabled at the control's default, unlike the one
            // built in ConstructUI.
            map = new NSMapControl(MapSpan.FromCenterAndRadius(new Position(_pos.Latitude, _pos.Longitude), Distance.FromKilometers(dst * 0.95)))
            {
                IsShowingUser = true,
                HeightRequest = 100,
                WidthRequest = 960,
                IsRegionChangeAnimated = true
            };
            map.PinSelected += Map_PinSelected;
            map.RouteCalculationFailed += Map_RouteCalculationFailed;
            map.RouteCalculationFinished += Map_RouteCalculationFinished;
            map.BindingContext = this;
            map.SetBinding(TKCustomMap.MapRegionProperty, "mapSpan");
            AbsoluteLayout.SetLayoutBounds(map, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(map, AbsoluteLayoutFlags.All);
            // Reusing the old index keeps the map as the first child, beneath the slider frame,
            // and keeps its proportional full-size bounds.
            int idx = baseView.Children.IndexOf(oldMap);
            baseView.Children.RemoveAt(idx);
            baseView.Children.Insert(idx, map);
            // Pins and circles are emptied here; RefreshItems assigns the refilled _pins and
            // _circles to the new control.
            map.Pins = null;
            map.Circles = null;
            RefreshItems();
        }

        #endregion
    }
}
