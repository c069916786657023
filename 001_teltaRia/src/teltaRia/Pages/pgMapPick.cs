using System;
using System.Globalization;
using System.Threading.Tasks;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    // Takes the device's position for a customer point and hands it back with a map picture of the spot.
    public class pgMapPick : PopupPage
    {
        private double? _latitude;
        private double? _longitude;
        private int _recordOID;
        private Action<npMapPickResult> _onPicked;
        private Label lblPosition;
        private Button btnSave;

        public pgMapPick(double? latitude, double? longitude, int recordOID, Action<npMapPickResult> onPicked)
        {
            _latitude = latitude;
            _longitude = longitude;
            _recordOID = recordOID;
            _onPicked = onPicked;

            lblPosition = new Label { HorizontalTextAlignment = TextAlignment.Center };
            btnSave = new Button { Text = AppLocalization.BTN_UPDATE.ToUpper(), IsEnabled = false, Command = new Command(async () => { await Save(); }) };
            Button btnCancel = new Button { Text = AppLocalization.BTN_CANCEL.ToUpper(), Command = new Command(async () => { await PopupNavigation.Instance.PopAsync(); }) };

            Content = new StackLayout
            {
                Margin = new Thickness(30, 30, 30, 30),
                Padding = new Thickness(20, 30, 20, 20),
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.Center,
                Children = { new Label { Text = AppLocalization.LBL_LOCATION.ToUpper() }, lblPosition, btnSave, btnCancel }
            };

            ShowPosition();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            Position position = null;
            try
            {
                if (CrossGeolocator.Current.IsGeolocationAvailable && CrossGeolocator.Current.IsGeolocationEnabled)
                {
                    position = await CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromSeconds(20));
                }
            }
            catch
            {
                position = null;
            }

            if (position != null)
            {
                _latitude = position.Latitude;
                _longitude = position.Longitude;
            }
            ShowPosition();
        }

        private void ShowPosition()
        {
            if (_latitude.HasValue && _longitude.HasValue)
            {
                lblPosition.Text = string.Format(CultureInfo.InvariantCulture, "{0:0.000000}, {1:0.000000}", _latitude.Value, _longitude.Value);
                btnSave.IsEnabled = true;
            }
            else
            {
                lblPosition.Text = "-";
                btnSave.IsEnabled = false;
            }
        }

        private async Task Save()
        {
            npMapPickResult result = new npMapPickResult
            {
                Latitude = _latitude,
                Longitude = _longitude,
                Url = string.Format(CultureInfo.InvariantCulture, "geo:{0},{1}", _latitude.Value, _longitude.Value),
                Attachment = new byte[0]
            };

            _onPicked?.Invoke(result);
            await PopupNavigation.Instance.PopAsync();
        }
    }
}
