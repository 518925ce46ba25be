/*
 * Holds project information: five editable custom detail entries and six core fields. Each core
 * setter, only when the value really changes, writes the new text into LastNotification under that
 * field's "${...}" placeholder key and raises Notify with the whole dictionary. A listener
 * therefore always receives the current values of every core field, not just the one that changed.
 */
using SoldeNia.WPF.Infrastructure.Overlays;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldeNia.WPF.Features.ProjectDetails
{
    public partial class ProjectDetails : ObservableObject, IOverlayNotifier
    {
        /// <summary>
        /// This property is init-only, so an object initializer can replace the five default
        /// entries, each of which starts with an empty value.
        /// </summary>
        public ProjectDetail[] CustomDetails { get; init; } =
        [
            new ProjectDetail
            {
                Label = "Dive / Operation ID",
                Value = string.Empty,
                PlaceholderText = "Optional reference for this dive or operation"
            },
            new ProjectDetail
            {
                Label = "Asset / Structure",
                Value = string.Empty,
                PlaceholderText = "Platform, pipeline, or structure being inspected"
            },
            new ProjectDetail
            {
                Label = "System",
                Value = string.Empty,
                PlaceholderText = "Subsystem or component (if applicable)"
            },
            new ProjectDetail
            {
                Label = "Inspection Type",
                Value = string.Empty,
                PlaceholderText = "e.g. General Visual, Detailed, NDT"
            },
            new ProjectDetail
            {
                Label = "Operator",
                Value = string.Empty,
                PlaceholderText = "Person responsible for review or inspection"
            }
        ];

        /// <summary>
        /// Every raise passes the same LastNotification instance, so subscribers see a live
        /// dictionary that later setter calls keep modifying.
        /// </summary>
        public event EventHandler<Dictionary<string, string>> Notify;
        /// <summary>
        /// All keys start empty; "${Date}" stays empty until Date is first assigned, even though
        /// Date itself holds DateTime's default value.
        /// </summary>
        public Dictionary<string, string> LastNotification { get; } = new()
        {
            { "${Client}", string.Empty },
            { "${Date}", string.Empty },
            { "${Location}", string.Empty },
            { "${Name}", string.Empty },
            { "${Notes}", string.Empty },
            { "${Vessel}", string.Empty }
        };
        public string Client
        {
            // The `field` keyword refers to the compiler-generated backing store that SetProperty
            // updates.
            get => field;

            set
            {
                // SetProperty returns false for an equal value, so assigning "A" twice updates the
                // dictionary and raises Notify only once.
                if (SetProperty(ref field, value))
                {
                    LastNotification["${Client}"] = value;
                    Notify?.Invoke(this, LastNotification);
                }
            }
        } = string.Empty;

        public DateTime Date
        {
            get => field;

            set
            {
                if (SetProperty(ref field, value))
                {
                    // The date is formatted with the current culture's default DateTime.ToString
                    // format.
                    LastNotification["${Date}"] = value.ToString();
                    Notify?.Invoke(this, LastNotification);
                }
            }
        }

        public string Location
        {
            get => field;

            set
            {
                if (SetProperty(ref field, value))
                {
                    LastNotification["${Location}"] = value;
                    Notify?.Invoke(this, LastNotification);
                }
            }
        } = string.Empty;

        public string Name
        {
            get => field;

            set
            {
                if (SetProperty(ref field, value))
                {
                    LastNotification["${Name}"] = value;
                    Notify?.Invoke(this, LastNotification);
                }
            }
        } = string.Empty;

        public string Notes
        {
            get => field;

            set
            {
                if (SetProperty(ref field, value))
                {
                    LastNotification["${Notes}"] = value;
                    Notify?.Invoke(this, LastNotification);
                }
            }
        } = string.Empty;

        public string Vessel
        {
            get => field;

            set
            {
                if (SetProperty(ref field, value))
                {
                    LastNotification["${Vessel}"] = value;
                    Notify?.Invoke(this, LastNotification);
                }
            }
        } = string.Empty;
    }
}
