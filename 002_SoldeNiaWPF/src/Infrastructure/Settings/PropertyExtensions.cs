/*
 * Offers ContainsAttribute as another name for HasAttribute, giving the same attribute check.
 */
using System;
using System.Reflection;

namespace SoldeNia.WPF.Infrastructure.Settings;

public static class PropertyExtensions
{
	public static bool ContainsAttribute<T>(this PropertyInfo property) where T : Attribute
	{
		return property.HasAttribute<T>();
	}
}
