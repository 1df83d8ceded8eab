/*
 * Relays navigation lifecycle events and query parameters to a CustomTraitColorsSettingsViewModel.
 * An instance is built either around an existing view model or from a URI through Create. Query
 * parameters that arrive through ApplyQueryAttributes are URL-decoded and kept in _query.
 * OnAppearing replays them to the view model once and then clears them. The appear and disappear
 * overrides call the base class and the view model in a fixed order.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Spatial;

[ScreenMessage]
public class CustomTraitColorsMessage : ScreenChangeMessage<CustomTraitColorsSettingsViewModel>, IRoutableScreenRequest
{
	private NameValueCollection _query;

	public string RouteName { get; } = "CustomTraitColors";

	public CustomTraitColorsMessage(CustomTraitColorsSettingsViewModel viewModel) : base(viewModel, ViewContext.None) { }

	private CustomTraitColorsMessage(Uri uri) : base(uri) { }

	public static CustomTraitColorsMessage Create(Uri uri) => new(uri);

	public void ApplyQueryAttributes(IDictionary<string, string> parameters)
	{
		// Only the values are URL-decoded; keys are added as given. Add appends, so a repeated key
		// keeps every value under that key.
		NameValueCollection nameValues = new NameValueCollection();
		foreach (KeyValuePair<string, string> parameter in parameters)
		{
			nameValues.Add(parameter.Key, System.Net.WebUtility.UrlDecode(parameter.Value));
		}
		_query = nameValues;
		// The values are also handled right away, but the override below skips the view model with
		// ?. when none is set yet. The stored copy reaches it later in OnAppearing.
		HandleQueryParameters(nameValues);
	}

	protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
	{
		await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

		// Only apply the saved query string when the viewModel is first navigated to, not when being re-activated
		if (_query != null)
		{
			ViewModel.HandleQueryParameters(_query);
		}
		// Cleared unconditionally, so a later reshow finds nothing to replay.
		_query = null;
		await ViewModel.OnAppearing(this).ConfigureAwait(false);
	}

	protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
	{
		// The view model gets Appeared before the base class does, which is the reverse of the
		// Appearing order above.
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
			// If the view model sets Cancel, base.OnDisappearing is never called for this attempt.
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
