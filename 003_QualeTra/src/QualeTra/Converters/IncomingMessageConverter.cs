using System;
using System.Globalization;
using QualeTra.DataHolder;
using Xamarin.Forms;

namespace QualeTra.Converters
{
    // A message's SenderID -> true when someone else sent it.
    public class IncomingMessageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value as string != Global.Instance.CurrentAccount.Oid.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
