/*
 * Opens the map selection view model as a dialog and carries the chosen map back in
 * SelectedMapContext. Route query values are URL-decoded, passed at once to any existing view
 * model, and held until the next OnAppearing, when they are replayed and cleared. The view model's
 * lifecycle hooks run after base when appearing and before base in the other three steps. A cancel
 * set while disappearing skips the base step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using ELBELIA.Alta.Storage.System;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Maps;

[ScreenMessage]
public class MapSelectionMessage : ScreenChangeMessage<MapSelectionViewModel>, IRoutableScreenRequest
{
   /// <summary>
   /// Query held between ApplyQueryAttributes and the next OnAppearing; null means nothing is
   /// pending.
   /// </summary>
   private NameValueCollection _query;

   public string RouteName { get; } = "MapSelection";

   public MapSelectionMessage() : base(MirusViewContext.MainMenu)
   {
      Type = ScreenRequestType.Dialog;
   }

   /// <summary>
   /// The map selection result, of one or more sub-maps.
   /// null is returned to indicate the selection was cancelled.
   /// </summary>
   public MapContext SelectedMapContext { get; set; }

   /// <summary>
   /// Used by Create for route-based navigation; this path leaves Type at its default instead of
   /// setting Dialog.
   /// </summary>
   private MapSelectionMessage(Uri uri) : base(uri) { }

   public static MapSelectionMessage Create(Uri uri)
   {
      return new MapSelectionMessage(uri);
   }

   public void ApplyQueryAttributes(IDictionary<string, string> parameters)
   {
      var query = new NameValueCollection();
      foreach (KeyValuePair<string, string> param in parameters)
      {
         // Each value is URL-decoded, e.g. "a%20b" becomes "a b"; a repeated key is appended, so
         // its values read back comma-joined.
         query.Add(param.Key, System.Net.WebUtility.UrlDecode(param.Value));
      }
      _query = query;

      // Reaches the view model now only if one exists; the held copy covers the case where it does
      // not yet.
      HandleQueryParameters(query);
   }

   protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
   {
      await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

      // The held query is replayed once the view model exists, and clearing it stops a reshow from
      // applying it twice.
      if (_query != null)
      {
         ViewModel.HandleQueryParameters(_query);
      }
      _query = null;

      await ViewModel.OnAppearing(this).ConfigureAwait(false);
   }

   protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
   {
      // Here the view model's hook runs before base, the opposite of OnAppearing.
      await ViewModel.OnAppeared(this).ConfigureAwait(false);

      await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
   }

   protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
   {
      if (ViewModel != null)
      {
         await ViewModel.OnDisappeared(this).ConfigureAwait(false);
      }

      await base.OnDisappeared(viewHost).ConfigureAwait(false);
   }

   protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
   {
      if (ViewModel != null)
      {
         await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
         // When the view model sets Cancel, the base disappearing step does not run.
         if (cancelEventArgs.Cancel) { return; }
      }

      await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
   }

   protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
   {
      base.HandleQueryParameters(nameValueCollection);

      ViewModel?.HandleQueryParameters(nameValueCollection);
   }

   /// <summary>
   /// Result pair copied from the map list's selection by the view model's Ok command.
   /// </summary>
   public record MapContext(SystemMapInfo SystemMapInfo, ELBELIA.Alta.Map.SubMapInfo SubMapInfo);
}
