/*
 * Holds one operation log line of timestamp, service, description and data, which ToString writes
 * as comma-separated text and TryParse reads back.
 */
using System;
using System.Text.RegularExpressions;

namespace SoldeNia.WPF.Features.Eventing.Models;

public class OperationRecord
{
    public string ProjectPlanItem { get; set; } = string.Empty;

    public OperationRecord(DateTimeOffset timestamp, string service, string description, string data)
    {
        Timestamp = timestamp;
        Service = service;
        Description = description;
        Data = data;
    }

    public string Data { get; }

    public string Description { get; set; }

    public string Service { get; set; }

    public DateTimeOffset Timestamp { get; }

    public static bool TryParse(string line, out OperationRecord? record)
    {
        // At least one comma is needed. With T a timestamp text, "T,a" matches with Service and
        // Description empty and Data "a", and "T,a,b,c,d" keeps only "c" as Data.
        var match = Regex.Match(line, @"([^,]*),(?:([^,]*),)?(?:([^,]*),)?(?:([^,]*))?")!;
        if (match.Success)
        {
            // A match whose first part is not a timestamp still returns false, with a null record.
            if (DateTimeOffset.TryParse(match.Groups[1].Value, out var timestamp))
                record = new OperationRecord(timestamp, match.Groups[2].Value, match.Groups[3].Value, match.Groups[4].Value);
            else
            {
                record = null;
                return false;
            }
        }
        else
            record = null;

        return match.Success;
    }

    public override string ToString() => $"{Timestamp},{Service},{Description},{Data}";
}
