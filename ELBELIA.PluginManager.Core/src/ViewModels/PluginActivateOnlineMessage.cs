/*
 * Describes a dialog screen request that hands a MirusSerial value to
 * PluginActivateOnlineViewModel and exposes a Result holding two serial numbers. Route-based
 * creation goes through Create with a Uri. Query values from ApplyQueryAttributes are URL-decoded,
 * forwarded at once if a view model exists, and replayed in OnAppearing. Lifecycle overrides call
 * the view model and the base class in a fixed order, and the view model can cancel closing.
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
/// Pair of serial numbers carried back through Result for the online dialog.
/// </summary>
public record PluginOnlineUnlockComponents(
    string MirusSerialNumber,
    string PluginSerialNumber);

[ScreenMessage]
public class PluginActivateOnlineMessage : ScreenChangeMessage<PluginActivateOnlineViewModel>, IRoutableScreenRequest
{
    private NameValueCollection? _query;

    /// <summary>
    /// Sets the request type to Dialog; the Uri constructor below leaves Type to the base class.
    /// </summary>
    public PluginActivateOnlineMessage(string mirusSerial)
        : base(ViewContext.None)
    {
        MirusSerial = mirusSerial;
        Type = ScreenRequestType.Dialog;
    }

    public string RouteName { get; } = "PluginActivateOnline";

    public string MirusSerial { get; }

    public PluginOnlineUnlockComponents? Result { get; internal set; }

    private PluginActivateOnlineMessage(Uri uri)
        : base(uri)
    {
    }

    public static PluginActivateOnlineMessage Create(Uri uri)
    {
        return new PluginActivateOnlineMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string?> parameters)
    {
        var nameValueCollection = new NameValueCollection();

        foreach (var kvp in parameters)
        {
            nameValueCollection.Add(kvp.Key, global::System.Net.WebUtility.UrlDecode(kvp.Value));
        }

        _query = nameValueCollection;

        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The base step runs first; any held query then reaches the view model before its own
        // OnAppearing, so the view model has its parameters when it starts appearing.
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        _query = null;

        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // Unlike appearing, here the view model is notified before the base class.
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

            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);

        // Reached only when the view model did not cancel; in debug builds this asserts that the
        // base step did not set Cancel either.
        Debug.Assert(!cancelEventArgs.Cancel);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);

        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
