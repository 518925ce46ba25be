/*
 * Checks path or file-name templates that contain ${Name} tags. The binding rule and the static
 * validator run the same steps. Blank text passes only when empty values are allowed. Each token
 * must match a suggestion's Token exactly, with case counted. Known tokens are then swapped for
 * sample text, which is checked for characters invalid in file names or paths, depending on Mode.
 * The validator returns a message or null. It also rejects a leftover '$' and ignores blank
 * tokens, but it needs a non-null suggestions sequence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace SoldeNia.WPF.Shared.TagBox;

public sealed class TagPathValidationRule : ValidationRule
{
    /// <summary>
    /// Matches "${" followed by one or more non-brace characters and "}"; "${}" and an unclosed
    /// "${Date" are not tokens.
    /// </summary>
    private static readonly Regex TokenRegex = new Regex(@"\$\{[^}]+\}", RegexOptions.Compiled);

    public TagPathValidationMode Mode { get; set; }

    public bool AllowEmpty { get; set; } = true;

    public IEnumerable<TagSuggestion> Suggestions { get; set; }

    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
        var text = (value as string) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return AllowEmpty
                ? ValidationResult.ValidResult
                : new ValidationResult(false, "A value is required.");
        }

        var known = (Suggestions ?? [])
            .Select(x => x.Token)
            .ToHashSet(StringComparer.Ordinal);

        foreach (Match token in TokenRegex.Matches(text))
        {
            if (!known.Contains(token.Value))
            {
                return new ValidationResult(false, $"Unknown tag: {token.Value}");
            }
        }

        // Tokens become plain words so only the literal text is checked. For example,
        // "${Date}_report" in FileName mode becomes "Tag_report".
        var sample = TokenRegex.Replace(text, Mode == TagPathValidationMode.FileName ? "Tag" : "TagFolder");
        var invalid = Mode == TagPathValidationMode.FileName
            ? Path.GetInvalidFileNameChars()
            : Path.GetInvalidPathChars();

        var hasInvalidChar = sample.IndexOfAny(invalid) >= 0;
        return hasInvalidChar
            ? new ValidationResult(false, "The value contains invalid path characters.")
            : ValidationResult.ValidResult;
    }
}

public static class TagPathValidator
{
    private static readonly Regex TokenRegex = new(@"\$\{[^}]+\}", RegexOptions.Compiled);

    public static string Validate(
        string text,
        IEnumerable<TagSuggestion> suggestions,
        TagPathValidationMode mode,
        bool allowEmpty = true)
    {
        text ??= string.Empty;

        if (string.IsNullOrWhiteSpace(text))
        {
            return allowEmpty
                ? null
                : "A value is required.";
        }

        var known = suggestions
            .Where(x => !string.IsNullOrWhiteSpace(x.Token))
            .Select(x => x.Token)
            .ToHashSet(StringComparer.Ordinal);

        foreach (Match token in TokenRegex.Matches(text))
        {
            if (!known.Contains(token.Value))
            {
                return $"Unknown tag: {token.Value}";
            }
        }

        var sample = TokenRegex.Replace(
            text,
            mode == TagPathValidationMode.FileName
                ? "Tag"
                : "TagFolder");

        // A '$' survives replacement only outside a full token. For example, "$Date" or "${Date"
        // are caught here.
        if (sample.Contains('$'))
        {
            return "The value contains an incomplete or unknown tag.";
        }

        var invalid =
            mode == TagPathValidationMode.FileName
                ? Path.GetInvalidFileNameChars()
                : Path.GetInvalidPathChars();

        return sample.IndexOfAny(invalid) >= 0
            ? "The value contains invalid path characters."
            : null;
    }
}
