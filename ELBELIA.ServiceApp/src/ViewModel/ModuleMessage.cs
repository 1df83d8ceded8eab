/*
 * Navigates to the Module screen and forwards the navigation lifecycle and query parameters to a
 * ModuleViewModel. A message is built either from an existing view model or from a URI through
 * Create. Query values arrive URL-decoded and are also held until OnAppearing applies them once.
 * The view model is notified after the base on appearing and before it on appeared, and it can
 * cancel disappearing before the base step runs.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.ServiceApp.ViewModel;

[ScreenMessage]
public class ModuleMessage : ScreenChangeMessage<ModuleViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Fixed route key under which this screen is registered for URI navigation.
    /// </summary>
    public string RouteName { get; } = "Module";

    public ModuleMessage(ModuleViewModel viewModel)
        : base(viewModel, ViewContext.None)
    {
    }

    /// <summary>
    /// Private, so code outside the class builds URI-based messages only through Create.
    /// </summary>
    private ModuleMessage(Uri uri)
        : base(uri)
    {
    }

    public static ModuleMessage Create(Uri uri)
        => new(uri);

    #region AppearanceMessageBase
    private NameValueCollection? _query;
    /// <summary>
    /// Each value is URL-decoded, e.g. "a%20b" becomes "a b". Adding a repeated key appends the
    /// value to that key's entry. The collection is handled at once and kept in _query, so
    /// OnAppearing can apply it again to ViewModel.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection collection = [];
        foreach (KeyValuePair<string, string> item in parameters)
            collection.Add(item.Key, WebUtility.UrlDecode(item.Value));
        _query = collection;
        HandleQueryParameters(collection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        if (_query is not null)
            ViewModel.HandleQueryParameters(_query);
        // Cleared so a later reshow does not reapply the same parameters.
        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        // ViewModel can be null here, so the view model call is guarded.
        if (ViewModel is not null)
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // If the view model cancels, the base disappearing step is skipped entirely.
            if (cancelEventArgs.Cancel)
                return;
        }
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
    #endregion
}
