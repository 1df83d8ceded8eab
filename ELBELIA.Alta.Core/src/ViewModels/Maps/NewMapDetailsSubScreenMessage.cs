using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.Map;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Maps;

/// <summary>
/// A sub screen message that may be displayed as part of the <see cref="NewMapViewModel"/> in which requires the
/// user to enter details for both a new or copied map.
/// </summary>
/// <typeparam name="T">An <see cref="IScreenViewModel"/> capable to displaying the message.</typeparam>
public abstract class NewMapDetailsSubScreenMessage<T> : NewMapSubScreenMessage<T> where T : IViewModel, IScreenViewModel
{
    /// <summary>
    /// A constructor of a new map details sub screen message.
    /// </summary>
    /// <param name="newMapName">The name of the new map message. CANNOT be <see langword="null"/>, empty, or whitespace.</param>
    /// <param name="newMapDescription">An optional description to be associated with the new map message.</param>
    /// <param name="storageLocation">The determined storage location for the new map.</param>
    /// <param name="userAccount">The active user account.</param>
    /// <exception cref="ArgumentNullException"></exception>
    protected NewMapDetailsSubScreenMessage(string newMapName,
                                            string newMapDescription,
                                            CreateMapStorageLocation storageLocation,
                                            UserAccount userAccount) : base(userAccount)
    {
        // Rejects null, empty and whitespace-only names before any state is stored, so a details
        // message always carries a usable name.
        ArgumentException.ThrowIfNullOrWhiteSpace(newMapName);

        NewMapName = newMapName;
        NewMapDescription = newMapDescription;
        StorageLocation = storageLocation;
    }

    /// <summary>
    /// Derived types reach this through their own static Create method; the map details are then
    /// not set.
    /// </summary>
    protected NewMapDetailsSubScreenMessage(Uri uri) : base(uri)
    {
        // Called from static Create method
    }

    /// <summary>
    /// The name of the new map.
    /// </summary>
    public string NewMapName { get; }

    /// <summary>
    /// The description of the new map.
    /// </summary>
    public string NewMapDescription { get; }

    /// <summary>
    /// The storage location for the map.
    /// </summary>
    public CreateMapStorageLocation StorageLocation { get; }

    /// <summary>
    /// Prepares a concrete <see cref="CreateMapRequest"/> using the designated <see cref="StorageLocation"/>.
    /// </summary>
    /// <param name="mapInfo">The passed map info for the new map.</param>
    /// <param name="progressNotifier">The progress notifier.</param>
    /// <param name="onMapCreated">An optional action to apply, such as copying over a map layer, after the map is created.</param>
    /// <returns>A concrete <see cref="CreateMapRequest"/> for either local or cloud.</returns>
    /// <exception cref="InvalidOperationException"></exception>
    public CreateMapRequest BuildCreateMapRequest(MapInfo mapInfo, IProgressNotifier progressNotifier, Func<IMapStorage, IProgressNotifier, Task>? onMapCreated = null)
    {
        // Local maps need no account or license, so they skip every check below.
        if (StorageLocation == CreateMapStorageLocation.Local)
        {
            return new CreateMapRequest(mapInfo, progressNotifier, onMapCreated);
        }

        // A cloud request requires the account captured at construction; URI-built messages have
        // none and end up here.
        if (UserAccount is null)
        {
            throw new InvalidOperationException("Cloud project creation was requesting, but there is not an active user");
        }

        // SingleOrDefault throws if more than one license is selected, and yields null if none is,
        // which the next check then rejects.
        var selectedLicense = UserAccount.SelectedLicenses.Values.SingleOrDefault();
        // A missing license and an empty subscription id are both treated as having no usable
        // license.
        if (string.IsNullOrEmpty(selectedLicense?.SubscriptionId))
        {
            throw new InvalidOperationException("The active user does not have a selected license with a valid subscription id");
        }

        return new CreateCloudMapRequest(mapInfo, progressNotifier, onMapCreated);
    }
}
