/*
 * Parses incoming text against a header and a format, exposing the latest match, with synchronous
 * and asynchronous parsing and property change notification.
 */
using System.ComponentModel;

namespace SoldeNia.WPF.Infrastructure.Communication;

public interface IMatcher : INotifyPropertyChanged
{
    event EventHandler<string> MatchUpdated;

    string Format { get; set; }
    string HeaderToMatch { get; set; }
    string LatestMatch { get; }

    string Parse(string data);

    Task ParseAsync(string data);
}
