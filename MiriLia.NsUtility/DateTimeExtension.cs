/*
 * Converts between Unix millisecond timestamps, DateTime values and time zones using NodaTime's tz
 * database, with Windows zone lookups for ToUtc. It also adds calendar helpers: day-of-year
 * counts, leap-aware year-to-day spans, rounding to seconds or millisecond periods, tolerant
 * equality, daytime checks, readable period labels and OLE Automation date conversion. Every
 * method is static and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ext = NodaTime;

namespace MiriLia.NsUtility
{
    public static class DateTimeExtension
    {
        public static DateTime UnixTimeStampToDateTime(this long unixTimeStamp, string zoneId = "")
        {

            // The timestamp is read as milliseconds, not seconds.
            Ext.Instant instant = Ext.Instant.FromUnixTimeMilliseconds(unixTimeStamp);

            DateTime dateTime = instant.ToDateTimeUtc();

            // An unknown zoneId falls back to the system zone. With an empty zoneId the UTC
            // DateTime is returned as is, with Kind Utc; otherwise the local wall time comes back
            // with Kind Unspecified.
            Ext.DateTimeZone timezone = Ext.DateTimeZoneProviders.Tzdb.GetZoneOrNull(zoneId) ?? Ext.DateTimeZoneProviders.Tzdb.GetSystemDefault();
            if (!string.IsNullOrEmpty(zoneId))
            {
                Ext.ZonedDateTime zonedTimestamp = new Ext.ZonedDateTime(instant, timezone);
                dateTime = zonedTimestamp.ToDateTimeUnspecified();
            }
            return dateTime;
        }

        public static long DateTimeToUnixTimeStamp(DateTime timestamp, string zoneId)
        {
            Ext.DateTimeZone timezone = Ext.DateTimeZoneProviders.Tzdb.GetZoneOrNull(zoneId) ?? Ext.DateTimeZoneProviders.Tzdb.GetSystemDefault();
            // ToUniversalTime reads Local and Unspecified values as machine-local time; the zone
            // only labels the instant, so ToInstant gives back that same instant and the result
            // does not depend on zoneId.
            Ext.ZonedDateTime toBeConverted = new Ext.ZonedDateTime(Ext.Instant.FromDateTimeUtc(timestamp.ToUniversalTime()), timezone);
            return toBeConverted.ToInstant().ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Maps the tz id to a Windows id and subtracts that zone's offset at src, so 14:00 in a
        /// +02:00 zone gives 12:00. The mapped result keeps src's Kind, while an unmapped or
        /// unknown id returns the same ticks relabelled as Utc.
        /// </summary>
        public static DateTime ToUtc(this DateTime src, string timeZoneId)
        {
            var res = new DateTime(src.Ticks, DateTimeKind.Utc);
            KeyValuePair<string, string> mapValue = Ext.TimeZones.TzdbDateTimeZoneSource.Default.TzdbToWindowsIds.FirstOrDefault(a => a.Key == timeZoneId);
            if (mapValue.Key != null)
            {
                System.TimeZoneInfo.TryFindSystemTimeZoneById(mapValue.Value, out TimeZoneInfo timeZone);
                if (timeZone != null)
                {
                    res = src.Add(-timeZone.GetUtcOffset(src));
                }
            }
            return res;
        }

        public static long DateTimeToUnixTimeStamp(this DateTime timestamp)
        {
            long unixTime = 0;
            BaseLogged Bl = new BaseLogged();
            try
            {
                // Local and Unspecified values are read as machine-local time; any exception is
                // logged and 0 is returned.
                unixTime = new DateTimeOffset(timestamp).ToUnixTimeMilliseconds();
            }
            catch (Exception e)
            {
                Bl.Log.Error(e);
            }
            return unixTime;
        }

        /// <summary>
        /// Returns the epoch shifted by the zone's offset at the epoch, in seconds; an empty zoneId
        /// gives the plain UTC epoch, and the Tzdb indexer throws for an unknown id.
        /// </summary>
        private static DateTime UnixRefTime(string zoneId)
        {
            var refTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var res = refTime;
            if (!string.IsNullOrEmpty(zoneId))
            {
                Ext.IDateTimeZoneProvider tzdb = Ext.DateTimeZoneProviders.Tzdb;
                var localizedTimestamp = new Ext.ZonedDateTime(Ext.Instant.FromDateTimeUtc(refTime), tzdb[zoneId]);
                res = refTime.AddSeconds(localizedTimestamp.Offset.Seconds);
            }
            return res;
        }

        /// <summary>
        /// Only the time of day is compared, inclusively at both ends; when End's time of day is
        /// earlier than Start's, no time passes both checks.
        /// </summary>
        public static bool IsDiurno(DateTime time, IntervalloDateTime giorno)
        {
            return (time.Date + giorno.Start.TimeOfDay <= time) && (time <= time.Date + giorno.End.TimeOfDay);
        }

        /// <summary>
        /// Bcl yields the system's own zone id, while GetLocalTimeZoneId uses Tzdb and so yields a
        /// tz database id.
        /// </summary>
        public static string GetLocalTimeZone()
        {
            Ext.DateTimeZone systemzone = Ext.DateTimeZoneProviders.Bcl.GetSystemDefault();
            return systemzone.ToString();
        }

        public static string GetLocalTimeZoneId()
        {
            Ext.DateTimeZone systemzone = Ext.DateTimeZoneProviders.Tzdb.GetSystemDefault();
            return systemzone.ToString();
        }


        public static string GetPeriodoName(int milliseconds, bool withBracket = true)
        {
            string periodo = string.Empty;
            TimeSpan period = TimeSpan.FromMilliseconds(milliseconds);
            // Days appear from one whole day on, as a possibly fractional TotalDays in the
            // current culture, e.g. 129600000 gives "1.5[d]"; below one second the result is
            // empty.
            if (period.TotalDays >= 1)
            {
                periodo += $"{ period.TotalDays }[d]";
            }
            else if (period.Hours > 0)
            {
                // Hours, minutes and seconds are two-digit fields, so 3723000 gives
                // 01[h]02[m]03[s], or 010203 without brackets; milliseconds are dropped.
                periodo += (period.ToString(@"hh" + (@"\[\h\]")));
            }
            if (period.TotalDays < 1 && period.Minutes > 0)
            {
                periodo += (period.ToString(@"mm" + (@"\[\m\]")));
            }
            // Seconds are still appended after a day count, so 86401000 gives the TotalDays value
            // followed by 01[s].
            if (period.Seconds > 0)
            {
                periodo += (period.ToString(@"ss" + (@"\[\s\]")));
            }
            if (withBracket == false)
            {
                return periodo.Replace("[", string.Empty).Replace("]", string.Empty);
            }
            return periodo;
        }

        public static int DaysOfYear(this DateTime data)
        {
            if (!DateTime.IsLeapYear(data.Year))
            {
                return 365;
            }
            else
            {
                return 366;
            }
        }

        public static DateTime RoundToSecond(this DateTime data)
        {
            // Ticks are divided by 10,000,000 per second and rounded with Math.Round's default
            // to-even rule; the result has Kind Unspecified.
            return DateTime.MinValue + TimeSpan.FromSeconds(Math.Round(data.Ticks / 10000000.0));
        }

        /// <summary>
        /// period is in milliseconds; with period 250, a value of 1.3 s becomes 1.25 s, since 1.3 /
        /// 0.25 = 5.2 rounds to 5.
        /// </summary>
        public static DateTime RoundToMilliSecond(this DateTime data, double period)
        {
            double factoring = TimeSpan.TicksPerMillisecond * period;
            return DateTime.MinValue + TimeSpan.FromTicks(Convert.ToInt64(Math.Round(data.Ticks / factoring) * factoring));
        }

        /// <summary>
        /// Counts 365 days per year plus each Feb 29 the span crosses; from January 10 of a leap
        /// year, numYears 1 gives 366, and negative spans give the matching negative count.
        /// </summary>
        public static int YearsToDays(this DateTime data, int numYears)
        {
            int result = 365 * numYears;
            // Rimuovo un giorno se numYears è negativo e la data iniziale o la data finale sono in un anno bisestile
            if (numYears > 0)
            {
                // The start year's Feb 29 lies ahead of the date only when the date falls before
                // that day.
                if (DateTime.IsLeapYear(data.Year))
                {
                    if (data.Month < 2 || (data.Month == 2 && data.Day < 29))
                    {
                        result++;
                    }
                }
                // The end year's Feb 29 lies within the span only when the date is past February,
                // or is Feb 29 itself.
                if (DateTime.IsLeapYear(data.AddYears(numYears).Year))
                {
                    if (data.Month > 2 || (data.Month == 2 && data.Day == 29))
                    {
                        result++;
                    }
                }
                // Years strictly between the start and end years are counted whole.
                for (int i = 1; i < numYears; i++)
                {
                    if (DateTime.IsLeapYear(data.AddYears(i).Year))
                    {
                        result++;
                    }
                }
            }
            else if (numYears < 0)
            {
                if (DateTime.IsLeapYear(data.Year))
                {
                    if (data.Month > 2 || (data.Month == 2 && data.Day == 29))
                    {
                        result--;
                    }
                }
                if (DateTime.IsLeapYear(data.AddYears(numYears).Year))
                {
                    if (data.Month < 2 || (data.Month == 2 && data.Day < 29))
                    {
                        result--;
                    }
                }
                for (int i = numYears + 1; i <= -1; i++)
                {
                    if (DateTime.IsLeapYear(data.AddYears(i).Year))
                    {
                        result--;
                    }
                }
            }
            return result;
        }

        public static bool IsEqual(this DateTime data, DateTime other, int msTollerance = 0)
        {
            // Inclusive window of msTollerance on each side; 0 demands exact equality.
            return other.AddMilliseconds(-msTollerance) <= data && data <= other.AddMilliseconds(msTollerance);
        }

        public static DateTime FromOADate(double oaDate)
        {
            const double OADATE_MINAS_DAYS = -657435.0;
            const double OADATE_MAXAS_DAYS = 2958466.0;
            if (oaDate < OADATE_MINAS_DAYS || oaDate > OADATE_MAXAS_DAYS)
            {
                throw new ArgumentOutOfRangeException("oaDate", "Value must be between -657435.0 and 2958466.0.");
            }

            // Fractional days become ticks, truncated toward zero, and are added to the fixed
            // base; 1.5 gives 1,296,000,000,000 ticks after it.
            long num = (long)(oaDate * TimeSpan.TicksPerDay);
            return new DateTime(num + 599264352000000000, DateTimeKind.Unspecified);
        }
    }
}
