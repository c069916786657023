// Stand-in for mobileNSCoreLib (the maker's core library, not served): the library's date picker; callers bind DatePicker.DateProperty.
using Xamarin.Forms;

namespace mobileNSCoreLib.UI
{
    public class NullableDatePicker : DatePicker
    {
    }
}
