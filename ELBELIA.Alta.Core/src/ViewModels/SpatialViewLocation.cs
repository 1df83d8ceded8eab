/*
 * Lists places a spatial view can appear, and a contract for screens that move it.
 */
namespace ELBELIA.Alta.ViewModels;

public enum SpatialViewLocation
{
	FirstQuadrant,
	SecondQuadrant,
	ThirdQuadrant,
	FourthQuadrant,
	Observations,
	Relocation,

	/// <summary>
	/// Set to 99 so it stays clear of the sequential values 0 through 5 above.
	/// </summary>
	Main = 99
}

public interface IQuadScreen
{
	SpatialViewLocation? SpatialViewLocation { get; }

	Task ChangeSpatialViewLocation(SpatialViewLocation? location);
}
