/*
 * Immutable value that holds whether plots are stacked, how many plots make a stack and the stack
 * alley length. It implements the provider interface itself, so it can be passed wherever a
 * provider is expected.
 */
namespace ELBELIA.Alta.Gnss;

public struct StackedPlotInfo : IStackedPlotInfoProvider
{
	public StackedPlotInfo(bool hasStackedPlots, int plotsPerStack, double stackAlleyLength)
	{
		HasStackedPlots = hasStackedPlots;
		PlotsPerStack = plotsPerStack;
		StackAlleyLength = stackAlleyLength;
	}

	public bool HasStackedPlots { get; }

	public int PlotsPerStack { get; }

	public double StackAlleyLength { get; }

	public bool Equals(StackedPlotInfo other)
	{
		// The double is compared with Equals, so two NaN lengths count as equal, unlike with ==.
		return HasStackedPlots == other.HasStackedPlots && PlotsPerStack == other.PlotsPerStack &&
		       StackAlleyLength.Equals(other.StackAlleyLength);
	}

	public override bool Equals(object obj)
	{ return obj is StackedPlotInfo other && Equals(other); }

	public override int GetHashCode()
	{
		unchecked
		{
			// Combines the three fields with the 397 multiplier, so the hash stays consistent with
			// Equals.
			int hashCode = HasStackedPlots.GetHashCode();
			hashCode = (hashCode * 397) ^ PlotsPerStack;
			hashCode = (hashCode * 397) ^ StackAlleyLength.GetHashCode();
			return hashCode;
		}
	}
}
