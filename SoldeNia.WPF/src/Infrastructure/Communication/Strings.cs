/*
 * String helpers of the matchers: ToLiteral turns the escapes a user types in a format (\t, \r,
 * \n, \\ and the like) into the characters they stand for.
 */
using System.Text.RegularExpressions;

namespace SoldeNia.WPF.Infrastructure.Communication;

public static class Strings
{
    /// <summary>
    /// Text with an escape that does not parse is returned as it is.
    /// </summary>
    public static string ToLiteral(string text)
    {
        try
        {
            return Regex.Unescape(text);
        }
        catch (ArgumentException)
        {
            return text;
        }
    }
}
