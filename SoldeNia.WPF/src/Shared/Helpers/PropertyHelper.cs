/*
 * Looks up public instance properties by name: whether a type has one, and the one on an object's
 * runtime type.
 */
using System.Reflection;

namespace SoldeNia.WPF.Shared.Helpers;

public static class PropertyHelper
{
    public static bool IsProperty(this Type type, string name) => type.GetProperty(name) != null;

    public static PropertyInfo? GetProperty(this object obj, string name) => obj.GetType().GetProperty(name);
}
