using System;
using System.Globalization;
using System.Linq;
using QualeTra.DataHolder;
using QualeTra.Models;
using teltaRia.Core.Converters;
using Xamarin.Forms;

namespace QualeTra.Converters
{
    // A conversation's Oid -> its avatar (Base64Avatar of the conversation in the list), none while it has none.
    public class ConvBase64ToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Conversation conversation = Global.Instance.Conversations.FirstOrDefault(c => c.Oid == value as string);
            if (conversation == null || string.IsNullOrEmpty(conversation.Base64Avatar))
            {
                return null;
            }
            return new Base64ToImageSourceConverter().Convert(conversation.Base64Avatar, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
