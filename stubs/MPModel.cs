// Stand-in for the analyzer's MPModel library: hexadecimal conversion and the Clone extension.
using System;
using System.Linq;

namespace MPModel.Conversions
{
	public static class CHexTools
	{
		public static string ConvertBytesToHexStringWithSpaces(byte[] bytes)
		{
			return string.Join(" ", bytes.Select(b => b.ToString("X2")));
		}
	}
}

namespace MPModel.Tools.ExtensionMethods
{
	public static class CloneExtensions
	{
		/// <summary>
		/// A copy of the object, not the same instance
		/// </summary>
		public static T Clone<T>(this T source) where T : ICloneable
		{
			return (T)source.Clone();
		}
	}
}
