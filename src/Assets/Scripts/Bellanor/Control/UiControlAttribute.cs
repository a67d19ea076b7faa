using System;

namespace Bellanor
{
	/// <summary>
	/// Marks a field of a control that its prefab wires to a child element.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class UiControlAttribute : Attribute
	{
	}
}
