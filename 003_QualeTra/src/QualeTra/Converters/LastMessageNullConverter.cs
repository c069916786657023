using System;
using System.Globalization;
using QualeTra.Models;
using Xamarin.Forms;

namespace QualeTra.Converters
{
    // A conversation's last message -> the line shown under its name (none yet: empty).
    public class LastMessageNullConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Message message = value as Message;
            if (message == null)
            {
                return "";
            }
            if (message.MessageType != null && message.MessageType.EndsWith("ImageMessage"))
            {
                return "Fotoğraf";
            }
            return message.MessageType != null && message.MessageType.EndsWith("FileMessage") ? message.FileName : message.TextMessage;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
