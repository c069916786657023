/*
 * Shows the current customer's location on a map and lets the user navigate there, relocate it, or
 * save a newly captured GPS position. ConstructUI builds the map and a hidden loading overlay.
 * OnAppearing starts GetLocation on every appearance. GetLocation runs on a background task and
 * posts all UI changes back to the main thread. Coordinates come from the customer record first,
 * then from the ECurrAccLocation table, and finally from a live GPS fix. The button flags make
 * sure each toolbar item is added only once, and _isresetlocation marks a relocation so saving
 * clears the old coordinates first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

using Xamarin.Forms;


using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;

using TK.CustomMap;
using TK.CustomMap.Models;
using TK.CustomMap.Overlays;
using Position = TK.CustomMap.Position;



using ZXing.Mobile;

using Acr.UserDialogs;

using mobileNSCoreLib;
using teltaRia.Core.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Objects;
using teltaRia.Core.Helpers;
using teltaRia.Core.Utils;
using mobileNSCoreLib.Controls;

namespace teltaRia.Pages
{
    public class ppCurrAccLocation : NSPage
    {
        private NSMapControl map;
        private StackLayout stackind;
        private ActivityIndicator indicator;
        /// <summary>
        /// Taken from Application.Current.Properties["CST"] in ConstructUI, which therefore must
        /// run before GetLocation uses it.
        /// </summary>
        private NSCurrAcc currAcc;

        /// <summary>
        /// These flags guard against adding the same toolbar item again when GetLocation runs
        /// repeatedly, since OnAppearing calls it each time the page shows.
        /// </summary>
        private bool _isnavbuttonok = false;
        private bool _issavebuttonok = false;
        private bool _isresetbuttonok = false;
        /// <summary>
        /// Set when the user chooses to relocate; it makes GetLocation remove the reset button and
        /// makes saving wipe the stored coordinates before adding the new ones.
        /// </summary>
        private bool _isresetlocation = false;

        private ToolbarItem _resetbutton;
        private ToolbarItem _savebutton;
        /// <summary>
        /// Public so it can be set from outside the page; when true on appearing, the customer's
        /// coordinates are cleared and a relocation starts.
        /// </summary>
        public bool isDone = false;

        /// <summary>
        /// The last GPS fix; held in a field so the save button uses the position current at tap
        /// time.
        /// </summary>
        Plugin.Geolocator.Abstractions.Position pos;

        public override void ConstructUI()
        {       
            Icon = null;

            currAcc = Application.Current.Properties["CST"] as NSCurrAcc;

            this.Title = teltaRia.Resx.AppLocalization.LBL_LOCATION + "-" + currAcc.Name;
            
            // The last known device position, if stored, centres the initial map; without one the
            // map starts at 0,0.
            Plugin.Geolocator.Abstractions.Position posp = Application.Current.Properties["GPS"] as Plugin.Geolocator.Abstractions.Position;

            double ltd = posp != null ? posp.Latitude : 0;
            double lgd = posp != null ? posp.Longitude : 0;

           
            map = new NSMapControl(MapSpan.FromCenterAndRadius(new Position(ltd, lgd), Distance.FromKilometers(9.5)))
            {
                IsShowingUser = true,
                HeightRequest = 100,
                WidthRequest = 960,
                IsRegionChangeAnimated = true
            };

            map.RouteCalculationFailed += Map_RouteCalculationFailed;
            map.RouteCalculationFinished += Map_RouteCalculationFinished;

            indicator = new ActivityIndicator()
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false
            };

            // A translucent overlay holding the activity indicator, hidden by default.
            stackind = new StackLayout()
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 10),
                Children = { indicator }
            };
            // Proportional bounds of (1,1,1,1) with all flags make both the map and the overlay
            // fill the AbsoluteLayout. The overlay is added after the map, so it draws on top.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(map, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(map, AbsoluteLayoutFlags.All);

            var _stackContainer = new StackLayout()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.MainColor,
                Spacing = 0,
                Children =
                {
                    new AbsoluteLayout(){VerticalOptions=LayoutOptions.FillAndExpand,HorizontalOptions=LayoutOptions.FillAndExpand,
                        Children =
                        {
                            map,
                            stackind
                        }
                    }
                }
            };

            this.Content = _stackContainer;
            // The base call comes after Content is set.
            base.ConstructUI();
        }

        void GetLocation()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {

                    double latitude = 0;
                    double longitude = 0;
                    bool _hasLocation = false;
                    // A stored latitude of 0 counts as no location, even when longitude is set.
                    if (currAcc.Latitude != null && currAcc.Longitude != null)
                    {
                        if (currAcc.Latitude != 0)
                        {
                            latitude = currAcc.Latitude.Value;
                            longitude = currAcc.Longitude.Value;
                            _hasLocation = true;
                        }
                    }
                    bool _coordisnew = false;
                    if (!_hasLocation)
                    {
                        using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select Latitude, Longitude from ECurrAccLocation where CurrAcc = {0}", currAcc.OID)))
                        {
                            // Only the first stored row is used, and _coordisnew records that the
                            // position came from this table rather than from the customer record.
                            if (query.Read())

                            {
                                _coordisnew = true;
                                _hasLocation = true;
                                latitude = query.GetValueDouble(0).Value;
                                longitude = query.GetValueDouble(1).Value;
                                              
                            }
                        }
                    }
                  
                    

                    if (_hasLocation)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (!_isnavbuttonok)
                            {
                                _isnavbuttonok = true;
                                // The navigation item passes the negated P1160 parameter as the
                                // last argument to the platform navigation service.
                                ToolbarItems.Add(new ToolbarItem("", null, () =>
                                {
                                    DependencyService.Get<INavigationApp>().Open(latitude, longitude, currAcc.Name, !ParamHelper.GetBoolParameterValue("P1160"));

                                }, 0, 0)
                                {
                                    Text = teltaRia.Resx.AppLocalization.BTN_NAVIGATION.ToUpper(),
                                    Priority = 1,
                                    Order = ToolbarItemOrder.Secondary
                                });
                            }
                            // The shared pin list is cleared before adding, so the map shows a
                            // single pin for the customer.
                            pins.Clear();
                            pins.Add(new TKCustomMapPin
                            {
                                Position = new Position(latitude, longitude),
                                Title = (Application.Current.Properties["CST"] as NSCurrAcc).Name
                            });
                            map.Pins = pins;

                            map.MapRegion = MapSpan.FromCenterAndRadius(new Position(latitude, longitude), Distance.FromKilometers(2.85));

                            // Relocation is offered for positions from ECurrAccLocation, or for
                            // any stored position when parameter P0541 is on.
                            if (_coordisnew || ParamHelper.GetBoolParameterValue("P0541"))
                            {
                                if (!_isresetbuttonok)
                                {
                                    _isresetbuttonok = true;

                                    _resetbutton = new ToolbarItem("", null, () =>
                                    {
                                        // With P2396 on, relocation goes through pgSkipReason;
                                        // otherwise the in-memory coordinates are cleared and
                                        // GetLocation runs again. On that rerun the customer
                                        // fields no longer supply a position, so only the
                                        // ECurrAccLocation table or a new GPS fix can.
                                        if (ParamHelper.GetBoolParameterValue("P2396"))
                                        {
                                            Navigation.PushAsync(new pgSkipReason(true, this));
                                        }
                                        else
                                        {
                                            currAcc.Latitude = null;
                                            currAcc.Longitude = null;
                                            _isresetlocation = true;
                                            GetLocation();
                                        }                                                
                                    }, 0, 0)
                                    {
                                        Text = teltaRia.Resx.AppLocalization.BTN_RELOCATE.ToUpper(),
                                        Priority = 1,
                                        Order = ToolbarItemOrder.Secondary
                                    };

                                    ToolbarItems.Add(_resetbutton);
                                }
                            }
                        });
                    }
                    else
                    {                       
                        using (var _userdlgidx = UserDialogs.Instance.Loading(null, null, null, true))
                        {
                            _userdlgidx.Title = teltaRia.Resx.AppLocalization.MSG_GETTINGLOCATIONWAIT;
                            _userdlgidx.Show();

                            // Blocks this background task for up to 8 seconds waiting for a fix
                            // while the loading dialog is shown; the using block dismisses the
                            // dialog afterwards.
                            pos = CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromMilliseconds(8000)).Result;

                            if (pos != null)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    pins.Clear();
                                    pins.Add(new TKCustomMapPin
                                    {
                                        Position = new Position(pos.Latitude, pos.Longitude),
                                        Title = (Application.Current.Properties["CST"] as NSCurrAcc).Name
                                    });
                                    map.Pins = pins;
                                    map.MapRegion = MapSpan.FromCenterAndRadius(new Position(pos.Latitude, pos.Longitude), Distance.FromKilometers(2.85));

                                    // The save button is not offered when the "VDSRD" property is
                                    // "Y".
                                    if (Convert.ToString(Application.Current.Properties["VDSRD"]) != "Y")
                                    {
                                        if (!_issavebuttonok)
                                        {
                                            // During a relocation the reset button is taken off so
                                            // only the save action remains.
                                            if (_isresetlocation && _resetbutton != null)
                                            {
                                                ToolbarItems.Remove(_resetbutton);
                                            }

                                            _issavebuttonok = true;

                                            _savebutton = new ToolbarItem("", null, () =>
                                            {                                          
                                                // When relocating, the old coordinates are cleared
                                                // in CurrAcc and every ECurrAccLocation row for this
                                                // customer is deleted before the new position is
                                                // added.
                                                if (_isresetlocation)
                                                {
                                                    using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand(string.Format("update CurrAcc set Latitude = null, Longitude = null where OID = {0}", currAcc.OID)))
                                                    {
                                                        cmd.Execute();
                                                        cmd.ClearParamaters();
                                                    }
                                                    using (IDbCommand cmd = AppVALVIVIO.dbService.database.CreateCommand(string.Format("delete from ECurrAccLocation where CurrAcc = {0}", currAcc.OID)))
                                                    {
                                                        cmd.Execute();
                                                        cmd.ClearParamaters();
                                                    }
                                                }                                            
                                                
                                                AppVALVIVIO.odService.AddCurrAccLocation(currAcc, pos.Latitude, pos.Longitude);
                                                
                                                // Returns to the previous page once the position is
                                                // stored.
                                                Navigation.PopAsync();

                                            }, 0, 0)
                                            {
                                                Text = teltaRia.Resx.AppLocalization.BTN_SAVE.ToUpper(),
                                                Priority = 1,
                                                Order = ToolbarItemOrder.Secondary
                                            };

                                            ToolbarItems.Add(_savebutton);
                                        }
                                    }
                                    
                                   
                                });
                            }
                            else
                            {
                                this.OnNotify(new NSNotify()
                                {
                                    Data = teltaRia.Resx.AppLocalization.WARN_LOCATIONNOTRETRIEVED,
                                    Type = enumNotifyType.WARN
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.OnNotify(new NSNotify()
                    {
                        Data = teltaRia.Resx.AppLocalization.WARN_ERRORONLOCATION + " " + ex.Message,
                        Type = enumNotifyType.ERROR
                    });
                }

            });
        }
        
        /// <summary>
        /// Shared by both pin-setting paths in GetLocation.
        /// </summary>
        private List<TKCustomMapPin> pins = new List<TKCustomMapPin>();

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Clearing the coordinates here makes the GetLocation call below skip the customer
            // record and run in relocation mode.
            if (isDone)
            {
                currAcc.Latitude = null;
                currAcc.Longitude = null;
                _isresetlocation = true;
            }
            GetLocation();
        }

        private void Map_RouteCalculationFinished(object sender, TKGenericEventArgs<TKRoute> e)
        {
            
        }

        private void Map_RouteCalculationFailed(object sender, TKGenericEventArgs<TKRouteCalculationError> e)
        {
            
        }
    }
}
