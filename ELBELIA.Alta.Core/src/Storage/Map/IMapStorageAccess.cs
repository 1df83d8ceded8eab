using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Devices;

namespace ELBELIA.Alta.Storage.Map;

/// <summary>
/// An interface for accessing an <see cref="IMapStorage"/> instance and related cached objects.
/// </summary>
public interface IMapStorageAccess : IDisposable
{
	/// <summary>
	/// Gets whether the storage has been initialized.
	/// </summary>
	bool IsLoaded { get; }

	/// <summary>
	/// Gets the cached <see cref="IGeoMapStorage"/>.
	/// </summary>
	IGeoMapStorage? CachedStorage { get; }

	/// <summary>
	/// Gets the <see cref="IMapDataExtractor"/>.
	/// </summary>
	IMapDataExtractor DataExtractor { get; }

	/// <summary>
	/// Gets the <see cref="Map.MapProjectContext"/> for the map.
	/// </summary>
	MapProjectContext MapContext { get; }

	/// <summary>
	/// Gets the <see cref="PhysicalToDisplayConverter"/>.
	/// </summary>
	PhysicalToDisplayConverter PlotDisplayConverter { get; }

	/// <summary>
	/// Gets the <see cref="IGeoMapStorage"/> instance to use for loading and editing map data.
	/// </summary>
	/// <remarks>Storages provided by this instance are initialized when provided here.</remarks>
	IGeoMapStorage Storage { get; }

	/// <summary>
	/// An event raised before this instance is disposed.
	/// </summary>
	event EventHandler Disposed;

	/// <summary>
	/// Raised when an identifier's data changes value.
	/// </summary>
	event EventHandler<PlotDataChangedEventArgs<IdentifierDataKey>> IdentifierDataChanged;

	/// <summary>
	/// Raised when an <see cref="Identifier"/> is deleted.
	/// </summary>
	event EventHandler<IdentifierDeletedEventArgs> IdentifierDeleted;

	/// <summary>
	/// Raised when an <see cref="Identifier"/> is saved.
	/// </summary>
	event EventHandler<IdentifierSavedEventArgs> IdentifierSaved;

	/// <summary>
	/// Raised when a <see cref="Plot"/> is deleted.
	/// </summary>
	event EventHandler<PlotDeletedEventArgs> PlotDeleted;

	/// <summary>
	/// Raised when a <see cref="Plot"/> is saved.
	/// </summary>
	event EventHandler<PlotSavedEventArgs> PlotSaved;

	/// <summary>
	/// Raised when <see cref="MapInfo.QuickNotes"/> has changed.
	/// </summary>
	event EventHandler<QuickNoteChangedEventArgs> QuickNoteChanged;

	/// <summary>
	/// Raised when a <see cref="Template"/> is added, modified, or deleted.
	/// </summary>
	event EventHandler<TemplateChangedEventArgs> TemplateChanged;

	/// <summary>
	/// Raised when a <see cref="Trait"/> is deleted.
	/// </summary>
	event EventHandler<TraitDeletedEventArgs> TraitDeleted;

	/// <summary>
	/// Raised when a <see cref="Trait"/> is saved.
	/// </summary>
	event EventHandler<TraitSavedEventArgs> TraitSaved;

	/// <summary>
	/// Raised when a trait's data changes value.
	/// </summary>
	event EventHandler<PlotDataChangedEventArgs<TraitDataKey>> TraitDataChanged;

	/// <summary>
	/// Raised when a setting is updated.
	/// </summary>
	event EventHandler<SettingChangedEventArgs> SettingChanged;

	/// <summary>
	/// Raised whenever the sequence number for a <see cref="PlotKey"/>, <see cref="NavigationOrder"/>, and <see cref="RepetitiveId"/> is changed.
	/// </summary>
	event EventHandler<SequenceNumberChangedEventArgs> SequenceNumberChanged;

	/// <summary>
	/// Raised when map info is updated.
	/// </summary>
	event EventHandler<MapInfoUpdatedEventArgs> MapInfoUpdated;
}
