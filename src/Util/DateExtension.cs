/*
 * Converts between DateTime values and seconds since the Unix epoch.
 */
using System;

namespace Syranex.Sdk.Util
{
    public static class DateExtension
    {
        public static double ToUnixTimestamp(this DateTime dateTime)
        {
            // DateTime subtraction ignores Kind, so a local time is measured as if it were UTC;
            // for example, 1970-01-02 00:00 gives 86400.
            var timeSpan = (dateTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            return timeSpan.TotalSeconds;
        }

        public static DateTime ConvertUnixtimeToDatetime(double unixtime)
        {
            // The epoch built here has Kind Unspecified, so the returned value has that Kind as
            // well; for example, 86400 gives 1970-01-02 00:00.
            var sTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);

            sTime = sTime.AddSeconds(unixtime);

            return sTime;

        }
    }
}
