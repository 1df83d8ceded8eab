/*
 * Describes a dialog screen request that carries a registration number to
 * PluginActivateLocalViewModel and brings back the unlock codes the user entered. It can be built
 * directly from a registration number, or from a route Uri through Create. Route query values
 * arrive in ApplyQueryAttributes, are URL-decoded, and are held until the screen appears. Each
 * lifecycle override passes the event on to the view model in a fixed order around the base call,
 * and the view model may veto closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.PluginManager.ViewModels;

/// <summary>
/// Result of a confirmed local activation; the view model fills it from its unlock code and serial
/// number fields, not from the registration code parts.
/// </summary>
public record PluginLocalUnlockComponents(
    string UnlockCode1,
    string UnlockCode2,
    string SerialNumber);

[ScreenMessage]
public class PluginActivateLocalMessage : ScreenChangeMessage<PluginActivateLocalViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Decoded query from ApplyQueryAttributes, kept so it can be replayed to the view model on the
    /// next OnAppearing and then dropped.
    /// </summary>
    private NameValueCollection? _query;

    public PluginActivateLocalMessage(string registrationNumber)
        : base(ViewContext.None)
    {
        RegistrationNumber = registrationNumber;
        Type = ScreenRequestType.Dialog;
    }

    public string RouteName { get; } = "PluginActivateLocal";

    public string RegistrationNumber { get; }

    /// <summary>
    /// Stays null when the dialog is cancelled; the internal setter lets the view model write it.
    /// </summary>
    public PluginLocalUnlockComponents? Result { get; internal set; }

    private PluginActivateLocalMessage(Uri uri)
        : base(uri)
    {
    }

    public static PluginActivateLocalMessage Create(Uri uri)
    {
        return new PluginActivateLocalMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string?> parameters)
    {
        var nameValueCollection = new NameValueCollection();

        foreach (var kvp in parameters)
        {
            // Each value is URL-decoded, so "%20" and "+" both become a space.
            nameValueCollection.Add(kvp.Key, global::System.Net.WebUtility.UrlDecode(kvp.Value));
        }

        _query = nameValueCollection;

        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        // Cleared so a reshow does not pass the same query to the view model again.
        _query = null;

        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);

        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow,
        System.ComponentModel.CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

            // A cancel from the view model returns here, so the base disappearing step is skipped.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);

        Debug.Assert(!cancelEventArgs.Cancel);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);

        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
