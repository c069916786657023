using System;
using System.Globalization;
using Xamarin.Forms;

namespace QualeTra.Converters
{
    // The number of unread messages -> whether its badge shows.
    public class UnreadMessageVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is int && (int)value > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
