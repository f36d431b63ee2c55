// Stand-in for nopCommerce (the host): the date/time helper of Nop.Services.Helpers, on the machine's local time zone.

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        /// <summary>Converts a date and time of the given kind into the user's time zone.</summary>
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);

        /// <summary>Converts a date and time of a time zone into UTC.</summary>
        DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);

        /// <summary>Gets the user's time zone: the one signed-in admin uses the machine's local time zone.</summary>
        Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
    }

    public class DateTimeHelper : IDateTimeHelper
    {
        public virtual async Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
        {
            dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);
            var userTimeZone = await GetCurrentTimeZoneAsync();

            if (sourceDateTimeKind == DateTimeKind.Local && TimeZoneInfo.Local.IsInvalidTime(dt))
                return dt;

            return TimeZoneInfo.ConvertTime(dt, userTimeZone);
        }

        public virtual DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone)
        {
            ArgumentNullException.ThrowIfNull(sourceTimeZone);

            if (dt.Kind == DateTimeKind.Utc)
                return dt;

            //the source zone decides, not the kind the value carries
            var unspecified = DateTime.SpecifyKind(dt, DateTimeKind.Unspecified);
            if (sourceTimeZone.IsInvalidTime(unspecified))
                return dt;

            return TimeZoneInfo.ConvertTimeToUtc(unspecified, sourceTimeZone);
        }

        public virtual Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(TimeZoneInfo.Local);
    }
}
