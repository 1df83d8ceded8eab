using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.PluginManager.ViewModels;

/// <summary>A message that displays the about screen for a plugin on a view host.</summary>
/// <seealso cref="ScreenChangeMessage{TViewModel}" />
[ScreenMessage]
public class AboutPluginMessage : ScreenChangeMessage<AboutPluginViewModel>, IRoutableScreenRequest
{
    /// <summary>The pending query parameters to hand to the view model when it appears.</summary>
    private NameValueCollection? _query;

    /// <inheritdoc />
    public string RouteName { get; } = "AboutPlugin";

    /// <summary>
    /// Initializes a new instance of the <see cref="HM.PluginManager.ViewModels.AboutPluginMessage"/> class.
    /// </summary>
    /// <param name="plugin">The plugin view model.</param>
    public AboutPluginMessage(PluginViewModel plugin) : base(ViewContext.None)
    {
        Plugin = plugin;
    }

    /// <summary>Gets the plugin view model.</summary>
    public PluginViewModel Plugin { get; }

    /// <summary>Initializes a new instance of the <see cref="AboutPluginMessage"/> class from a uri.</summary>
    /// <param name="uri">The uri.</param>
    private AboutPluginMessage(Uri uri) : base(uri)
    {
    }

    /// <summary>Creates a new instance of <see cref="AboutPluginMessage" />.</summary>
    /// <param name="uri">The uri.</param>
    /// <returns>The created message.</returns>
    public static AboutPluginMessage Create(Uri uri)
    {
        return new AboutPluginMessage(uri);
    }

    /// <inheritdoc />
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection nameValue = new();
        foreach (var (key, value) in parameters)
        {
            // Values are URL-decoded here once, so "My%20Plugin" reaches handlers as "My Plugin";
            // duplicate keys are impossible since the source is a dictionary.
            nameValue.Add(key, WebUtility.UrlDecode(value));
        }

        // The query is kept because the view model may not exist yet; OnAppearing replays it once
        // the view model is created.
        _query = nameValue;
        HandleQueryParameters(nameValue);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        // The query is applied before the view model's OnAppearing so it sees its parameters, then
        // cleared so a reshow does not apply it again.
        if (_query != null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model runs before the base appeared handling, the reverse of the appearing
        // order.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // A view model that cancels leaving stops the base disappearing step, so the screen
            // stays current.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // The null check covers calls made before the view model is created, which
        // ApplyQueryAttributes can do.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
