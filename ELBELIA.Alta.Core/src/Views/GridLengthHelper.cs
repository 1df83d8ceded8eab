using System.Windows;

namespace ELBELIA.Alta.Views;

public static class GridLengthHelper
{
	/// <summary>
	/// Converts a GridLength string to a <see cref="GridLength"/> value.
	/// </summary>
	/// <remarks>
	/// Using this helper instead of the GridLengthConverter prevents the converter's instance from being
	/// kept in memory indefinitely when performing such conversions.
	/// </remarks>
	public static GridLength GetGridLength( string gridLengthString )
	{
		// A local converter becomes collectable once the call returns.
		var converter = new GridLengthConverter( );

		// Null or empty input skips conversion and falls through to 1*. Malformed text makes
		// ConvertFromString throw instead of falling back.
		if ( !string.IsNullOrEmpty( gridLengthString ) &&
			converter.ConvertFromString( gridLengthString ) is GridLength gridLength )
		{
			// Pixel and Auto lengths keep their Value and become star. For example, "200" becomes
			// 200*, and "Auto" (Value 1) becomes 1*.
			if ( !gridLength.IsStar )
			{
				// Force the type to star.
				gridLength = new GridLength( gridLength.Value, GridUnitType.Star );
			}

			// Callers always receive a star length.
			return gridLength;
		}

		// Fallback to default light-weight star GridLength instance
		return new GridLength( 1d, GridUnitType.Star );
	}

	/// <summary>
	/// Coerces a <see cref="GridLength"/> value to a star value whose numeric value is rounded to the
	/// nearest whole number.
	/// </summary>
	public static GridLength CoerceGridLength( GridLength gridLength )
	{
		// Star gridLengths that are already whole numbers need no coercion
		if ( gridLength.IsStar &&
			gridLength.Value % 1 == 0 )
		{
			// Values that are already whole stars are returned unchanged, so no new instance is
			// created.
			return gridLength;
		}

		// Math.Round defaults to banker's rounding, so 2.5 becomes 2* and 3.5 becomes 4*. Pixel
		// lengths also become star; for example, 100px becomes 100*.
		var roundedValue = Math.Round( gridLength.Value );

		return new GridLength( roundedValue, GridUnitType.Star );
	}
}
