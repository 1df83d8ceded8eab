using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;
using ELBELIA.Devices.DeviceProperties;

using DorneBex.Core.Units;

namespace ELBELIA.Alta.Gnss;

/// <summary>
/// Represents the plot width, length, and alley length of a plot field.
/// </summary>
public struct PlotDimension : IEquatable<PlotDimension>
{
	/// <summary>
	/// Unit descriptors are shared by all instances and created on first use, so they are static on
	/// the struct.
	/// </summary>
	private static DevicePropertyUnits _units;
	private static DevicePropertyUnits _alleyUnits;
	private static DevicePropertyUnits _widthUnits;

	/// <summary>
	/// Gets the <see cref="DevicePropertyUnits" /> representing the unit measurements of the alley length.
	/// </summary>
	public static DevicePropertyUnits AlleyLengthUnits
	{ get { return _alleyUnits ?? (_alleyUnits = new DevicePropertyUnits(Unit.Meter, MapUnits.AlleyLength.MetricUnit, MapUnits.AlleyLength.EnglishUnit)); } }

	/// <summary>
	/// Gets the <see cref="DevicePropertyUnits" /> representing the unit measurements of the length.
	/// </summary>
	public static DevicePropertyUnits PlotLengthUnits
	{ get { return _units ?? (_units = new DevicePropertyUnits(Unit.Meter, MapUnits.PlotLength.MetricUnit, MapUnits.PlotLength.EnglishUnit)); } }

	public static DevicePropertyUnits PlotWidthUnits
	{ get { return _widthUnits ?? (_widthUnits = new DevicePropertyUnits(Unit.Meter, MapUnits.PlotWidth.MetricUnit, MapUnits.PlotWidth.EnglishUnit)); } }

	/// <summary>
	/// Gets or sets the <see cref="double" /> of the <see cref="FieldCreator" /> in its current <see cref="Unit">unit</see> of measurement.
	/// </summary>
	public double AlleyLength { get; set; }

	/// <summary>
	/// Gets the <see cref="double" /> value of the alley length converted into the current display unit.
	/// </summary>
	public double DisplayAlleyLength
	{
		get
		{
			return DevicePropertyFormatter.GetConvertedValueInDisplayUnits(AlleyLengthUnits, AlleyLength);
		}
	}

	/// <summary>
	/// Gets the <see cref="string" /> value of current display unit without a blank space.
	/// </summary>
	public string DisplayAlleyUnits
	{
		get
		{
			return DevicePropertyFormatter.ConvertToDisplayUnitsShort(AlleyLengthUnits);
		}
	}

	/// <summary>
	/// Gets a <see cref="double" /> value of the current <see cref="FieldCreator.PlotLength" /> converted to the
	/// appropriate display unit.
	/// </summary>
	public double DisplayPlotLength
	{
		get
		{
			return DevicePropertyFormatter.GetConvertedValueInDisplayUnits(PlotLengthUnits, Length);
		}
	}

	/// <summary>
	/// Gets a <see cref="string" /> value representing the current display unit with no blank space.
	/// </summary>
	public string DisplayPlotLengthUnits
	{
		get
		{
			return DevicePropertyFormatter.ConvertToDisplayUnitsShort(PlotLengthUnits);
		}
	}

	/// <summary>
	/// Gets the <see cref="RowWidth" /> converted to the appropriate units for display.
	/// </summary>
	public double DisplayRowWidth
	{
		get
		{
			return DevicePropertyFormatter.GetConvertedValueInDisplayUnits(PlotWidthUnits, RowWidth);
		}
	}

	/// <summary>
	/// Gets a <see cref="String" /> representing the current display unit with no blank space.
	/// </summary>
	public string DisplayRowWidthUnits
	{
		get
		{
			return DevicePropertyFormatter.ConvertToDisplayUnitsShort(PlotWidthUnits);
		}
	}

	/// <summary>
	/// Gets a <see cref="double" /> value of the <see cref="Width" /> converted to the current display unit.
	/// </summary>
	public double DisplayPlotWidth
	{
		get
		{
			return DevicePropertyFormatter.GetConvertedValueInDisplayUnits(PlotWidthUnits, Width);
		}
	}

	/// <summary>
	/// Gets a <see cref="string" /> value indicating the current display unit without a blank space.
	/// </summary>
	public string DisplayPlotWidthUnits
	{
		get
		{
			return DevicePropertyFormatter.ConvertToDisplayUnitsShort(PlotWidthUnits);
		}
	}

	/// <summary>
	/// Gets or sets the <see cref="double" /> of the <see cref="FieldCreator" /> in its current <see cref="Unit">unit</see> of measurement.
	/// </summary>
	public double Length { get; set; }

	/// <summary>
	/// Gets or sets total number of split rows in one plot.
	/// </summary>
	public int RowsPerPlot { get; set; }

	/// <summary>
	/// Gets the width of this region divided into rows.
	/// </summary>
	public double RowWidth
	{
		get
		{ return Width / RowsPerPlot; }
	}

	/// <summary>
	/// Gets or sets the <see cref="double" /> of the <see cref="FieldCreator"/> in its current <see cref="Unit">unit</see> of measurement.
	/// </summary>
	public double Width { get; set; }

	/// <summary>
	/// Initializes a new instance of <see cref="PlotDimension" />.
	/// </summary>
	/// <exception cref="ArgumentException">
	/// At least one of the values passed in was invalid.
	/// </exception>
	public PlotDimension(int rowsPerPlot, double width, double length, double alleyLength)
	{
		// Width and length must be positive, since the region code divides by them; the alley
		// length is not checked and may be zero.
		if (width <= 0)
		{
			throw new ArgumentException(Resource.TheWidthMustBeGreaterThan0);
		}

		if (length <= 0)
		{
			throw new ArgumentException(Resource.TheLengthMustBeGreaterThan0);
		}

		if (rowsPerPlot <= 0)
		{
			// A zero or negative row count would make RowWidth divide by zero.
			throw new ArgumentException();
		}

		Width = width;
		Length = length;
		AlleyLength = alleyLength;
		RowsPerPlot = rowsPerPlot;
	}

	/// <summary>
	/// Exact floating-point comparison: dimensions that differ by rounding are not equal.
	/// </summary>
	public bool Equals(PlotDimension other)
	{
		return AlleyLength.Equals(other.AlleyLength) && Length.Equals(other.Length)
		                                             && Width.Equals(other.Width)
		                                             && RowsPerPlot.Equals(other.RowsPerPlot);
	}

	public override bool Equals(object obj)
	{
		return obj is PlotDimension other && Equals(other);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			// Hash combines the same four fields used by Equals, so equal values hash alike.
			int hashCode = AlleyLength.GetHashCode();
			hashCode = (hashCode * 397) ^ Length.GetHashCode();
			hashCode = (hashCode * 397) ^ Width.GetHashCode();
			hashCode = (hashCode * 397) ^ RowsPerPlot;
			return hashCode;
		}
	}

	public static bool operator ==(PlotDimension left, PlotDimension right)
	{ return left.Equals(right); }

	public static bool operator !=(PlotDimension left, PlotDimension right)
	{ return !left.Equals(right); }
}
