/*
 * Counts a float's decimal places by rounding its decimal form to more and more digits until it no
 * longer changes. Whole values and NaN give 0.
 */
namespace System;

public static class FloatExtensions
{
	public static int Precision(this float value)
	{
		var sigDigits = 0;
		if (float.IsNaN(value) || value == Math.Truncate(value))
		{
			return sigDigits;
		}
		var exact = (decimal)value;
		while (exact != Math.Round(exact, sigDigits))
		{
			sigDigits++;
		}
		return sigDigits;
	}
}
