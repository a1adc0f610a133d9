using System;

namespace FENRAVO.TranslationAPI.Multipart
{
    /// <summary>
    /// Helper to converts to and from UNIX DateTime (milliseconds)
    /// </summary>
    public static class UnixDateTimeHelper
    {
        /// <summary>
        /// Doesn't make any sense to go into the past.
        /// </summary>
        private const string InvalidUnixEpochErrorMessage = "Unix epoc starts January 1st, 1970";


        /// <summary>
        /// Converts from unix timestamp to DateTime object
        /// </summary>
        public static DateTime FromUnixTime(this long self)
        {
            DateTime dateTime;

            try
            {
                var startTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // The milliseconds are added in UTC, then shifted to local time, so the result has
                // DateTimeKind.Local with the offset in force on that date.
                dateTime = startTime.AddMilliseconds(self).ToLocalTime();
            }
            catch (Exception)
            {
                // Values outside the DateTime range make AddMilliseconds throw; they map to
                // MinValue, which ToUnixTime turns back into 0.
                dateTime = DateTime.MinValue;
            }

            return dateTime;
        }

        /// <summary>
        /// Converts from DateTime to unix timestamp
        /// </summary>
        public static long ToUnixTime(this DateTime self)
        {
            // MinValue is the "no date" marker and is written as 0 rather than rejected as
            // pre-epoch.
            if (self == DateTime.MinValue)
            {
                return 0;
            }
            // Subtraction ignores Kind, so the time is taken to UTC and measured against the UTC
            // epoch, matching FromUnixTime in every time zone.
            var date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var difference = self.ToUniversalTime() - date;

            if (difference.TotalSeconds < 0)
            {
                throw new ArgumentOutOfRangeException(InvalidUnixEpochErrorMessage);
            }

            // Sub-millisecond ticks are truncated, e.g. 1.9 ms becomes 1.
            return (long)difference.TotalMilliseconds;
        }
    }
}
