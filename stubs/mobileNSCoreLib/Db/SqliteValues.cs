// Stand-in for mobileNSCoreLib (the maker's core library, not served): how values are stored in SQLite and read back:
// text for strings, dates as "yyyy-MM-dd HH:mm:ss.fff" (DbType.Date: "yyyy-MM-dd"), booleans as 0/1, numbers as INTEGER/REAL, null as NULL.
using System;
using System.Globalization;

namespace mobileNSCoreLib.Db
{
    internal static class SqliteValues
    {
        private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private const string DateFormat = "yyyy-MM-dd";

        private static readonly string[] ReadFormats = new[]
        {
            "yyyy-MM-dd HH:mm:ss.fff",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm",
            "yyyy-MM-dd",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm",
        };

        public static object ToDbValue(DbType type, object value)
        {
            if (value == null || value is DBNull)
            {
                return DBNull.Value;
            }
            switch (type)
            {
                case DbType.Int32:
                case DbType.TypeInteger32:
                    return ToDbInteger(value);
                case DbType.Number:
                    if (value is double || value is float || value is decimal)
                    {
                        return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    }
                    return ToDbInteger(value);
                case DbType.Double:
                case DbType.Decimal:
                case DbType.Real:
                    return ToDbReal(value);
                case DbType.Boolean:
                case DbType.TypeBoolean:
                case DbType.Bool:
                    return ToBool(value).Value ? 1L : 0L;
                case DbType.DateTime:
                    return ToDbDate(value, DateTimeFormat);
                case DbType.Date:
                    return ToDbDate(value, DateFormat);
                default:
                    if (value is DateTime)
                    {
                        return ((DateTime)value).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                    }
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public static string ToStringValue(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int? ToInt32(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            if (value is long)
            {
                return (int)(long)value;
            }
            if (value is double)
            {
                return (int)(double)value;
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            if (text.Length == 0)
            {
                return null;
            }
            int number;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            bool flag;
            if (bool.TryParse(text, out flag))
            {
                return flag ? 1 : 0;
            }
            return (int)double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static double? ToDouble(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            if (value is double)
            {
                return (double)value;
            }
            if (value is long)
            {
                return (long)value;
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            if (text.Length == 0)
            {
                return null;
            }
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static bool? ToBool(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            if (value is bool)
            {
                return (bool)value;
            }
            if (value is string)
            {
                string text = ((string)value).Trim();
                if (text.Length == 0)
                {
                    return null;
                }
                bool flag;
                if (bool.TryParse(text, out flag))
                {
                    return flag;
                }
                return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) != 0;
            }
            return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
        }

        public static DateTime? ToDateTime(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            if (value is DateTime)
            {
                return (DateTime)value;
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            if (text.Length == 0)
            {
                return null;
            }
            DateTime date;
            if (DateTime.TryParseExact(text, ReadFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            return DateTime.Parse(text, CultureInfo.InvariantCulture);
        }

        private static object ToDbInteger(object value)
        {
            if (value is bool)
            {
                return (bool)value ? 1L : 0L;
            }
            if (value is Enum)
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            if (value is string)
            {
                long number;
                if (long.TryParse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                {
                    return number;
                }
                return value;
            }
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        private static object ToDbReal(object value)
        {
            if (value is string)
            {
                double number;
                if (double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    return number;
                }
                return value;
            }
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        private static object ToDbDate(object value, string format)
        {
            if (value is DateTime)
            {
                return ((DateTime)value).ToString(format, CultureInfo.InvariantCulture);
            }
            if (value is DateTimeOffset)
            {
                return ((DateTimeOffset)value).DateTime.ToString(format, CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
