/*
 * Counts the decimal places of a double from its round-trip invariant text by subtracting the
 * exponent from the number of digits after the dot.
 */
using System.Globalization;

namespace System;

public static class DoubleExtensions
{
	public static int Precision(this double value)
	{
		var text = Math.Abs(value).ToString("R", CultureInfo.InvariantCulture);
		var e = text.IndexOf('E');
		var exponent = e < 0 ? 0 : int.Parse(text.Substring(e + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
		var mantissa = e < 0 ? text : text.Substring(0, e);
		var dot = mantissa.IndexOf('.');
		var sigDigits = dot < 0 ? 0 : mantissa.Length - dot - 1;
		// For example, "1.25E-05" gives 2 - (-5) = 7.
		return Math.Max(0, sigDigits - exponent);
	}
}
