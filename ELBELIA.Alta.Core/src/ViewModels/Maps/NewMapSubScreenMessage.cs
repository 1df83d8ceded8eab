using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Storage.System;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Maps;

/// <summary>
/// A sub screen message that may be displayed as part of the <see cref="NewMapViewModel"/>.
/// </summary>
/// <typeparam name="T">An <see cref="IScreenViewModel"/> capable to displaying the message.</typeparam>
public abstract partial class NewMapSubScreenMessage<T> : ScreenChangeMessage<T>, INewMapSubScreenMessage where T : IViewModel, IScreenViewModel
{
    /// <summary>
    /// A constructor of a new map sub screen message.
    /// </summary>
    /// <param name="userAccount"> The active user account.</param>
    /// <exception cref="ArgumentNullException"></exception>
    protected NewMapSubScreenMessage(UserAccount userAccount) : base(ViewContext.None)
    {
        // Null is allowed here so that messages built from a navigation URI, which carry no
        // account, share the same property.
        UserAccount = userAccount;
        // Tokenizing with the host's navigation token routes this message into the NewMapViewModel
        // sub-navigation instead of the top-level navigator.
        this.TryTokenize(NewMapViewModel.NewMapNavigationToken);

        // Starts empty so the host falls back to its default "New Map" header until the sub-screen
        // sets its own.
        Header = string.Empty;
    }

    /// <summary>
    /// URI-based construction used by deep links; no user account is available on this path, so
    /// cloud requests built from it will fail.
    /// </summary>
    protected NewMapSubScreenMessage(Uri uri) : base(uri)
    {
        UserAccount = null;
        this.TryTokenize(NewMapViewModel.NewMapNavigationToken);

        Header = string.Empty;
    }

    /// <summary>
    /// The <see cref="UserAccount"/> that was active when navigating into the map menu.
    /// </summary>
    public UserAccount? UserAccount { get; }

    /// <summary>
    /// An event that is triggered when the message has "pseudo closed" and has for the owning <see cref="NewMapViewModel"/>
    /// to take appropriate action.
    /// </summary>
    public event EventHandler<NewMapAsyncEventArgs>? CloseRequested;

    /// <summary>
    /// Triggers the <see cref="CloseRequested"/> event if one has been registered.
    /// </summary>
    /// <param name="refreshAllMaps">Indicates that all of the maps presented should be refreshed.</param>
    public async ValueTask Close(bool refreshAllMaps = false) => await CloseRequested.InvokeAsync(this, new NewMapAsyncEventArgs { RefreshAllMaps = refreshAllMaps });

    /// <summary>
    /// Triggers the <see cref="CloseRequested"/> event if one has been registered.
    /// </summary>
    /// <param name="newMapProjects">
    /// The new map projects that should be received and appropriately appended to in-app collections
    /// during <see cref="NewMapViewModel.OnMessageReceived(ScreenChangeMessage, CancellationToken)"/>
    /// </param>
    public async ValueTask Close(params MapProjectIdentifier[] newMapProjects) => await CloseRequested.InvokeAsync(this, new NewMapAsyncEventArgs(newMapProjects));

    /// <summary>
    /// Triggers the <see cref="CloseRequested"/> event if one has been registered.
    /// </summary>
    /// <param name="newSubMaps">
    /// The new map projects + sub maps that should be received and appropriately appended to in-app collections
    /// during <see cref="NewMapViewModel.OnMessageReceived(ScreenChangeMessage, CancellationToken)"/>
    /// </param>
    public async ValueTask Close(params (MapProjectIdentifier MapProject, SubMapIdentifier NewSubMap)[] newSubMaps) => await CloseRequested.InvokeAsync(this, new NewMapAsyncEventArgs(newSubMaps));

    /// <summary>
    /// Header, NextCommand and OkCommand raise PropertyChanged, which the host listens to so its
    /// toolbar mirrors whichever sub-screen is current.
    /// </summary>
    [ObservableProperty]
    private string _header;

    [ObservableProperty]
    private IAsyncRelayCommand? _nextCommand;

    [ObservableProperty]
    private IAsyncRelayCommand? _okCommand;
}
