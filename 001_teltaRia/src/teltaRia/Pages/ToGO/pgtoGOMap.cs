/*
 * Shows a map of markers fetched from a REST service around the device's position, within a radius
 * in kilometres chosen on a slider. PopulateList gets a GPS fix and downloads markers into
 * _pinstemplate. RefreshItems then copies them into the displayed _pins on the main thread,
 * applying any one-shot category filter left in Application.Current.Properties["2GOF"], and draws
 * the radius circle. Selecting a pin opens the pgPinInfo slide menu and asks the map for a driving
 * route from _pos, whose result is passed back to that menu. OnAppearing and OnDisappearing attach
 * and detach the event handlers as a pair; the slider button rebuilds the map control and reloads.
 */
using Acr.UserDialogs;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using mobileNSCoreLib;
using mobileNSCoreLib.Controls;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using SlideOverKit;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using TK.CustomMap;
using TK.CustomMap.Models;
using TK.CustomMap.Overlays;
using Xamarin.Essentials;
using Xamarin.Forms;
using teltaRia.Core.Utils;
using System.IO;
using Position = TK.CustomMap.Position;

namespace teltaRia.Pages.ToGO
{
    public class pgtoGOMap : MenuContainerPage, INSPage
    {
        const string ic_search = "ic_action_search.png";
        const string ic_more = "ic_action_more_vert.png";
        /// <summary>
        /// The map control is replaced by BtKMUpdate_Clicked, so code must read this field again
        /// rather than keep an earlier reference.
        /// </summary>
        NSMapControl map;
        /// <summary>
        /// Slide menu that shows the selected pin's details and receives the route distance and
        /// travel time.
        /// </summary>
        pgPinInfo pinInfoPage;
        Slider slider = null;
        Button btKMUpdate = null;
        Frame frmSlider;
        /// <summary>
        /// Set by the constructor and cleared in OnAppearing after its first use, so the automatic
        /// sync check runs at most once per page instance.
        /// </summary>
        bool _fromvisit;
        /// <summary>
        /// Centre for the marker query, the radius circle and the route source. PopulateList
        /// replaces it with a new object, while Map_PinSelected overwrites its coordinates in
        /// place.
        /// </summary>
        Plugin.Geolocator.Abstractions.Position _pos;
        private MapSpan _mapspan;
        /// <summary>
        /// Bound to the map's MapRegionProperty with this page as binding context, so assigning it
        /// raises PropertyChanged and moves the map.
        /// </summary>
        public MapSpan mapSpan
        {           
            get { return _mapspan; }
            set {
                _mapspan = value;
                OnPropertyChanged("mapSpan");
            }
        }
        /// <summary>
        /// Pins actually shown: the subset of _pinstemplate that passed the filter. It is assigned
        /// to map.Pins and handed to the search page.
        /// </summary>
        ObservableCollection<TKCustomMapPin> _pins = new ObservableCollection<TKCustomMapPin>();
        /// <summary>
        /// Every marker from the last download, unfiltered. It is cleared and refilled on each
        /// RefreshItems.
        /// </summary>
        public ObservableCollection<TKCustomMapPin> _pinstemplate = new ObservableCollection<TKCustomMapPin>();
        private ObservableCollection<TKCircle> _circles = new ObservableCollection<TKCircle>();
        private ObservableCollection<TKRoute> _routes = new ObservableCollection<TKRoute>();


        public pgtoGOMap(bool fromvisit) : base()
        {
            _fromvisit = fromvisit;

            ConstructUI();
        }

        public void ConstructUI()
        {
            IconImageSource = null;
            Title = AppLocalization.LBL_MAP;
            // The dictionary indexer throws for a missing key, so "GPS" must already exist in
            // Properties before this page is built.
            _pos = Xamarin.Forms.Application.Current.Properties["GPS"] as Plugin.Geolocator.Abstractions.Position;
            double latitude = _pos != null ? _pos.Latitude : 0;
            double longitude = _pos != null ? _pos.Longitude : 0;

            latitude = 38.4084;
            longitude = 27.117862;


            // The initial region has a 19 km radius. RefreshItems later narrows it to the slider
            // radius.
            map = new NSMapControl(MapSpan.FromCenterAndRadius(
                                        new Position(latitude, longitude), 
                                        TK.CustomMap.Distance.FromKilometers(19)))
            {
                IsShowingUser = true,
                IsClusteringEnabled = false,
                HeightRequest = 100,
                WidthRequest = 960,
                IsRegionChangeAnimated = true
            };
            // The same three handlers are attached again in OnAppearing and detached in
            // OnDisappearing.
            map.PinSelected += Map_PinSelected;
            map.RouteCalculationFailed += Map_RouteCalculationFailed;
            map.RouteCalculationFinished += Map_RouteCalculationFinished;

            map.BindingContext = this;
            // Links the map region to the mapSpan property, which RefreshItems and OnAppearing
            // assign.
            map.SetBinding(NSMapControl.MapRegionProperty, "mapSpan");


            // The slider range is 0 to 100, read as whole kilometres through the int casts used
            // elsewhere.
            slider = new Slider()
            {
                Value = 50d,
                Minimum = 0d,
                Maximum = 100d,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            btKMUpdate = new Button()
            {
                Style = Core.Helpers.Styles.ButtonStyleThemeGray,
                FontAttributes = FontAttributes.Bold,
                Text = slider.Value.ToString() + " KM",
                HorizontalOptions = LayoutOptions.End
            };

            // The first load uses a 1 km radius. The cast drops fractions, so 1.7 is shown as "1
            // KM".
            slider.Value = 1d;
            btKMUpdate.Text = ((int)slider.Value).ToString() + " KM";

            frmSlider = new Frame()
            {
                HasShadow = true,
                Padding = new Thickness(0, 8, 0, 8),
                BorderColor = Colors.LightGray,
                Margin = new Thickness(5, 5, 5, 15),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                Content = new StackLayout
                {
                    Spacing = 0,
                    Padding = new Thickness(5, 0, 10, 0),
                    BackgroundColor = Color.White,
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children = {
                        slider,
                        btKMUpdate
                    }
                }
            };

            // The frame is 290 by 80 at X 0. Only Y is proportional, and a value of 1 puts it at
            // the bottom edge.
            AbsoluteLayout.SetLayoutBounds(frmSlider, new Rectangle(0, 1, 290, 80));
            AbsoluteLayout.SetLayoutFlags(frmSlider, AbsoluteLayoutFlags.YProportional);

            // With every flag proportional, bounds (1,1,1,1) make the map fill the whole overlay.
            AbsoluteLayout.SetLayoutBounds(map, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(map, AbsoluteLayoutFlags.All);

            // The map is the first child so that the slider frame is drawn above it.
            AbsoluteLayout alOverlay = new AbsoluteLayout
            {
                Children = { map, frmSlider }
            };

            RelativeLayout childLayout = new RelativeLayout();
            childLayout.Children.Add(

              alOverlay,
                  xConstraint: Constraint.RelativeToParent((parent) => {
                      return parent.X;
                  }),
                  yConstraint: Constraint.RelativeToParent((parent) => {
                      return parent.Y;
                  }),
                  widthConstraint: Constraint.RelativeToParent((parent) => {
                      return parent.Width;
                  }),
                  heightConstraint: Constraint.RelativeToParent((parent) => {
                      return parent.Height;
                  })
          );
            Content = childLayout;
            // The search page receives the displayed pin collection, not the unfiltered template.
            ToolbarItems.Add(
                new ToolbarItem()
                {
                    IconImageSource = ic_search,
                    Priority = 3,
                    Order = ToolbarItemOrder.Primary,
                    Command = new Command(async () =>
                    {
                        await Navigation.PushAsync(new pgToGOSearch(_pins), false);
                    })
                });

            // On non-iOS platforms this overflow item is added with no command.
            if (Device.RuntimePlatform != "iOS")
            {
                ToolbarItems.Add(new ToolbarItem()
                {
                    IconImageSource = ic_more,
                    Priority = 10,
                    Order = ToolbarItemOrder.Secondary
                });
            }

            // Both branches add a Filter item that opens pgToGOFilterSlideMenu with this page.
            // They add an available-tasks item only when the "TG150" parameter is true. iOS builds
            // them through the Command property, other platforms through the Action constructor.
            if (Device.RuntimePlatform == "iOS")
            {
                base.Icon = null;
                ToolbarItem headerTbButton = new ToolbarItem("", null, () => { }, 0, 0)
                {
                    Text = AppLocalization.LBL_FILTER,
                    Order = ToolbarItemOrder.Secondary
                };

                headerTbButton.Command = new Command(async () =>
                {
                    await Navigation.PushAsync(new pgToGOFilterSlideMenu(this), false);
                });
                ToolbarItems.Add(headerTbButton);
                if (ParamHelper.GetBoolParameterValue("TG150"))
                {
                    base.Icon = null;
                    headerTbButton = new ToolbarItem("", null, () => { }, 0, 0)
                    {
                        Text = AppLocalization.LBL_AVAILABLETASKS,
                        Order = ToolbarItemOrder.Secondary
                    };
                    headerTbButton.Command = new Command(async () =>
                    {
                        await Navigation.PushAsync(new pgToGOTasks(), false);
                    });
                    ToolbarItems.Add(headerTbButton);
                }
            }
            else
            {
                base.Icon = null;
                ToolbarItems.Add(new ToolbarItem("", null, new Action(async () => await Navigation.PushAsync(new pgToGOFilterSlideMenu(this), false)), priority: 0)
                {
                    Text = AppLocalization.LBL_FILTER,
                    Order = ToolbarItemOrder.Secondary
                });

                if (ParamHelper.GetBoolParameterValue("TG150"))
                {
                    base.Icon = null;
                    ToolbarItems.Add(new ToolbarItem("", null, new Action(async () => await Navigation.PushAsync(new pgToGOTasks(), false)), priority: 0)
                    {
                        Text = AppLocalization.LBL_AVAILABLETASKS,
                        Order = ToolbarItemOrder.Secondary
                    });
                }
            }

            // SlideMenu is the menu that ShowMenuAction opens in Map_PinSelected.
            pinInfoPage = new pgPinInfo();
            SlideMenu = pinInfoPage;
        }

        /// <summary>
        /// Only updates the label. Markers are reloaded when btKMUpdate is tapped, not when the
        /// slider moves.
        /// </summary>
        private void Slider_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            btKMUpdate.Text = ((int)e.NewValue).ToString() + " KM";
        }

        /// <summary>
        /// ConfigureAwait(false) lets the rest of this method run off the UI thread, which is why
        /// RefreshItems marshals the map update back to the main thread.
        /// </summary>
        private async Task PopulateList()
        {
            await Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);

            // Waits up to 3000 ms for a fix. A null result falls back to the default coordinates
            // below.
            Plugin.Geolocator.Abstractions.Position pos = await Plugin.Geolocator.CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromMilliseconds(3000));

            // A new position object starts with the default coordinates and is overwritten only
            // when a fix arrives.
            _pos = new Plugin.Geolocator.Abstractions.Position();
            _pos.Latitude = 38.4084;
            _pos.Longitude = 27.117862;

            if (pos != null)
            {
                // Caches the fix under "GPS", the key ConstructUI reads when a page is built.
                Xamarin.Forms.Application.Current.Properties["GPS"] = pos;

                _pos.Latitude = pos.Latitude;
                _pos.Longitude = pos.Longitude;
            }
            else
            {
                OnNotify(new NSNotify()
                {
                    Type = enumNotifyType.Info,
                    Data = string.Format(AppLocalization.WARN_LOCATIONNOTRETRIEVED)
                });
            }

            // The radius is truncated to whole kilometres before the server query.
            int iKMval = (int)slider.Value;
            var mktlist = AppVALVIVIO.restServiceManager.GetToGoMarkers(_pos.Latitude, _pos.Longitude, iKMval);

            foreach (NSToGOMarker items in mktlist)
            {
                var plainText = items.Title;
                bool isPlain = true;
                // A non-empty ShortTitle becomes the label and marks the marker as not plain.
                // Otherwise the Title is used and isPlain stays true.
                if (!string.IsNullOrEmpty(items.ShortTitle))
                {
                    plainText = items.ShortTitle;

                    isPlain = false;
                }

                // Only MarkerType 1 has its Title drawn onto the marker image. Other types pass
                // empty text, so only the base image is drawn.
                byte[] imgdata = DependencyService.Get<IPinCreator>().DrawTextOnImage((items.MarkerType == 1 ? items.Title : ""), items.ImageName, isPlain);

                // The stream factory makes a new MemoryStream over the same byte array on each
                // call, so the image can be loaded more than once. Anchor (0.5, 0.8) puts the map
                // point at the horizontal centre, 80% down the image.
                NSToGoMapPin gopin = new NSToGoMapPin()
                {
                    Id = items.Oid,
                    Title = items.Title,
                    Position = new Position(items.Latitude, items.Longitude),
                    Image = ImageSource.FromStream(() => new MemoryStream(imgdata)),
                    Anchor = new Point(0.5, .80f),
                    Type = items.MarkerType,
                    CAT1 = items.Cat1,
                    CAT2 = items.Cat2,
                    CAT3 = items.Cat3,
                    CAT4 = items.Cat4,
                    CAT5 = items.Cat5,
                    ShortTitle = items.ShortTitle
                };

                // Markers go only into the template; RefreshItems decides which become visible.
                _pinstemplate.Add(gopin);
            }
        }

        /// <summary>
        /// Uses reflection to find a public property whose name matches exactly, case-sensitive,
        /// and returns its value as a string. Convert.ToString turns a null value into an empty
        /// string, and an unknown name also gives an empty string.
        /// </summary>
        private string GetFilterPropertyValue(string fieldName, NSToGoMapPin data)
        {
            foreach (PropertyInfo item in typeof(NSToGoMapPin).GetProperties())
                if (item.Name == fieldName)
                    return Convert.ToString(item.GetValue(data));

            return "";
        }
        private bool IsFilterProper(string fieldName, string value, NSToGoMapPin data)
        {
            // An empty field name, an empty value or "-" means no filter, so every pin passes. For
            // example, Filter1 "-" keeps all pins, while Filter2 "A" keeps only pins whose CAT2 is
            // "A".
            if (string.IsNullOrEmpty(fieldName) || string.IsNullOrEmpty(value) || value == "-")
                return true;

            return GetFilterPropertyValue(fieldName, data) == value;
        }

        /// <summary>
        /// This method is async void, so callers continue before the pins are loaded. The loading
        /// dialog is disposed when the using block ends.
        /// </summary>
        private async void RefreshItems()
        {
            using (IProgressDialog prgb = UserDialogs.Instance.Loading())
            {
                prgb.Title = AppLocalization.LBL_LOADING;
                prgb.Show();
                

                // Clearing before the download keeps markers from an earlier radius out of the new
                // result.
                _pinstemplate.Clear();

                try
                {
                    // Exceptions from geolocation or the marker download are caught below and
                    // reported. Code inside the queued main-thread action runs later and is
                    // outside this try.
                    await PopulateList();

                    Xamarin.Forms.Device.BeginInvokeOnMainThread(new Action(() =>
                    {
                        // The radius is read again on the main thread, where the circle and region
                        // are built.
                        int iKMval = (int)slider.Value;

                        _pins.Clear();
                        _circles.Clear();
                        _routes.Clear();
                       
                        // The "2GOF" filter applies to one refresh only. It is set to null after
                        // use, so the next refresh shows every pin. All five category checks must
                        // pass for a pin to be kept.
                        if (Xamarin.Forms.Application.Current.Properties["2GOF"] != null)
                        {
                            MDOFilterTemp fs = Xamarin.Forms.Application.Current.Properties["2GOF"] as MDOFilterTemp;

                            foreach (NSToGoMapPin gm in _pinstemplate)
                            {
                                if (IsFilterProper("CAT1", fs.Filter1, gm) &&
                                    IsFilterProper("CAT2", fs.Filter2, gm) &&
                                    IsFilterProper("CAT3", fs.Filter3, gm) &&
                                    IsFilterProper("CAT4", fs.Filter4, gm) &&
                                    IsFilterProper("CAT5", fs.Filter5, gm))
                                    _pins.Add(gm);
                            }

                            Xamarin.Forms.Application.Current.Properties["2GOF"] = null;
                        }
                        else
                        {
                            foreach (TKCustomMapPin gm in _pinstemplate)
                            {
                                _pins.Add(gm);
                            }
                        }

                        
                        // The slider value is in kilometres and TKCircle takes metres, so 5 km
                        // becomes 5000.
                        _circles.Add(new TKCircle()
                        {
                            Center = new Position(_pos.Latitude, _pos.Longitude),
                            Radius = iKMval * 1000,
                            Color = Color.FromRgba(242, 144, 105, 50),
                            StrokeColor = Color.FromRgba(242, 144, 105, 100),
                            StrokeWidth = 3
                        });

                        // The same collections are assigned again on each refresh, including after
                        // BtKMUpdate_Clicked set them to null.
                        map.Pins = _pins;
                        map.Circles = _circles;

                        // The view radius is 95% of the search radius. For example, 10 km gives a
                        // 9.5 km span, fitted around the drawn circle.
                        mapSpan = MapSpan.FromCenterAndRadius(new Position(_pos.Latitude, _pos.Longitude), 
                                                                Distance.FromKilometers(iKMval * .95));

                        OnNotify(new NSNotify()
                        {
                            Type = enumNotifyType.Info,
                            Data = string.Format(AppLocalization.MSG_RECORDFNDCNT, _pins.Count)
                        });
                    }));

                }
                catch (Exception ex)
                {
                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.Error,
                        Data = string.Format("{0} - {1}", AppLocalization.LBL_ERRWHLPOP, ex.Message)
                    });
                }

                // A full collection is forced after every refresh, whether it succeeded or failed.
                GC.Collect(GC.MaxGeneration);
            }
        }

        enum enumRouteFilterType
        {
            Abroad = 0,
            InRoute = 1
        }

        /// <summary>
        /// Passes the calculated route distance and travel time to the info page.
        /// </summary>
        private void Map_RouteCalculationFinished(object sender, TKGenericEventArgs<TKRoute> e)
        {
            pinInfoPage.RefreshDistanceText(e.Value.Distance, e.Value.TravelTime);
        }
        private void Map_RouteCalculationFailed(object sender, TKGenericEventArgs<TKRouteCalculationError> e)
        {
            pinInfoPage.DistanceTextFailed();
        }

        /// <summary>
        /// Opens the slide menu first, then replaces any earlier route with one from _pos to the
        /// pin and loads the pin's details.
        /// </summary>
        private async void Map_PinSelected(object sender, TKGenericEventArgs<TKCustomMapPin> e)
        {
            if (pinInfoPage == null)
                pinInfoPage = new pgPinInfo();

            ShowMenuAction?.Invoke();

            // The cast relies on the pins being NSToGoMapPin instances, which PopulateList
            // creates.
            NSToGoMapPin pinInfo = e.Value as NSToGoMapPin;

            // When "LGT" holds a position, it becomes the route source instead of the last GPS or
            // default point.
            Plugin.Geolocator.Abstractions.Position pos = Xamarin.Forms.Application.Current.Properties["LGT"] as Plugin.Geolocator.Abstractions.Position;

            if (pos != null)
            {
                _pos.Latitude = pos.Latitude;
                _pos.Longitude = pos.Longitude;
            }

            pinInfoPage.DistanceTextCalculating();
            // Only one route is kept, so a new selection replaces the previous one.
            _routes.Clear();
            _routes.Add(new TKRoute
            {
                Source = new Position(_pos.Latitude, _pos.Longitude),
                Destination = pinInfo.Position,
                Color = Color.Red,
                LineWidth = 4,
                TravelMode = TKRouteTravelMode.Driving
            });

            map.Routes = _routes;


            // Waits for the info page to load the pin, then clears the map's selection.
            await pinInfoPage.GetPin(pinInfo, map);

            map.SelectedPin = null;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Resets "2GOVISIT" to an empty string each time the page appears.
            Xamarin.Forms.Application.Current.Properties["2GOVISIT"] = "";

            // These subscriptions pair with the removals in OnDisappearing, so each appearance
            // attaches one more set of handlers.
            slider.ValueChanged += Slider_ValueChanged;
            btKMUpdate.Clicked += BtKMUpdate_Clicked;
            map.PinSelected += Map_PinSelected;
            map.RouteCalculationFailed += Map_RouteCalculationFailed;
            map.RouteCalculationFinished += Map_RouteCalculationFinished;
            map.MapReady += Map_MapReady;

            // A pending filter empties the displayed pins, which forces the reload below.
            if (Xamarin.Forms.Application.Current.Properties["2GOF"] != null)
            {
                _pins.Clear();

            }


            // A reload runs only when nothing is shown, so pins from an earlier load stay when
            // returning from other pages.
            if (_pins != null && _pins.Count == 0)
            {
                RefreshItems();
            }

            // Looks for the "2GOP" pin by Id among the displayed pins, selects it, runs the
            // selection handler and zooms to 1 km. When a reload has just started, _pins is still
            // empty at this point, so nothing matches and the key stays set for the next
            // appearance.
            if (Xamarin.Forms.Application.Current.Properties["2GOP"] != null)
            {
                foreach (TKCustomMapPin pin in _pins)
                {

                    if (pin.Id == (Xamarin.Forms.Application.Current.Properties["2GOP"] as TKCustomMapPin).Id)
                    {
                        // Setting null before the pin makes the assignment a change even if this
                        // pin was already selected.
                        map.SelectedPin = null;
                        map.SelectedPin = pin;
                        Map_PinSelected(map, new TKGenericEventArgs<TKCustomMapPin>(pin));
                        Xamarin.Forms.Application.Current.Properties["2GOP"] = null;

                        mapSpan = MapSpan.FromCenterAndRadius(pin.Position, Distance.FromKilometers(1));
                        break;
                    }
                }
            }

            // A pending sync only triggers a warning. The automatic sync below is considered only
            // when no sync is needed.
            if (AppVALVIVIO.CheckSyncIsNeeded())
            {
                OnNotify(new NSNotify()
                {
                    Type = enumNotifyType.Warning,
                    Data = AppLocalization.WARN_UPDATEDATA
                });
            }
            else
            {
                if (_fromvisit) //Önce İskele ziyaretleri sonra aktif olarak Eşleme geçilmesi durumunda STACK e IN şeklinde SYNC operasyonu çalıştırılabiliyordu.
                {
                    _fromvisit = false;
                    // "P0801" picks the automatic sync mode. An empty value or "01" does nothing,
                    // "02" opens ppSyncGet, "03" opens ppSyncSend and "04" opens ppSyncAll; any
                    // other value opens nothing.
                    string _prmsync = teltaRia.Core.Helpers.ParamHelper.GetStringParameterValue("P0801");

                    if (!string.IsNullOrEmpty(_prmsync) && _prmsync != "01")
                    {
                        // Unsent data blocks the automatic sync, and the user is warned instead.
                        if (AppVALVIVIO.odService.IsAvailableUnsentMDOData())
                        {
                            (Xamarin.Forms.Application.Current as NSApplication).OnNotify(new NSNotify()
                            {
                                Data = "Gönderilmeyen veriler mevcut! Otomatik Eşleme iptal edildi!",
                                Type = enumNotifyType.Warning
                            });
                        }
                        else
                        {
                            // Service availability is checked inside the main-thread action, just
                            // before the popup is pushed.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                                {

                                    if (_prmsync == "02")
                                    {
                                        Navigation.PushPopupAsync(new ppSyncGet(), false);
                                    }
                                    else if (_prmsync == "03")
                                    {
                                        Navigation.PushPopupAsync(new ppSyncSend(false), false);
                                    }
                                    else if (_prmsync == "04")
                                    {
                                        Navigation.PushPopupAsync(new ppSyncAll(true), false);
                                    }


                                }
                            });
                        }
                    }
                }
            }

        }
        void Map_MapReady(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Discards the map control and builds a new one centred on _pos at 95% of the new radius.
        /// The handlers move from the old control to the new one, then RefreshItems reloads the
        /// markers.
        /// </summary>
        void BtKMUpdate_Clicked(object sender, EventArgs e)
        {
            _pins.Clear();
            _circles.Clear();

            // The map's parent is the overlay created in ConstructUI, and the new control goes
            // back into the same container.
            AbsoluteLayout alOverlay = map.Parent as AbsoluteLayout;
            alOverlay.Children.Remove(map);

            map.PinSelected -= Map_PinSelected;
            map.RouteCalculationFailed -= Map_RouteCalculationFailed;
            map.RouteCalculationFinished -= Map_RouteCalculationFinished;

            map = null;

            int iKMval = (int)slider.Value;


            map = new NSMapControl(MapSpan.FromCenterAndRadius(
                                        new Position(_pos.Latitude, _pos.Longitude),
                                        TK.CustomMap.Distance.FromKilometers(iKMval * .95)))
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
            map.SetBinding(NSMapControl.MapRegionProperty, "mapSpan");
            AbsoluteLayout.SetLayoutBounds(map, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(map, AbsoluteLayoutFlags.All);
            // Inserting at index 0 keeps the slider frame drawn above the new map.
            alOverlay.Children.Insert(0, map);

            // Pins and circles stay null until RefreshItems assigns the rebuilt collections.
            map.Pins = null;
            map.Circles = null;

            RefreshItems();
        }

        /// <summary>
        /// Detaches handlers from the current map control, which may be a replacement built by
        /// BtKMUpdate_Clicked.
        /// </summary>
        protected override void OnDisappearing()
        {
            slider.ValueChanged -= Slider_ValueChanged;

            btKMUpdate.Clicked -= BtKMUpdate_Clicked;
            map.PinSelected -= Map_PinSelected;
            map.RouteCalculationFailed -= Map_RouteCalculationFailed;
            map.RouteCalculationFinished -= Map_RouteCalculationFinished;
            map.MapReady -= Map_MapReady;

            base.OnDisappearing();
        }

        /// <summary>
        /// Forwards notifications to the application. The cast requires Application.Current to be
        /// an NSApplication.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            ((mobileNSCoreLib.NSApplication)Xamarin.Forms.Application.Current).OnNotify(data);
        }

        public void RefreshPage()
        {
        }
    }

}
