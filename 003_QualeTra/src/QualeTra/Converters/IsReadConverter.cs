using System;
using System.Globalization;
using System.Linq;
using QualeTra.Models;
using QualeTra.ViewModels;
using Xamarin.Forms;

namespace QualeTra.Converters
{
    // A message's MessageID -> true when everyone it was sent to has read it (of the open conversation).
    public class IsReadConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Message message = ChatPageViewModel.Instance.ChatMessages.FirstOrDefault(m => m.MessageID == value as string);
            return message != null && message.isRead;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
