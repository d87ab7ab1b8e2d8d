using System;
using System.ComponentModel;
using System.Globalization;
using System.Net;

namespace EPO.Framework.ComponentModel
{
	/// <summary>Converts an IPAddress to and from its text.</summary>
	public class IPAddressTypeConverter : TypeConverter
	{
		public override bool CanConvertFrom (ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof (string) || base.CanConvertFrom (context, sourceType);
		}

		public override object ConvertFrom (ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			string s = value as string;
			return s != null ? IPAddress.Parse (s.Trim ()) : base.ConvertFrom (context, culture, value);
		}
	}
}
