/*
 * Requests the maps screen under the Maps view context, with no result and no dialog type set.
 * URL-decoded route query values go to any existing view model at once and are held until the next
 * OnAppearing, where they are replayed and cleared. View model hooks run after base when appearing
 * and before base in the other lifecycle steps. A cancel set during disappearing skips the base
 * step.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;

namespace ELBELIA.Alta.ViewModels.Maps;

[ScreenMessage]
public class MapsMessage : ScreenChangeMessage<MapsViewModel>, IRoutableScreenRequest
{
   /// <summary>
   /// Pending query between ApplyQueryAttributes and the next OnAppearing; null when none is
   /// waiting.
   /// </summary>
   private NameValueCollection _query;

   public string RouteName { get; } = "Maps";

   public MapsMessage() : base(MirusViewContext.Maps)
   {
   }

   /// <summary>
   /// Route entry point used by Create, building the request from a URI instead of the Maps
   /// context.
   /// </summary>
   private MapsMessage(Uri uri) : base(uri) { }

   public static MapsMessage Create(Uri uri)
   {
      return new MapsMessage(uri);
   }

   public void ApplyQueryAttributes(IDictionary<string, string> parameters)
   {
      var query = new NameValueCollection();
      foreach (KeyValuePair<string, string> param in parameters)
      {
         // Values are URL-decoded, e.g. "x%2Fy" becomes "x/y"; a repeated key is appended, so its
         // values read back comma-joined.
         query.Add(param.Key, System.Net.WebUtility.UrlDecode(param.Value));
      }
      _query = query;

      HandleQueryParameters(query);
   }

   protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
   {
      await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

      if (_query != null)
      {
         // Replays the held query now that the view model exists, then clears it so a reshow does
         // not apply it again.
         ViewModel.HandleQueryParameters(_query);
      }
      _query = null;

      await ViewModel.OnAppearing(this).ConfigureAwait(false);
   }

   protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
   {
      // The view model's hook comes before base here, unlike in OnAppearing.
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
         // A cancel from the view model leaves the base disappearing step unrun.
         if (cancelEventArgs.Cancel) { return; }
      }

      await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
   }

   protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
   {
      base.HandleQueryParameters(nameValueCollection);

      // Null-conditional because ApplyQueryAttributes can call this before a view model is
      // attached.
      ViewModel?.HandleQueryParameters(nameValueCollection);
   }
}
