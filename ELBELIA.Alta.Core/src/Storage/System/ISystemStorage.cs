using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;

namespace ELBELIA.Alta.Storage.System;

/// <summary>
/// An interface for storing and retrieving system-level values.
/// </summary>
public interface ISystemStorage : IDisposable
{
	/// <summary>
	/// Raised when a <see cref="Trait"/> is deleted.
	/// </summary>
	event EventHandler<TraitDeletedEventArgs> TraitDeleted;

	/// <summary>
	/// Raised when a <see cref="Trait"/> is saved.
	/// </summary>
	event EventHandler<TraitSavedEventArgs> TraitSaved;

	/// <summary>
	/// Raised after <see cref="SetCurrentMap"/> has set the current map.
	/// </summary>
	event EventHandler<AsyncEventArgs> CurrentMapChanged;

	/// <summary>
	/// Gets the active map info.
	/// </summary>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<ActiveMapInfo> GetActiveMapInfo();

	/// <summary>
	/// Sets the current map.
	/// </summary>
	/// <param name="mapProjectIdentifier">The <see cref="MapProjectIdentifier"/> whose database will be marked current.</param>
	/// <param name="subMapName">An optional name of the current sub-map.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SetCurrentMap(MapProjectIdentifier mapProjectIdentifier, SubMapIdentifier subMapName);

	/// <summary>
	/// Gets the <see cref="Trait"/> with the given name.
	/// </summary>
	/// <param name="traitName">The name of the trait.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task<Trait> GetTrait(string traitName);

	/// <summary>
	/// Gets all <see cref="Trait"/>s.
	/// </summary>
	/// <returns>A <see cref="Task"/> that will return all <see cref="Trait"/>s.</returns>
	Task<IReadOnlyList<Trait>> GetAllTraits();

	/// <summary>
	/// Saves the given <paramref name="trait"/>.
	/// </summary>
	/// <param name="trait">The <see cref="Trait"/> to save.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task SaveTrait(Trait trait);

	/// <summary>
	/// Deletes the named trait and all data for the trait on all plots.
	/// </summary>
	/// <param name="traitName">The name of the <see cref="Trait"/> to delete.</param>
	/// <returns>A <see cref="Task"/> that represents the asynchronous operation.</returns>
	Task DeleteTrait(string traitName);
}
