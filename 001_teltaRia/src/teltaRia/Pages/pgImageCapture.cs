using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Resx;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    // Takes a photo (camera or gallery) and hands it back as a new point photo.
    public class pgImageCapture : PopupPage
    {
        private Action<NSNewPointPhotoData> _onCaptured;

        public pgImageCapture(Action<NSNewPointPhotoData> onCaptured)
        {
            _onCaptured = onCaptured;

            Button btnCamera = new Button { Text = AppLocalization.LBL_CAMERA.ToUpper(), Command = new Command(async () => { await Capture(true); }) };
            Button btnGallery = new Button { Text = AppLocalization.LBL_GALLERY.ToUpper(), Command = new Command(async () => { await Capture(false); }) };
            Button btnCancel = new Button { Text = AppLocalization.BTN_CANCEL.ToUpper(), Command = new Command(async () => { await PopupNavigation.Instance.PopAsync(); }) };

            Content = new StackLayout
            {
                Margin = new Thickness(30, 30, 30, 30),
                Padding = new Thickness(20, 30, 20, 20),
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.Center,
                Children = { new Label { Text = AppLocalization.LBL_PHOTOS.ToUpper() }, btnCamera, btnGallery, btnCancel }
            };
        }

        private async Task Capture(bool fromCamera)
        {
            await CrossMedia.Current.Initialize();

            MediaFile file = null;
            if (fromCamera)
            {
                if (CrossMedia.Current.IsCameraAvailable && CrossMedia.Current.IsTakePhotoSupported)
                {
                    file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                    {
                        Directory = "DalberaNorthstar",
                        PhotoSize = PhotoSize.Medium,
                        Name = Guid.NewGuid().ToString() + ".jpg"
                    });
                }
            }
            else if (CrossMedia.Current.IsPickPhotoSupported)
            {
                file = await CrossMedia.Current.PickPhotoAsync();
            }

            if (file == null)
            {
                return;
            }

            byte[] photo;
            using (MemoryStream stream = new MemoryStream())
            {
                file.GetStream().CopyTo(stream);
                file.Dispose();
                photo = stream.ToArray();
            }

            byte[] thumbnail = photo;
            IImageResize imageResizerService = DependencyService.Get<IImageResize>();
            if (imageResizerService != null)
            {
                thumbnail = imageResizerService.ResizeImage(photo, 128, 128);
            }

            _onCaptured?.Invoke(new NSNewPointPhotoData
            {
                Photo = Convert.ToBase64String(photo),
                Source = ImageSource.FromStream(() => { return new MemoryStream(thumbnail); })
            });
            await PopupNavigation.Instance.PopAsync();
        }
    }
}
