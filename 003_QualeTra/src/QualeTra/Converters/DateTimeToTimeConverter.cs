using System;
using System.Globalization;
using QualeTra.Models;
using Xamarin.Forms;

namespace QualeTra.Converters
{
    // A conversation's last message -> the time it was sent (HH:mm).
    public class DateTimeToTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Message message = value as Message;
            DateTime time;
            if (message == null || !DateTime.TryParse(message.Time, culture, DateTimeStyles.None, out time))
            {
                return "";
            }
            return time.ToString("HH:mm", culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
