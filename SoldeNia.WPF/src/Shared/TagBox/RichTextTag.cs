/*
 * Pairs a tag's inline chip container in a document with the suggestion it shows.
 */
using System.Windows.Documents;

namespace SoldeNia.WPF.Shared.TagBox;

public sealed class RichTextTag {
    public required InlineUIContainer Container { get; init; }

    public required TagSuggestion Suggestion { get; init; }
}
