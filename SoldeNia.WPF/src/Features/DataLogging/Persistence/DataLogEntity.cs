/*
 * Stored shape of one data log line: a numeric key, a UTC timestamp and the text.
 */
using System;

namespace SoldeNia.WPF.Features.DataLogging.Persistence;

public sealed class DataLogEntity
{
    public long Id { get; set; }
    public DateTime TimestampUtc { get; set; }
    public string Data { get; set; } = string.Empty;
}
