using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.System;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Mvvm;

namespace ELBELIA.Alta.ViewModels.Maps;

/// <summary>
/// A sub screen message that may be displayed as part of the <see cref="NewMapViewModel"/> in order to copy an existing
/// map to a new location.
/// </summary>
/// <typeparam name="T">An <see cref="IScreenViewModel"/> capable to displaying the message.</typeparam>
public abstract class NewMapCopySubScreenMessage<T> : NewMapSubScreenMessage<T> where T : IViewModel, IScreenViewModel
{
    /// <summary>
    /// A constructor of a new map details sub screen message.
    /// </summary>
    /// <param name="mapProjectIdentifier">The map project idenifier to be copied.</param>
    /// <param name="mapInfo">The map info of the map project.</param>
    /// <param name="userAccount">The currently active <see cref="UserAccount"/> of the application.</param>
    protected NewMapCopySubScreenMessage(MapProjectIdentifier mapProjectIdentifier, MapInfo mapInfo, UserAccount userAccount) : base(userAccount)
    {
        // Both values are required because the copy screen reads the source map's project and info
        // directly.
        MapProjectIdentifier = mapProjectIdentifier ?? throw new ArgumentNullException(nameof(mapProjectIdentifier));
        MapInfo = mapInfo ?? throw new ArgumentNullException(nameof(mapInfo));
    }

    protected NewMapCopySubScreenMessage(Uri uri) : base(uri)
    {
        // Called from static Create method; the map to copy is then not set.
    }

    /// <summary>
    /// The <see cref="MapProjectIdentifier"/> for the map to be copied.
    /// </summary>
    public MapProjectIdentifier MapProjectIdentifier { get; }

    /// <summary>
    /// The <see cref="MapInfo"/> of the map to be copied.
    /// </summary>
    public MapInfo MapInfo { get; }
}
