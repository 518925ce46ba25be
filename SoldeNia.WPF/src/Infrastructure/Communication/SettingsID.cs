/*
 * Holds a settings ID with an optional prefix and suffix. A plain string converts implicitly into
 * one as its ID, and the object converts back to the string Prefix+ID+Suffix.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

using System.Diagnostics.CodeAnalysis;

public class SettingsID(string id)
{
    public string ID { get; set; } = id;

    public string Prefix { get; set; } = string.Empty;

    public string Suffix { get; set; } = string.Empty;

    [return: NotNullIfNotNull(nameof(id))]
    public static implicit operator SettingsID(string? id)
    {
        return new SettingsID(id);
    }

    [return: NotNullIfNotNull(nameof(settings))]
    public static implicit operator string?(SettingsID? settings)
    {
        // A null SettingsID converts to a null string.
        return settings?.ToString();
    }

    public override string ToString()
    {
        return $"{Prefix}{ID}{Suffix}";
    }
}
