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
            Match m = Regex.Match(line, "([^,]*),(?:(.*))?$");
            if (m.Success)
            {
                if (DateTime.TryParse(m.Groups[1].Value, out DateTime timestamp))
                {
                    record = new DataLog(timestamp, m.Groups[2].Value);
                }
                else
                {
                    Match m2 = Regex.Match(m.Groups[1].Value, @"(\d\d\d\d-\d\d-\d\d) (\d\d)(\d\d)(\d\d)\.(\d\d\d)");
                    if (m2.Success)
                    {
                        if (DateTime.TryParse($"{m2.Groups[1].Value} {m2.Groups[2].Value}:{m2.Groups[3].Value}:{m2.Groups[4].Value}.{m2.Groups[5].Value}",out DateTime timestamp2))
                        {
                            record = new DataLog(timestamp2, m.Groups[2].Value);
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
            return m.Success;
        }
        public override string ToString()
        {
            return $"{Timestamp},{Data}";
        }
    }
}
