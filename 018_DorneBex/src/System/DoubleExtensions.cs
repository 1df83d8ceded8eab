namespace System;

public static class DoubleExtensions
{
	/// <summary>
	/// Returns the number of decimal places needed to make the value whole. For example, 1.25 gives
	/// 2, because 12.5 is not whole but 125 is.
	/// </summary>
	public static int Precision(this double value)
	{
		var sigDigits = 0;
		for(;value * Math.Pow(10, sigDigits) != Math.Round(value*Math.Pow(10,sigDigits)); sigDigits++)
		{}
		return sigDigits;
	}
}
