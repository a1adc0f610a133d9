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
                // The epoch is shifted to local time before adding, so the result has
                // DateTimeKind.Local; 0 gives local midnight of 1970-01-01 as seen in this time
                // zone.
                var local = startTime.ToLocalTime();
                dateTime = local.AddMilliseconds(self);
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
            // This epoch has DateTimeKind.Unspecified and subtraction ignores Kind, so a local
            // DateTime is measured against local midnight, matching FromUnixTime.
            var date = new DateTime(1970, 1, 1);
            var difference = self - date;

            if (difference.TotalSeconds < 0)
            {
                throw new ArgumentOutOfRangeException(InvalidUnixEpochErrorMessage);
            }

            // Sub-millisecond ticks are truncated, e.g. 1.9 ms becomes 1.
            return (long)difference.TotalMilliseconds;
        }
    }
}
