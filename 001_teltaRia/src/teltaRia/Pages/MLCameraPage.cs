using System;
using System.Collections.Generic;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public class MLCameraPage : ContentPage
    {
        public class PhotoResultEventArgs : EventArgs
        {
            public bool Success { get; set; }
            public List<string> ImagePathsAll { get; set; } = new List<string>();
        }

        public event Action<PhotoResultEventArgs> OnPhotoResult;

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            MediaFile photo = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions { Directory = "MDO", Name = Guid.NewGuid().ToString() + ".jpg" });
            PhotoResultEventArgs result = new PhotoResultEventArgs { Success = photo != null };
            if (photo != null)
            {
                result.ImagePathsAll.Add(photo.Path);
            }
            OnPhotoResult?.Invoke(result);
        }
    }
}
