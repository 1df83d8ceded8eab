namespace System;

public static class FloatExtensions
{
	/// <summary>
	/// Same digit count as the double version, but computed in float. For example, 0.5f gives 1.
	/// </summary>
	public static int Precision(this float value)
	{
		var sigDigits = 0;
		while (value * (float)Math.Pow(10, sigDigits) != (float)Math.Round(value*(float)Math.Pow(10,sigDigits)))
		{
			sigDigits++;
		}
		return sigDigits;
	}
}
