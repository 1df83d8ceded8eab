using CommunityToolkit.Mvvm.Input;

using ELBELIA.Alta.ViewModels.Maps;

namespace ELBELIA.Alta.ViewModels;

/// <summary>
/// An interface for a selectable list of maps.
/// </summary>
public interface IMapList
{
	/// <summary>
	/// Gets the maps.
	/// </summary>
	IReadOnlyList<MapInfoViewModel> Maps { get; }

	/// <summary>
	/// Gets the selected map.
	/// </summary>
	MapInfoViewModel SelectedMap { get; }

	/// <summary>
	/// Selects the given <paramref name="map"/>.
	/// </summary>
	/// <param name="map">The map to select.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SelectMap(MapInfoViewModel map);

	/// <summary>
	/// Refreshes the maps.
	/// </summary>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task RefreshMaps();

	/// <summary>
	/// Gets the command to select a map.
	/// </summary>
	IRelayCommand<MapInfoViewModel> SelectMapCommand { get; }
}
