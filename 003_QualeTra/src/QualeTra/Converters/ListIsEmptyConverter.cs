using System;
using System.Globalization;
using System.Collections;
using Xamarin.Forms;

namespace QualeTra.Converters
{
    // A list -> true when it has no items.
    public class ListIsEmptyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IEnumerable list = value as IEnumerable;
            return list == null || !list.GetEnumerator().MoveNext();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
