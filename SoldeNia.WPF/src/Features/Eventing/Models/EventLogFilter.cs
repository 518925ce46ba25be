/*
 * The events log's filter rules, which EventsVM applies to the logged events; kept apart from the
 * view model so that they need no WPF type.
 */
namespace SoldeNia.WPF.Features.Eventing.Models;

public static class EventLogFilter
{
    /// <summary>
    /// The log narrowed by the search terms (in the event name or category), then to the checked
    /// severities, then to the checked event names; a filter with nothing checked keeps all.
    /// </summary>
    public static IEnumerable<EventRecord> Filter(IEnumerable<EventRecord> loggedEvents, string searchTerms, ICollection<int> severities, ICollection<string> eventNames)
    {
        if (!string.IsNullOrEmpty(searchTerms))
        {
            loggedEvents = loggedEvents.Where(e => e.EventName.Contains(searchTerms) || e.Category.Contains(searchTerms));
        }

        if (severities.Count > 0)
        {
            loggedEvents = loggedEvents.Where(e => severities.Contains((int)e.Severity));
        }

        if (eventNames.Count > 0)
        {
            loggedEvents = loggedEvents.Where(e => eventNames.Contains(e.EventName));
        }

        return loggedEvents;
    }
}
