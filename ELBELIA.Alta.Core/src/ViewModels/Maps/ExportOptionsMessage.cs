/*
 * Describes navigation to the export options screen and passes that screen's lifecycle events on
 * to its view model. A message is built either from a sub-map identifier or, through Create, from
 * a route URI. Query parameters that arrive before the view model exists are kept and handed over
 * when the screen appears. Each lifecycle override calls the view model and the base in a fixed
 * order, and the view model can stop the screen from being left.
 */
using ELBELIA.Alta.Storage.System;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;

namespace ELBELIA.Alta.ViewModels.Maps
{
	[ScreenMessage]
	public class ExportOptionsMessage : ScreenChangeMessage<ExportOptionsViewModel>, IRoutableScreenRequest
	{
		public SubMapIdentifier SubMapIdentifier { get; }
		public string RouteName { get; } = "ExportOptions";

		public ExportOptionsMessage(SubMapIdentifier subMapIdentifier) : base(MirusViewContext.Maps)
		{
			SubMapIdentifier = subMapIdentifier;
			// Marks the request as a full screen change.
			Type = ScreenRequestType.Screen;
		}

		/// <summary>
		/// URI-based construction goes only through Create, and SubMapIdentifier is left unset on
		/// this path.
		/// </summary>
		private ExportOptionsMessage(Uri uri) : base(uri) { }

		public static ExportOptionsMessage Create(Uri uri) => new(uri);

		/// <summary>
		/// Decoded parameters wait here until OnAppearing gives them to the view model and clears
		/// them; null means nothing is pending.
		/// </summary>
		private NameValueCollection? _query;

		public void ApplyQueryAttributes(IDictionary<string, string> parameters)
		{
			// Values are URL-decoded, so "a%20b" becomes "a b", while keys are kept as sent.
			NameValueCollection decodedUriParams = [];

			foreach (var param in parameters)
			{
				// we 'encode' these values on the send, so 'decode' them when we get them back
				decodedUriParams.Add(param.Key, WebUtility.UrlDecode(param.Value));
			}
			_query = decodedUriParams;
			// Also forwarded right away, which reaches the view model only if it already exists.
			HandleQueryParameters(decodedUriParams);
		}

		protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
		{
			await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

			// Replays the stored parameters after the base has appeared, so the view model has
			// them before its own OnAppearing runs.
			if (_query != null) { ViewModel!.HandleQueryParameters(_query); }
			_query = null;

			await ViewModel!.OnAppearing(this).ConfigureAwait(false);
		}

		protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
		{
			// The view model is notified before the base here, the reverse of the appearing order.
			await ViewModel!.OnAppeared(this).ConfigureAwait(false);
			await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
		}

		protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
		{
			if (ViewModel != null) { await ViewModel!.OnDisappeared(this).ConfigureAwait(false); }
			await base.OnDisappeared(viewHost).ConfigureAwait(false);
		}

		protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
		{
			if (ViewModel != null)
			{
				await ViewModel!.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
				// If the view model sets Cancel, the base is skipped and the screen stays.
				if (cancelEventArgs.Cancel) { return; }
			}
			await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
		}

		protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
		{
			base.HandleQueryParameters(nameValueCollection);
			ViewModel?.HandleQueryParameters(nameValueCollection);
		}
	}
}
