/*
 * HasAttribute tells whether a member (type or property) carries an attribute; ContainsAttribute is
 * another name for it on properties, giving the same attribute check.
 */
using System;
using System.Reflection;

namespace SoldeNia.WPF.Infrastructure.Settings;

public static class PropertyExtensions
{
	public static bool HasAttribute<T>(this MemberInfo member) where T : Attribute
		=> Attribute.IsDefined(member, typeof(T));

	public static bool ContainsAttribute<T>(this PropertyInfo property) where T : Attribute
	{
		return property.HasAttribute<T>();
	}
}
