// Stand-in for mobileNSCoreLib (the maker's core library, not served): rounding and calendar helpers.
using System;

namespace mobileNSCoreLib.Utils.Helpers
{
    public static class FunctionHelper
    {
        /// <summary>Rounds to the given number of decimals, halves away from zero (as amounts are rounded on paper).</summary>
        public static double Round(double value, int decimals)
        {
            if (decimals < 0)
            {
                decimals = 0;
            }
            if (decimals > 15)
            {
                decimals = 15;
            }
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        }

        public static DateTime StartOfMonth(DateTime date)
        {
            return new DateTime(date.Year, date.Month, 1);
        }

        public static DateTime EndOfMonth(DateTime date)
        {
            return StartOfMonth(date).AddMonths(1).AddDays(-1);
        }

        public static DateTime StartOfWeek(DateTime date, DayOfWeek startOfWeek)
        {
            int diff = (7 + (date.DayOfWeek - startOfWeek)) % 7;
            return date.Date.AddDays(-diff);
        }
    }
}
