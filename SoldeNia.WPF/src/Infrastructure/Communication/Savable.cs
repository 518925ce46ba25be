/*
 * Attribute marking a property for saving. Each constructor sets only one of a stored name, a
 * casting type or a loading order, and leaves the rest at their defaults.
 */
namespace SoldeNia.WPF.Infrastructure.Communication;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class Savable : Attribute
{
    public LoadingOrder Order { get; } = LoadingOrder.Normal;

    public string SaveAsName { get; } = string.Empty;

    public Savable()
    {
    }

    public Savable(string saveAsName)
    {
        SaveAsName = saveAsName;
    }

    public Savable(Type castingType)
    {
        CastingType = castingType;
    }

    public Savable(LoadingOrder order)
    {
        Order = order;
    }

    public Type? CastingType { get; }
}
