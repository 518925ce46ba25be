using System;

namespace SoldeNia.WPF.Shared.Unsorted;

public interface IPathParsingService
{
    /// <summary>
    /// Parse a path using tokens.
    /// Signature: (string path) -> string
    /// </summary>
    string Parse(string path);

    /// <summary>
    /// Parse a path using tokens, an overwrite flag and an optional time.
    /// Signature: (string path, bool overwrite, DateTimeOffset dateTime) -> string
    /// </summary>
    string Parse(string path, bool overwrite, DateTimeOffset dateTime = new DateTimeOffset());

    /// <summary>
    /// Parse path using time tokens only (current system time).
    /// Signature: (string path) -> string
    /// </summary>
    string ParseTime(string path);

    /// <summary>
    /// Parse path using time tokens only (provided time).
    /// Signature: (string path, DateTimeOffset time) -> string
    /// </summary>
    string ParseTime(string path, DateTimeOffset time);
}
