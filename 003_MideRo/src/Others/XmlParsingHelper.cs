/*
 * Static helpers convert XML attribute text to strings, booleans, ints and floats, with the number
 * and bool converters returning fixed fallbacks when parsing fails.
 */
using System;
using System.Xml.Linq;
using System.Linq.Expressions;
using System.Globalization;

namespace MideRo.Others
{
	public class XmlParsingHelper
	{
		public static string Check<T>(Expression<Func<T>> expr)
		{
			// Yields the member name of a lambda body, e.g. () => obj.Size gives "Size".
			return ((MemberExpression)expr.Body).Member.Name;
		}

		public static bool ParseStringToBool(XAttribute xmlAttribute)
		{
			// Only "t" or "f", in any case, are accepted; anything else is reported and read as
			// false.
			if (xmlAttribute.Value.Equals("t", StringComparison.OrdinalIgnoreCase))
				return true;
			else 
				if (xmlAttribute.Value.Equals("f", StringComparison.OrdinalIgnoreCase))
					return false;
			else {
				LibraryErrorMessages.PrintError(LibraryErrorMessages.ErrorMessages.ParsingStringToBool);
				return false;
			}
		}

		public static string ParseString(XAttribute xmlAttribute) 
		{
			if (xmlAttribute != null)
				return xmlAttribute.Value;
			else
				return string.Empty;
		}

		public static int ParseStringToInt(XAttribute xmlAttribute)
		{
			// int.MaxValue stays as the result when parsing fails, including for a null attribute.
			int result = int.MaxValue;
			try {
				result = Int32.Parse(xmlAttribute.Value);		
			}
			catch { }
			return result;
		}

		public static float ParseStringToFloat(XAttribute xmlAttribute)
		{
			float result = float.MaxValue;
			if (xmlAttribute != null) {
				try {
					var value = xmlAttribute.Value;
					// Example: "1,5f" loses its suffix, becomes "1.5", and parses to 1.5
					// regardless of culture.
					if (value.EndsWith("f")) value = value.Substring(0, value.Length - 1);
					value = value.Replace(',', '.');
					result = float.Parse(value,CultureInfo.InvariantCulture);
				}
				catch { }
			}
			return result;
		}
	}
}
