/*
 * One-way binding converter that turns a base64 string into an image source. A null value gives no
 * image, and ConvertBack always returns null.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using System.IO;

namespace teltaRia.Core.Converters
{
    public class Base64ToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            var source = System.Convert.ToString(value);
            // The base64 text is decoded inside the stream factory, so bad input fails when the
            // image loads, not during Convert.
            return ImageSource.FromStream(() =>
            {
                var stream = new MemoryStream(System.Convert.FromBase64String(source));
                return stream;
            });
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }



    }
}
