using System;
using System.IO;
using Xamarin.Forms;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;

namespace teltaRia.Pages.ToGO
{
    // The card of a map pin (person or point): its picture, title, distance, categories and reports.
    public class pgToGoCardInfo : ContentPage, mobileNSCoreLib.Paging.INSPage
    {
        NSToGoMapPin pin;

        public pgToGoCardInfo(NSToGoMapPin pin)
        {
            this.pin = pin;
            Title = pin.ShortTitle ?? pin.Title;

            var layout = new StackLayout { Padding = new Thickness(10), Spacing = 6 };
            if (pin.AvatarByte != null)
            {
                byte[] data = pin.AvatarByte;
                layout.Children.Add(new Image { Source = ImageSource.FromStream(() => new MemoryStream(data)), HeightRequest = 120, WidthRequest = 120, HorizontalOptions = LayoutOptions.Center });
            }
            else if (!string.IsNullOrEmpty(pin.AvatarBase64))
            {
                string data64 = pin.AvatarBase64;
                layout.Children.Add(new Image { Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(data64))), HeightRequest = 120, WidthRequest = 120, HorizontalOptions = LayoutOptions.Center });
            }
            layout.Children.Add(new Label { Text = pin.Title, FontAttributes = FontAttributes.Bold, FontSize = 16 });
            if (!string.IsNullOrEmpty(pin.DistanceStr))
                layout.Children.Add(new Label { Text = pin.DistanceStr });
            foreach (string cat in new[] { pin.CAT1, pin.CAT2, pin.CAT3, pin.CAT4, pin.CAT5 })
            {
                if (!string.IsNullOrEmpty(cat))
                    layout.Children.Add(new Label { Text = cat });
            }
            // the point's (or person's) reports from the back office
            layout.Children.Add(new pgtoGoReports(pin));
            Content = new ScrollView { Content = layout };
        }

        public void OnNotify(NSNotify data)
        {
            (Application.Current as NSApplication).OnNotify(data);
        }

        public void RefreshPage()
        {
        }
    }
}
