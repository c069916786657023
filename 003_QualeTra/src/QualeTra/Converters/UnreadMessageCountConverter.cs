using System;
using System.Globalization;
using Xamarin.Forms;

namespace QualeTra.Converters
{
    // The number of unread messages -> the badge's text.
    public class UnreadMessageCountConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int count = value is int ? (int)value : 0;
            return count > 99 ? "99+" : count.ToString(culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
