using System;
using System.Globalization;

namespace ALNEVIO.RSProduction.Utils.Time
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The culture of the current language, for dates and times shown to the user.
        /// </summary>
        public static CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;

        /// <summary>
        /// A number of seconds as [d.]hh:mm:ss.
        /// </summary>
        public static string FormatTimeSpan(this double seconds)
        {
            var span = TimeSpan.FromSeconds(seconds);
            return span.ToString(span.TotalDays >= 1 ? @"d\.hh\:mm\:ss" : @"hh\:mm\:ss", Culture);
        }
    }
}
