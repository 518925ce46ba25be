/*
 * Writes text asynchronously, either to the default log or to a given file.
 */
using System.IO;

namespace SoldeNia.WPF.Infrastructure.Logging;

public interface ILogger
{
    Task LogAsync(string data);
    Task LogAsync(string data, FileInfo file);
}
