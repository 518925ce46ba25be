/*
 * Supplies the event categories a new project starts with. If a file exists at SavedDefaultsPath,
 * its JSON is read back into categories. Otherwise six built-in categories are built in code, each
 * with a fixed list of named events made through CreateEvent.
 */
using System.IO;
using System.Text.Json;

namespace SoldeNia.WPF.Features.Eventing.Models;

public static class InspectionEventDefaults
{
    /// <summary>The per-user file where EventsService.SaveEventsAsInstanceDefaults keeps the categories new projects start with.</summary>
    public static string SavedDefaultsPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoldeNia", "ReviewStudio", "EventDefaults.json");

    public static IReadOnlyList<InspectionEventCategory> Create()
    {
        // The saved file replaces the built-ins entirely, with nothing merged. A JSON null gives
        // an empty list. A malformed file makes Deserialize throw, and Create does not catch it.
        if (File.Exists(SavedDefaultsPath))
        {
            // Events are rebuilt through InspectionEvent's JsonConstructor, so the saved name,
            // severity, fields and takeStill values carry over.
            return JsonSerializer.Deserialize<List<InspectionEventCategory>>(File.ReadAllText(SavedDefaultsPath)) ?? [];
        }

        // Each call builds fresh category and event objects, so a caller can change the returned
        // lists without affecting later calls.
        return new[]
        {
            new InspectionEventCategory
            {
                // Only events in this first category get a nonzero severity, from 1 to 3; every
                // other built-in event keeps severity 0.
                Name = "Anomaly / Issue",
                Icon = "ExclamationTriangle",
                InspectionEvents = new List<InspectionEvent>
                {
                    CreateEvent("Corrosion", severity: 1),
                    CreateEvent("Debris - Soft Rope / Metallic", severity: 1),
                    CreateEvent("Excessive Movement", severity: 2),
                    CreateEvent("Crack or Fracture", severity: 3),
                    CreateEvent("Marine Growth / Biofouling", severity: 1),
                    CreateEvent("Bare Metal", severity: 2),
                    CreateEvent("Leak / Fluid Release", severity: 3),
                    CreateEvent("Through-Wall Defect", severity: 3),
                    CreateEvent("General Damage", severity: 2)
                }
            },

            new InspectionEventCategory
            {
                Name = "Object Identified",
                Icon = "CubeThick",
                InspectionEvents = new List<InspectionEvent>
                {
                    CreateEvent("Anode"),
                    CreateEvent("Clamp"),
                    CreateEvent("Pipe / Cable"),
                    CreateEvent("Mattress"),
                    CreateEvent("Guidepost"),
                    CreateEvent("Valve"),
                    CreateEvent("Caisson Section"),
                    CreateEvent("Obstacle / Crossing"),
                    CreateEvent("Pump / Asset Visible")
                }
            },

            new InspectionEventCategory
            {
                Name = "Environment",
                Icon = "Waves",
                InspectionEvents = new List<InspectionEvent>
                {
                    CreateEvent("Marine Life Present"),
                    CreateEvent("Current Shift or Drift"),
                    CreateEvent("Sediment Disturbed"),
                    CreateEvent("Biofouling")
                }
            },

            new InspectionEventCategory
            {
                Name = "Camera",
                Icon = "CameraPath",
                InspectionEvents = new List<InspectionEvent>
                {
                    CreateEvent("Low Visibility / Poor Lighting"),
                    CreateEvent("Obscured Target"),
                    CreateEvent("Bubble Interference")
                }
            },

            new InspectionEventCategory
            {
                Name = "Action / Phase Marker",
                Icon = "PlusSquare",
                InspectionEvents = new List<InspectionEvent>
                {
                    CreateEvent("Start Survey"),
                    CreateEvent("End Survey"),
                    CreateEvent("Enter Cage"),
                    CreateEvent("Exit Cage"),
                    CreateEvent("Start Laying"),
                    CreateEvent("Stop Laying"),
                    CreateEvent("Pre-Cleaning"),
                    CreateEvent("Post-Cleaning"),
                    CreateEvent("Take CP Reading"),
                    CreateEvent("Lay Speed Change"),
                    CreateEvent("Termination"),
                    CreateEvent("Recovery")
                }
            },

            new InspectionEventCategory
            {
                Name = "Operator Note",
                Icon = "Pencil",
                InspectionEvents = new List<InspectionEvent>
                {
                    CreateEvent("Follow-Up Needed"),
                    CreateEvent("Site Marker"),
                    CreateEvent("General Observation"),
                    CreateEvent("Change of Shift / Handover"),
                    CreateEvent("Training Note"),
                    CreateEvent("+Enter Comment (freeform text)")
                }
            }
        };
    }

    /// <summary>
    /// The defaults are severity 0 and takeStill true. When no field names are passed, the event
    /// gets an empty field array, and every built-in event is made that way.
    /// </summary>
    private static InspectionEvent CreateEvent(string name, int severity = 0, bool takeStill = true, params string[] fields)
    {
        return new InspectionEvent(name, severity, fields, takeStill);
    }
}
