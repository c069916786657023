/*
 * Contract for reading the current culture and switching the locale to another culture.
 */
using System.Globalization;

namespace UsingResxLocalization
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
        void SetLocale(CultureInfo ci);
    }
}
