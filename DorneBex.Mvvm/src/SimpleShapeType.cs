namespace DorneBex.Mvvm;

/// <summary>
/// Define simple shape types.
/// </summary>
public enum SimpleShapeType
{
	/// <summary>
	/// The order here is the order of the negative SimpleShape members in AppIcon, so a new shape
	/// goes at the end of both lists.
	/// </summary>
	Circle,
	Square,
	Dot,
	Plus,
	X,
	Triangle,
	Diamond,
	Star,
	Bore,
	Pentagon,
	Hexagon,
	Octagon,
	Rhombus,
	Star4,
	Diamond2,
	SquareCircle,
	HalfCircle,
	Bullseye,
	Radiobox,
	Valve,
	Focus
}
