using System;

namespace EPO.Framework.Objects
{
	/// <summary>Marks a property or field that XmlExporter writes and XmlBuilder reads.</summary>
	[AttributeUsage (AttributeTargets.Property | AttributeTargets.Field)]
	public class FieldAttribute : Attribute
	{
	}

	/// <summary>The type's name in the XML.</summary>
	[AttributeUsage (AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Enum)]
	public class ShortTypeNameAttribute : Attribute
	{
		public ShortTypeNameAttribute (string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}
}
