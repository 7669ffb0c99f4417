/*
 * Shifts local times by a shared tick offset held in syncStamp, and trims times to the start or
 * end of their day. A syncStamp of zero leaves times unchanged.
 */
using System;

namespace Core
{
    public static class SyncDate
    {
        public static long syncStamp;

        public static DateTime Sync(DateTime date)
        {
            if (syncStamp != 0L)
            {
                return date.AddTicks(syncStamp);
            }
            return date;
        }

        /// <summary>
        /// Drops the time of day: 14:30 becomes 00:00:00, or 23:59:59 with endofday, with no
        /// milliseconds and with Kind set to Unspecified.
        /// </summary>
        public static DateTime Short(DateTime date, bool endofday)
        {
            if (endofday)
            {
                return new DateTime(date.Year, date.Month, date.Day, 23, 59, 59, DateTimeKind.Unspecified);
            }

            return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, DateTimeKind.Unspecified);
        }
        public static DateTime SyncNow()
        {
            return Sync(DateTime.Now);
        }
    }
}
