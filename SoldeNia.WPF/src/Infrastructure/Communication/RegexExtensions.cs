/*
 * Reports whether a string parses as a regular expression, and an empty or null string counts as
 * invalid. The extension overload ignores the Regex it is called on.
 */
using System.Text.RegularExpressions;

namespace SoldeNia.WPF.Infrastructure.Communication;

public static class RegexExtensions
{
    public static bool IsValidPattern(string pattern)
    {
        if (string.IsNullOrEmpty(pattern))
        {
            return false;
        }

        // Matching against an empty input forces the pattern to be parsed, and a parse error
        // surfaces as ArgumentException.
        try
        {
            // ReSharper disable once ObjectCreationAsStatement
            Match _ = Regex.Match(string.Empty, pattern);
        }
        catch (ArgumentException)
        {
            return false;
        }

        return true;
    }

    public static bool IsValidPattern(this Regex regex, string pattern)
    {
        return IsValidPattern(pattern);
    }
}
