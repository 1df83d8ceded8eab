/*
 * Declares option enums for map creation and selection, plus a named comparer for map view models.
 */
namespace ELBELIA.Alta.ViewModels.Maps;

public enum CreateMapStorageLocation
{
	Local,
	Cloud
}

public enum CreateMapType
{
	Map,
	SubMap
}

public interface IMapSorter : IComparer<MapInfoViewModel>
{
	string DisplayName { get; }
	string Name { get; }
}

public enum MapSelectionMode
{
	Single,
	Multiple
}
