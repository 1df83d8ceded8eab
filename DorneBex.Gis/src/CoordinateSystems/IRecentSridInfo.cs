/*
 * A recently used SRID with its name, a favorite flag and a numeric timestamp.
 */
namespace DorneBex.Gis.CoordinateSystems;

public interface IRecentSridInfo
{
	bool Favorite { get; set; }

	string Name { get; set; }

	long Srid { get; set; }

	long Timestamp { get; set; }
}
