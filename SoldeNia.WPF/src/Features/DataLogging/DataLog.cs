/*
 * Holds one timestamped line of logged data and converts it to and from the text form
 * "timestamp,data". TryParse splits a line at its first comma and reads the timestamp in one of
 * two ways: first as an ordinary culture-dependent date, then as the compact "yyyy-MM-dd
 * HHmmss.fff" form that DataLoggingService writes.
 */
using System;
using System.Text.RegularExpressions;

namespace SoldeNia.WPF.Features.DataLogging
{
    public class DataLog
    {
        public DataLog(DateTimeOffset timestamp, string data)
        {
            Timestamp = timestamp;
            Data = data;
        }
        public string Data { get; }
        public DateTimeOffset Timestamp { get; }
        public static bool TryParse(string line, out DataLog record)
        {
            // Group 1 is the text before the first comma and group 2 is the rest of the line. A
            // line with no comma fails, and a line ending at the comma gives empty data.
            Match match = Regex.Match(line, "([^,]*),(?:(.*))?$");
            if (match.Success)
            {
                // The parsed DateTime converts implicitly to the DateTimeOffset the constructor
                // takes.
                if (DateTime.TryParse(match.Groups[1].Value, out DateTime timestamp))
                {
                    record = new DataLog(timestamp, match.Groups[2].Value);
                }
                else
                {
                    // The compact form has no colons in the time, so it is rebuilt before parsing,
                    // for example "134502.123" becomes "13:45:02.123".
                    Match compactMatch = Regex.Match(match.Groups[1].Value, @"(\d\d\d\d-\d\d-\d\d) (\d\d)(\d\d)(\d\d)\.(\d\d\d)");
                    if (compactMatch.Success)
                    {
                        if (DateTime.TryParse($"{compactMatch.Groups[1].Value} {compactMatch.Groups[2].Value}:{compactMatch.Groups[3].Value}:{compactMatch.Groups[4].Value}.{compactMatch.Groups[5].Value}",out DateTime compactTimestamp))
                        {
                            record = new DataLog(compactTimestamp, match.Groups[2].Value);
                        }
                        else
                        {
                            record = null;
                            return false;
                        }
                    }
                    else
                    {
                        record = null;
                        return false;
                    }
                }
            }
            else
            {
                record = null;
            }
            // Only the regex-failure path and the two success paths reach here, so match.Success
            // is the right result for each of them.
            return match.Success;
        }
        public override string ToString()
        {
            return $"{Timestamp},{Data}";
        }
    }
}
