/*
 * Event severity levels. NotApplicable is the zero value and therefore the default.
 */
namespace SoldeNia.WPF.Features.Eventing.Models;

public enum Severity
{
    NotApplicable,
    Low,
    Medium,
    High,
}
