/*
 * Attribute for any kind of target that carries alternative names, kept exactly as passed.
 */
namespace SoldeNia.WPF.Infrastructure.Settings;

[AttributeUsage(AttributeTargets.All)]
public class AliasAttribute : Attribute
{
    public AliasAttribute(params string[] aliases)
    {
        Aliases = aliases;
    }

    public IEnumerable<string> Aliases { get; }
}
