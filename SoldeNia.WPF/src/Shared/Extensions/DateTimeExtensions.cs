/*
 * Small DateTime helpers for copying, truncating to the day, month start or second, detecting the
 * maximum value, and invariant formatting; each returns a new value and leaves its input
 * unchanged.
 */
using System;
using System.Globalization;

namespace SoldeNia.WPF.Shared.Extensions;

public static class DateTimeExtensions
{
    public static DateTime Copy(this DateTime d)
    {
        // Rebuilding from fields drops precision below a millisecond but keeps Kind.
        return new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second, d.Millisecond, d.Kind);
    }

    public static DateTime FirstOfMonth(this DateTime d)
    {
        // Subtracts one day fewer than the day number, e.g. day 17 at 10:30 minus 16 days gives
        // day 1 at 10:30; the time of day is kept.
        return d - TimeSpan.FromDays(d.Day - 1);
    }

    public static bool IsMax(this DateTime dt)
    {
        try
        {
            return dt.Equals(DateTime.MaxValue);
        }
        catch
        {
            // The fallback treats any date in the maximum year as the maximum.
            return dt.Year == DateTime.MaxValue.Year;
        }
    }

    public static bool IsMax(this DateTimeOffset dto)
    {
        try
        {
            return dto.Equals(DateTimeOffset.MaxValue);
        }
        catch
        {
            return dto.Year == DateTime.MaxValue.Year;
        }
    }

    public static DateTime Midnight(this DateTime d)
    {
        // Kind becomes Unspecified, and the time is cut to 00:00:00.
        return new DateTime(d.Year, d.Month, d.Day);
    }


    public static string RestFormat(this DateTime d)
    {
        // Uses whole seconds with no zone or offset; invariant culture keeps digits and separators
        // the same on every machine.
        return d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    }

    public static bool SameDayAs(this DateTime d, DateTime d2)
    {
        return d.Year == d2.Year && d.Month == d2.Month && d.Day == d2.Day;
    }

    public static DateTime TrimMilliseconds(this DateTime dt)
    {
        // Unlike Copy, this also resets Kind to Unspecified.
        return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, 0);
    }
}
