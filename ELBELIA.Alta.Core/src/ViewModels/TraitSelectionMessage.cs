/*
 * Carries a request to show the trait selection screen as a dialog. It holds the starting traits,
 * an optional edit mode and the existing traits, and SelectedTraits carries the chosen traits back
 * to the caller. The message can be built in code or from a route Uri. Route query values are
 * URL-decoded, kept, and handed to the view model when the screen appears, then dropped. Each
 * lifecycle override forwards to the view model. Appearing runs the base step first; appeared,
 * disappeared and disappearing let the view model run first, and a cancel set while disappearing
 * skips the base step.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ELBELIA.Alta.Map;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels;

[ScreenMessage]
public class TraitSelectionMessage : ScreenChangeMessage<TraitSelectionViewModel>, IRoutableScreenRequest
{
    private NameValueCollection? _query;

    public string RouteName { get; } = "TraitSelection";

    public TraitSelectionMessage(
        IReadOnlyList<Trait> selectedTraits,
        TraitEditViewModel.EditType? editType = default,
        IReadOnlyList<Trait>? existingTraits = null
    ) : base(MirusViewContext.HarvestSetup)
    {
        // The list is copied, so later changes to the caller's list do not reach this message; a
        // null list leaves SelectedTraits null, which the view model tolerates with a
        // null-conditional.
        if (selectedTraits is not null)
        {
            SelectedTraits = new List<Trait>(selectedTraits);
        }
        EditType = editType;

        if (existingTraits is not null)
        {
            ExistingTraits = existingTraits.ToList();
        }
        // Requests dialog presentation for every message built through this constructor, including
        // the single-trait overload below.
        Type = ScreenRequestType.Dialog;
    }

    /// <summary>
    /// Wraps one trait in a one-element list; the view model reads it back with FirstOrDefault when
    /// EditType is set.
    /// </summary>
    public TraitSelectionMessage(
        Trait selectedTrait,
        TraitEditViewModel.EditType editType,
        IReadOnlyList<Trait> existingTraits
    ) : this(new List<Trait> { selectedTrait }, editType, existingTraits)
    {
    }

    public TraitEditViewModel.EditType? EditType { get; }
    public IReadOnlyList<Trait>? ExistingTraits { get; }
    public bool IsDismissed { get; set; }
    public IReadOnlyList<Trait> SelectedTraits { get; set; }

    /// <summary>
    /// Route-built messages carry no traits and no EditType, so the view model opens them in plain
    /// selection mode.
    /// </summary>
    private TraitSelectionMessage(Uri uri) : base(uri)
    {
    }

    public static TraitSelectionMessage Create(Uri uri)
    {
        return new TraitSelectionMessage(uri);
    }

    /// <summary>
    /// Each value is URL-decoded, so "a%20b" becomes "a b". The collection is stored in _query to
    /// be replayed once the view model runs OnAppearing, and it is also applied now to this message
    /// and to any view model already present.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();
        foreach (KeyValuePair<string, string> pair in parameters)
        {
            nameValueCollection.Add(pair.Key, WebUtility.UrlDecode(pair.Value));
        }

        _query = nameValueCollection;
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow)
            .ConfigureAwait(false);

        // Query values reach the view model before its own OnAppearing runs, so that code can rely
        // on them.
        if (_query is not null)
        {
            ViewModel!.HandleQueryParameters(_query);
        }

        // Cleared so that a later reshow does not apply stale parameters again.
        _query = null;

        await ViewModel!.OnAppearing(this)
            .ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model handles appeared before the base step, the reverse of the order in
        // OnAppearing.
        await ViewModel!.OnAppeared(this)
            .ConfigureAwait(false);

        await base.OnAppeared(viewHost, viewModel, isReshow)
            .ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappeared(this)
                .ConfigureAwait(false);
        }

        // Occurs after ViewModel OnDisappeared, showing or navigating to other pages should occur there.
        await base.OnDisappeared(viewHost)
            .ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(
        IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs
    )
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs)
                .ConfigureAwait(false);
            // A cancel from the view model returns early, so the base disappearing step never runs
            // and navigation stays put.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        // Occurs after ViewModel OnDisappearing, let ViewModel be controller if we're proceeding with navigation.
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs)
            .ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
