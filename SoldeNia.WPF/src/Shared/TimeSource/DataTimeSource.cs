using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.DefinedData;

namespace SoldeNia.WPF.Shared.TimeSource;

/// <summary>
/// Recognises date/time format
/// </summary>
public class DataTimeSource : ITimeSourceService
{
    private TimeSpan dateTimeOffset = TimeSpan.Zero;
    private TimeSpan dateTimeUtcOffset = TimeSpan.Zero;

    [JsonConstructor]
    public DataTimeSource() { }

    public DataTimeSource(IDataDefinitionParsingService parser)
    {
        if (parser == null)
        {
            throw new ArgumentNullException($"{nameof(DataTimeSource)}: The provided parsing service was null.");
        }

        parser.DataDefined += Parser_DataDefined;
    }

    public SoldeNia.WPF.Infrastructure.Communication.ISenderReceiver<CommunicationData>? DataSource { get; set; }

    public event EventHandler<DateTime>? DateTimeMatched;

    public DateTimeOffset Now()
    {
        return DateTimeOffset.Now + dateTimeOffset;
    }

    public override string ToString()
    {
        return "Time from data inputs";
    }

    public DateTime UtcNow()
    {
        return DateTime.UtcNow + dateTimeUtcOffset;
    }

    private void Parser_DataDefined(object? sender, Dictionary<string, string?> e)
    {
        long maxUnixSeconds = 253402300799; // 9999-12-31 23:59:59
        var dateTimeString = string.Empty;
        var unixTime = 0L;

        if (e.ContainsKey("TimestampMillis")
            && !string.IsNullOrEmpty(e["TimestampMillis"])
            && long.TryParse(e["TimestampMillis"], out unixTime))
        {
            
        }
        else if (e.ContainsKey("Timestamp")
            && !string.IsNullOrEmpty(e["Timestamp"])
            && long.TryParse(e["Timestamp"], out unixTime))
        {
            
        }
        else if (e.ContainsKey("DateTime"))
        {
            dateTimeString = e["DateTime"] ?? string.Empty;
        }
        else if (e.ContainsKey("Date") && e.ContainsKey("Time"))
        {
            dateTimeString = e["Date"] + " " + e["Time"];
        }
        else
        {
            return;
        }

        // The first source that sends a time is the one the clock follows.
        DataSource ??= sender as SoldeNia.WPF.Infrastructure.Communication.ISenderReceiver<CommunicationData>;
        if (sender != DataSource)
        {
            return;
        }

        if (unixTime < maxUnixSeconds)
        {
            unixTime = unixTime * 1000;
        }

        var newTimeFound = false;
        DateTime time;

        if (unixTime != 0)
        {
            time = DateTimeOffset.FromUnixTimeMilliseconds(unixTime).DateTime;
            newTimeFound = true;
        }
        // A data time without a zone is UTC, as the HHmmss path takes it.
        else if (DateTime.TryParse(dateTimeString, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time))
        {
            newTimeFound = true;
        }
        else
        {
            // No standard DateTime parser recognised the string. Fall back to a plain
            // HHmmss[.cc] pattern and build a full DateTime from it, anchored on the
            // current UTC date of this source; six digits that are no time of day are no time.
            var match = Regex.Match(dateTimeString, @"(\d\d)(\d\d)(\d\d)(?:\.(\d\d))?");
            if (match.Success && int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) < 24
                && int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) < 60
                && int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) < 60)
            {
                var utcDate = UtcNow();
                time = match.Groups[4].Success
                    ? new DateTime(utcDate.Year, utcDate.Month, utcDate.Day,
                        int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                        int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
                        int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture),
                        int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture) * 10)
                    : new DateTime(utcDate.Year, utcDate.Month, utcDate.Day,
                        int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                        int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
                        int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture));

                // HHmmss strings carry no day/month context, so the derived DateTime might
                // resolve to yesterday or tomorrow relative to the current UTC day:
                //
                //   - More than 12h ahead of UtcNow      -> wrap to yesterday
                //   - More than 12h behind UtcNow        -> wrap to tomorrow
                var diff = time - DateTime.UtcNow;
                if (diff > TimeSpan.FromHours(12))
                {
                    time -= TimeSpan.FromDays(1);
                }
                if (diff < -TimeSpan.FromHours(12))
                {
                    time += TimeSpan.FromDays(1);
                }
                newTimeFound = true;
            }
        }

        if (newTimeFound)
        {
            // time is UTC wall-clock time, so it is compared with UTC now.
            dateTimeOffset = time - DateTime.UtcNow;
            dateTimeUtcOffset = time - DateTime.UtcNow;
            DateTimeMatched?.Invoke(sender, time);
        }
    }
}
