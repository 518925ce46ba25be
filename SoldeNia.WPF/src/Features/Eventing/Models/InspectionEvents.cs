/*
 * Defines an event type that can be logged (name, severity, extra field names, still-image flag)
 * and the named categories with icons that group these types. TryParse builds an event from one
 * comma-separated line.
 */
using System.Collections.Generic;

namespace SoldeNia.WPF.Features.Eventing.Models;

public class InspectionEvent
{
    public IEnumerable<string> Fields { get; }

    public string Name { get; }

    /// <summary>
    /// Constructors that take no takeStill argument keep this initializer, so events made through
    /// them request a still.
    /// </summary>
    public bool TakeStill { get; init; } = true;

    public int Severity { get; }

    public InspectionEvent(string name, IEnumerable<string> fields)
        : this(name, 0, fields)
    { }

    public InspectionEvent(string name, int severity, IEnumerable<string> fields)
    {
        Name = name;
        Severity = severity;
        Fields = fields;
    }

    [System.Text.Json.Serialization.JsonConstructor]
    public InspectionEvent(string name, int severity, IEnumerable<string> fields, bool takeStill) : this(name, severity, fields)
    {
        this.TakeStill = takeStill;
    }

    public static bool TryParse(string str, out InspectionEvent? evt)
    {
        evt = null;
        if (string.IsNullOrEmpty(str))
            return false;

        try
        {
            var splits = str.Split(',');
            // For example, "Anode" gives severity 0 and no fields, and "Crack,3" gives severity 3
            // and no fields.
            if (splits.Length == 1)
            {
                evt = new InspectionEvent(splits[0], Enumerable.Empty<string>());
                return true;
            }
            else if (splits.Length == 2 && int.TryParse(splits[1], out var severity))
            {
                evt = new InspectionEvent(splits[0], severity, Enumerable.Empty<string>());
                return true;
            }

            // Reached with three or more parts, or with two parts where the second is not a
            // number. A numeric second part becomes the severity and the rest become fields. So
            // "Crack,3,Depth,Width" gives severity 3 with fields Depth and Width, while
            // "Crack,Depth" gives severity 0 with field Depth.
            var fields = new List<string>();
            if (int.TryParse(splits[1], out var fieldSeverity))
            {
                for (var i = 2; i < splits.Length; i++)
                {
                    fields.Add(splits[i]);
                }
                evt = new InspectionEvent(splits[0], fieldSeverity, fields);
            }
            else
            {
                for (var i = 1; i < splits.Length; i++)
                {
                    fields.Add(splits[i]);
                }
                evt = new InspectionEvent(splits[0], fields);
            }
            return true;
        }
        catch { }
        return false;
    }
}

public class InspectionEventCategory
{
    public string Icon { get; init; } = string.Empty;

    public List<InspectionEvent> InspectionEvents { get; init; } = new();

    public string Name { get; init; } = string.Empty;
}
