/*
 * Converts between Unix time in whole seconds and DateTime, both counted from the UTC epoch.
 * ToUnixTime rounds fractional seconds and ignores the argument's Kind.
 */
using System;
namespace Belveza.Security
{
    public static class Extensions
    {
        public static DateTime FromUnixTime(this Int64 unixTime)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(unixTime);
        }

        public static Int64 ToUnixTime(this DateTime date)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return Convert.ToInt64((date - epoch).TotalSeconds);
        }
    }
}
