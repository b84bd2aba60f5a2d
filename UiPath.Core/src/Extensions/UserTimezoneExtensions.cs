using System;

namespace UiPath.Core.Extensions
{
    public static class UserTimezoneExtensions
    {
        /// <summary>
        /// A UTC time in the user's time zone (the "Abp.Timing.TimeZone" setting); unchanged when the
        /// user has none or the zone is not known here.
        /// </summary>
        public static DateTime ToUserTimezone(this DateTime utcTime, string timeZoneId)
        {
            if (string.IsNullOrEmpty(timeZoneId)) return utcTime;
            try
            {
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcTime, DateTimeKind.Utc), TimeZoneInfo.FindSystemTimeZoneById(timeZoneId));
            }
            catch (TimeZoneNotFoundException)
            {
                return utcTime;
            }
        }

        public static DateTime? ToUserTimezone(this DateTime? utcTime, string timeZoneId) => utcTime?.ToUserTimezone(timeZoneId);
    }
}
