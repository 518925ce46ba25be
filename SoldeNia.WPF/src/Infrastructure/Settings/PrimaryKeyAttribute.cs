/*
 * A marker for the property whose value identifies a stored settings entry.
 */
using System;

namespace SoldeNia.WPF.Infrastructure.Settings;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.ReturnValue)]
public class PrimaryKeyAttribute : Attribute
{
}
