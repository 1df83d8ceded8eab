/*
 * Screen request that opens the note screen. It is either built directly or created from a route
 * URI under the name "SimpleNote". Query values are URL-decoded and held until the screen appears,
 * then handed to the view model once. The lifecycle overrides forward each appearing, appeared,
 * disappearing and disappeared step to the view model, which can veto leaving. The entered text
 * comes back through Note, which the view model sets when it saves.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels;

[ScreenMessage]
public class SimpleNoteMessage : ScreenChangeMessage<SimpleNoteViewModel>, IRoutableScreenRequest
{
    public string RouteName { get; } = "SimpleNote";
    private NameValueCollection _query;

    public SimpleNoteMessage()
        : base(ViewContext.None)
    {
        Type = ScreenRequestType.Screen;
    }

    public String Note { get; internal set; }

    private SimpleNoteMessage(Uri uri)
        : base(uri)
    {
    }

    public static SimpleNoteMessage Create(Uri uri)
    {
        return new SimpleNoteMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        // Values are URL-decoded, so a parameter "Hello+World%21" arrives as "Hello World!".
        NameValueCollection nvp = new NameValueCollection();
        foreach (KeyValuePair<string, string> kvp in parameters)
        {
            nvp.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
        }
        _query = nvp;
        // The values are applied now as well as stored, because the view model may not exist yet.
        // HandleQueryParameters skips the view model when it is null, and OnAppearing replays the
        // stored copy.
        HandleQueryParameters(nvp);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }
        // Cleared after use so that a reshow does not reapply old parameters.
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
            // If the view model sets Cancel, the screen stays open and the base class is never
            // told about the disappearing.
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
