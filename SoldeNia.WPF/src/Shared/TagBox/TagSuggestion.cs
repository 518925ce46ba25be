/*
 * An immutable tag: its name, the token text derived from it, the brushes it is drawn with, and a
 * Hide flag that keeps it out of the insertion popup. Every constructor ends in the three-argument
 * one, which fills in default colours.
 */
using System;
using System.Windows.Media;

namespace SoldeNia.WPF.Shared.TagBox;

public sealed class TagSuggestion
{
    public TagSuggestion(string name)
        : this(name, null, null)
    {
    }

    public TagSuggestion(string name, Brush? background)
        : this(name, background, null)
    {
    }

    public TagSuggestion(string name, Brush? background, bool hide)
        : this(name, background, null)
    {
        this.Hide = hide;
    }

    public TagSuggestion(string name, Brush? background, Brush? foreground)
    {
        // A blank name would give the meaningless token "${}", so it throws instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        Name = name;
        Token = CreateToken(name);
        Background = background ?? TagPalette.DefaultBackground;
        Foreground = foreground ?? Brushes.WhiteSmoke;
    }

    public Brush Background { get; }

    public Brush Foreground { get; }

    public string Name { get; }

    public string Token { get; }

    public bool Hide { get; }

    /// <summary>
    /// Only spaces are removed, so "Project Name" gives "${ProjectName}", and "A B" and "AB" share
    /// one token.
    /// </summary>
    private static string CreateToken(string name)
    {
        var normalized = name.Replace(" ", string.Empty);
        return $"${{{normalized}}}";
    }
}
