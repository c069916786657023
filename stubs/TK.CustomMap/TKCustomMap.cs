// Stand-in for TK.CustomMap (not served): the map view as state (region, pins, circles, routes, selected pin); no tiles.
// Route calculation is a plain stand-in: a straight line, its haversine length, and its time at a fixed 50 km/h.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using TK.CustomMap.Models;
using TK.CustomMap.Overlays;
using Xamarin.Forms;

namespace TK.CustomMap
{
    public class TKGenericEventArgs<T> : EventArgs
    {
        public TKGenericEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }

    public class TKCustomMap : View
    {
        public static readonly BindableProperty MapRegionProperty = BindableProperty.Create(nameof(MapRegion), typeof(MapSpan), typeof(TKCustomMap), null, BindingMode.TwoWay);
        public static readonly BindableProperty PinsProperty = BindableProperty.Create(nameof(Pins), typeof(IEnumerable<TKCustomMapPin>), typeof(TKCustomMap), null);
        public static readonly BindableProperty CirclesProperty = BindableProperty.Create(nameof(Circles), typeof(IEnumerable<TKCircle>), typeof(TKCustomMap), null);
        public static readonly BindableProperty RoutesProperty = BindableProperty.Create(nameof(Routes), typeof(IEnumerable<TKRoute>), typeof(TKCustomMap), null, BindingMode.OneWay, (b, o, n) => ((TKCustomMap)b).RoutesChanged((IEnumerable<TKRoute>)o, (IEnumerable<TKRoute>)n));
        public static readonly BindableProperty SelectedPinProperty = BindableProperty.Create(nameof(SelectedPin), typeof(TKCustomMapPin), typeof(TKCustomMap), null, BindingMode.TwoWay);

        readonly HashSet<TKRoute> calculated = new HashSet<TKRoute>();

        public event EventHandler MapReady;
        public event EventHandler<TKGenericEventArgs<TKCustomMapPin>> PinSelected;
        public event EventHandler<TKGenericEventArgs<TKRoute>> RouteCalculationFinished;
        public event EventHandler<TKGenericEventArgs<TKRouteCalculationError>> RouteCalculationFailed;

        public TKCustomMap()
        {
        }

        public TKCustomMap(MapSpan region)
        {
            MapRegion = region;
        }

        public MapSpan MapRegion
        {
            get { return (MapSpan)GetValue(MapRegionProperty); }
            set { SetValue(MapRegionProperty, value); }
        }

        public IEnumerable<TKCustomMapPin> Pins
        {
            get { return (IEnumerable<TKCustomMapPin>)GetValue(PinsProperty); }
            set { SetValue(PinsProperty, value); }
        }

        public IEnumerable<TKCircle> Circles
        {
            get { return (IEnumerable<TKCircle>)GetValue(CirclesProperty); }
            set { SetValue(CirclesProperty, value); }
        }

        public IEnumerable<TKRoute> Routes
        {
            get { return (IEnumerable<TKRoute>)GetValue(RoutesProperty); }
            set { SetValue(RoutesProperty, value); }
        }

        public TKCustomMapPin SelectedPin
        {
            get { return (TKCustomMapPin)GetValue(SelectedPinProperty); }
            set { SetValue(SelectedPinProperty, value); }
        }

        public bool IsShowingUser { get; set; }

        public bool IsClusteringEnabled { get; set; }

        public bool IsRegionChangeAnimated { get; set; }

        // The phone's side: the map finished loading.
        public void SendMapReady()
        {
            MapReady?.Invoke(this, EventArgs.Empty);
        }

        // The phone's side: the person tapped a pin.
        public void SendPinSelected(TKCustomMapPin pin)
        {
            SelectedPin = pin;
            PinSelected?.Invoke(this, new TKGenericEventArgs<TKCustomMapPin>(pin));
        }

        void RoutesChanged(IEnumerable<TKRoute> oldValue, IEnumerable<TKRoute> newValue)
        {
            if (oldValue is INotifyCollectionChanged)
            {
                ((INotifyCollectionChanged)oldValue).CollectionChanged -= RouteCollectionChanged;
            }
            if (newValue is INotifyCollectionChanged)
            {
                ((INotifyCollectionChanged)newValue).CollectionChanged += RouteCollectionChanged;
            }
            CalculateRoutes();
        }

        void RouteCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CalculateRoutes();
        }

        void CalculateRoutes()
        {
            IEnumerable<TKRoute> routes = Routes;
            List<TKRoute> current = routes == null ? new List<TKRoute>() : routes.Where(r => r != null).ToList();
            calculated.IntersectWith(current);
            foreach (TKRoute route in current.Where(r => !calculated.Contains(r)))
            {
                calculated.Add(route);
                Device.BeginInvokeOnMainThread(() => Calculate(route));
            }
        }

        void Calculate(TKRoute route)
        {
            if (!IsValid(route.Source) || !IsValid(route.Destination))
            {
                RouteCalculationFailed?.Invoke(this, new TKGenericEventArgs<TKRouteCalculationError>(new TKRouteCalculationError(route, "Invalid position")));
                return;
            }
            route.Distance = route.Source.MetersTo(route.Destination);
            route.TravelTime = route.Distance / (50 / 3.6);
            RouteCalculationFinished?.Invoke(this, new TKGenericEventArgs<TKRoute>(route));
        }

        static bool IsValid(Position position)
        {
            return Math.Abs(position.Latitude) <= 90 && Math.Abs(position.Longitude) <= 180;
        }
    }

    public class TKCustomMapPin : BindableObject
    {
        public Guid Id { get; } = Guid.NewGuid();

        public string Title { get; set; }

        public Position Position { get; set; }

        public ImageSource Image { get; set; }

        public Point Anchor { get; set; }
    }
}
