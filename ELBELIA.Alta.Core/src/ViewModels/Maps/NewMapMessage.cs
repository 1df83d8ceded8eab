using System.Collections.Specialized;
using System.ComponentModel;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core;
using DorneBex.Licensing.Model;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Maps;

/// <summary>
/// A screen change message for managing navigation to the new map activity.
/// </summary>
[ScreenMessage]
public class NewMapMessage : ScreenChangeMessage<NewMapViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Holds deep-link parameters until OnAppearing, because ViewModel may not exist yet when
    /// ApplyQueryAttributes runs.
    /// </summary>
    private NameValueCollection? _query;

    /// <summary>
    /// The standard constructor.
    /// </summary>
    public NewMapMessage() : this(null, null, null) { }

    /// <summary>
    /// A constructor that takes the active user account.
    /// </summary>
    /// <param name="userAccount">The <see cref="UserAccount"/> that was active when navigating into the map menu.</param>
    public NewMapMessage(UserAccount userAccount) : this(null, null, userAccount) { }

    /// <summary>
    /// A constructor that takes an existing instance of a <see cref="NewMapViewModel"/>.  This is used to ensure navigation
    /// is returned to the appropriate sub-screen message page.
    /// </summary>
    /// <param name="viewModel">The existing <see cref="NewMapViewModel"/>.</param>
    /// <param name="userAccount">The <see cref="UserAccount"/> that was active when navigating into the map menu.</param>
    public NewMapMessage(NewMapViewModel viewModel, UserAccount userAccount) : this(viewModel, null, null, userAccount) { }

    /// <summary>
    /// A constructor that takes an existing instance of a <see cref="NewMapViewModel"/>.  This is used to ensure navigation
    /// is returned to the appropriate sub-screen message page.
    /// </summary>
    /// <param name="viewModel">The existing <see cref="NewMapViewModel"/>.</param>
    public NewMapMessage(NewMapViewModel viewModel) : this(viewModel, null, null, null) { }

    /// <summary>
    /// The new map projects to appear within the <see cref="INewMapSubScreenMessage"/>-derived in-app collections.
    /// </summary>
    public IReadOnlyList<MapProjectIdentifier> NewMapProjectIdentifiers { get; set; } = [];

    /// <summary>
    /// The new map projects + sub maps to appear within the <see cref="INewMapSubScreenMessage"/>-derived in-app collections.
    /// </summary>
    public IReadOnlyList<(MapProjectIdentifier MapProject, SubMapIdentifier NewSubMap)> NewSubMapIdentifiers { get; set; } = [];

    /// <summary>
    /// The route name associated with this message.  This message should be regarded as a sub navigation screen,
    /// and it is a parent message to other messages such as <see cref="NewMapSelectionMessage"/>.
    /// </summary>
    public string RouteName { get; } = NewMapViewModel.NewMapNavigationToken;

    /// <summary>
    /// IsCopy is derived only from the project identifier; CopyMapInfo may still be null when
    /// IsCopy is true.
    /// </summary>
    private NewMapMessage(NewMapViewModel? viewModel, MapProjectIdentifier? copyMapProjectIdentifier, MapInfo? copyMapInfo, UserAccount? userAccount)
        : base(viewModel, ViewContext.None)
    {
        IsCopy = copyMapProjectIdentifier != null;
        CopyMapProjectIdentifier = copyMapProjectIdentifier;
        CopyMapInfo = copyMapInfo;
        UserAccount = userAccount;
        Type = ScreenRequestType.Screen;
    }

    /// <summary>
    /// A constructor that informs the view that the message is to operate as a copy.
    /// </summary>
    /// <param name="mapProjectToCopy">The <see cref="MapProjectIdentifier"/> to copy.</param>
    /// <param name="mapInfoToCopy">The <see cref="MapInfo"/> to copy.</param>
    /// <param name="userAccount">The <see cref="UserAccount"/> that was active when navigating into the map menu.</param>
    public NewMapMessage(MapProjectIdentifier mapProjectToCopy, MapInfo mapInfoToCopy, UserAccount userAccount)
        : this(null, mapProjectToCopy, mapInfoToCopy, userAccount)
    { }

    /// <summary>
    /// A constructor that informs the view that the message is to operate as a copy.
    /// </summary>
    /// <param name="mapProjectToCopy">The <see cref="MapProjectIdentifier"/> to copy.</param>
    /// <param name="mapInfoToCopy">The <see cref="MapInfo"/> to copy.</param>
    public NewMapMessage(MapProjectIdentifier mapProjectToCopy, MapInfo mapInfoToCopy)
        : this(null, mapProjectToCopy, mapInfoToCopy, null)
    { }

    /// <summary>
    /// True for copying a map to a new project, false for creating an entirely new map.
    /// </summary>
    public bool IsCopy { get; }

    /// <summary>
    /// The <see cref="MapProjectIdentifier"/> to copy in this message.
    /// </summary>
    public MapProjectIdentifier CopyMapProjectIdentifier { get; }

    /// <summary>
    /// The <see cref="MapInfo"/> to copy in this message.
    /// </summary>
    public MapInfo CopyMapInfo { get; }

    /// <summary>
    /// The <see cref="UserAccount"/> that was active when navigating into the map menu.
    /// </summary>
    public UserAccount UserAccount { get; }

    /// <summary>
    /// Indicates whether the resulting UI behind this message should refresh all maps.
    /// </summary>
    public bool RefreshAllMaps { get; set; } = false;

    private NewMapMessage(Uri uri) : base(uri)
    { }

    /// <summary>
    /// Creates a new instance of the <see cref="NewMapMessage"/>.
    /// </summary>
    /// <param name="uri">A forming navigation chain <see cref="Uri"/>.</param>
    /// <returns></returns>
    public static NewMapMessage Create(Uri uri)
    {
        return new NewMapMessage(uri);
    }

    /// <summary>
    /// If the Uri has query parameters, they will be forwarded to your view model. Parameters
    /// are named by the FromQuery. Your view model property must be writable.
    /// </summary>
    /// <param name="parameters">A dictionary of parameters and their values.</param>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();
        foreach (var parameter in parameters)
        {
            // Values arrive URL-encoded, so "a%20b" is stored as "a b".
            nameValueCollection.Add(parameter.Key, System.Net.WebUtility.UrlDecode(parameter.Value));
        }
        _query = nameValueCollection;

        // This forwards to ViewModel only if it already exists; otherwise the stored _query is
        // applied in OnAppearing.
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The base call runs first so that ViewModel is attached before it is used below.
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        // Handle query parameters (for deep links), ViewModel can be accessed now
        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }
        // Cleared so that a reshow does not apply the same deep link again.
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model is notified before the base so that it subscribes to screen changes and
        // shows its first sub-screen before the base completes.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        // ViewModel can be null if the message disappears before it was ever bound.
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // If the view model cancels, the base disappearing step is skipped so the screen stays
            // open.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
