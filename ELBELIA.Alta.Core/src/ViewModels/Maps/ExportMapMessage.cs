using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using ELBELIA.Alta.ViewModels.Maps;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Alta.ViewModels.Maps
	{
	[ScreenMessage]
	/// <summary>
	/// Defines the <see cref="ExportMapMessage" />
	/// </summary>
	public class ExportMapMessage :
		ScreenChangeMessage<ExportMapViewModel>,
		IRoutableScreenRequest
		{
		#region Fields

		/// <summary>
		/// Defines the _query
		/// </summary>
		private System.Collections.Specialized.NameValueCollection _query;

		#endregion

		#region Properties

		/// <summary>
		/// Gets the RouteName
		/// </summary>
		public string RouteName { get; } =
				"ExportMap";

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ExportMapMessage"/> class.
		/// </summary>
		/// <param name="maps">The <see cref="IEnumerable{MapInfoViewModel}"/></param>
		public ExportMapMessage(IEnumerable<MapInfoViewModel> maps) :
				base(MirusViewContext.Maps)
			{
			// The maps are copied into a new list, so later changes to the caller's sequence do
			// not alter this request.
			Maps = new List<MapInfoViewModel>(maps);

			// A request built from maps always opens a new screen.
			Type = ScreenRequestType.Screen;
			}

		#endregion

		#region Properties
		/// <summary>
		/// Gets or sets the Maps
		/// </summary>
		public IList<MapInfoViewModel> Maps { get; set; }

		#endregion

		#region constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="ExportMapMessage"/> class.
		/// </summary>
		/// <param name="uri">The <see cref="Uri"/></param>
		ExportMapMessage(System.Uri uri) : base(uri)
			{
			}

		/// <summary>
		/// The Create
		/// </summary>
		/// <param name="uri">The <see cref="System.Uri"/></param>
		/// <returns>The <see cref="ExportMapMessage"/></returns>
		public static ExportMapMessage Create(System.Uri uri)
			{
			return new ExportMapMessage(uri);
			}

		#endregion

		#region IRoutableScreenRequest

		/// <summary>
		/// The ApplyQueryAttributes
		/// </summary>
		/// <param name="parameters">The <see cref="IDictionary{string, string}"/></param>
		public void ApplyQueryAttributes(IDictionary<string, string> parameters)
			{
			System.Collections.Specialized.NameValueCollection nvCollection =
					new System.Collections.Specialized.NameValueCollection();

			// Each value is URL-decoded once before use; a duplicate key adds a second value under
			// the same name rather than replacing the first.
			foreach ( KeyValuePair<string, string> parameter in parameters )
				nvCollection.Add(parameter.Key, System.Net.WebUtility.UrlDecode(parameter.Value));

			// The decoded parameters are held until the screen appears, because the view model may
			// not exist yet when the route is applied.
			this._query = nvCollection;

			HandleQueryParameters(nvCollection);
			}
		#endregion

		#region Targeted Lifetime Overrides
		/// <summary>
		/// The OnAppearing
		/// </summary>
		/// <param name="viewHost">The <see cref="IViewNavigation"/></param>
		/// <param name="viewModel">The <see cref="IViewModel"/></param>
		/// <param name="isReshow">The <see cref="bool"/></param>
		/// <returns>The <see cref="Task"/></returns>
		protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
			{
			// The base appearing step runs first so the view model is in place before parameters
			// and the view model's own appearing handler use it.
			await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
			// Parameters stored from the route are replayed into the view model once it exists,
			// then cleared so a reshow does not apply them again.
			if ( this._query != null )
				ViewModel.HandleQueryParameters(this._query);
			this._query = null;
			await ViewModel.OnAppearing(this).ConfigureAwait(false);
			}

		/// <summary>
		/// The OnAppeared
		/// </summary>
		/// <param name="viewHost">The <see cref="IViewNavigation"/></param>
		/// <param name="viewModel">The <see cref="IViewModel"/></param>
		/// <param name="isReshow">The <see cref="bool"/></param>
		/// <returns>The <see cref="Task"/></returns>
		protected sealed override async Task OnAppeared(DorneBex.Mvvm.IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
			{
			// The view model is told it has appeared before the base step, the reverse of the
			// appearing order.
			await ViewModel.OnAppeared(this).ConfigureAwait(false);
			await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
			}

		/// <summary>
		/// The OnDisappeared
		/// </summary>
		/// <param name="viewHost">The <see cref="IViewNavigation"/></param>
		/// <returns>The <see cref="Task"/></returns>
		protected sealed override async Task OnDisappeared(DorneBex.Mvvm.IViewNavigation viewHost)
			{
			// The view model may be null here, so its disappeared handler is only called when one
			// exists.
			if ( ViewModel != null )
				await ViewModel.OnDisappeared(this).ConfigureAwait(false);

			await base.OnDisappeared(viewHost).ConfigureAwait(false);
			}

		/// <summary>
		/// The OnDisappearing
		/// </summary>
		/// <param name="viewHost">The <see cref="IViewNavigation"/></param>
		/// <param name="viewModel">The <see cref="IViewModel"/></param>
		/// <param name="isReshow">The <see cref="bool"/></param>
		/// <param name="cancelEventArgs">The <see cref="CancelEventArgs"/></param>
		/// <returns>The <see cref="Task"/></returns>
		protected sealed override async Task OnDisappearing(DorneBex.Mvvm.IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
			{
			if ( ViewModel != null )
				{
				// The view model may set Cancel to keep the screen open; when it does, the base
				// disappearing step is skipped so leaving stops here.
				await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
				if ( cancelEventArgs.Cancel )
					return;
				}

			await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
			}

		#endregion

		#region Overriden Methods
		/// <summary>
		/// The HandleQueryParameters
		/// </summary>
		/// <param name="nameValueCollection">The <see cref="System.Collections.Specialized.NameValueCollection"/></param>
		protected override void HandleQueryParameters(System.Collections.Specialized.NameValueCollection nameValueCollection)
			{
			base.HandleQueryParameters(nameValueCollection);

			// The view model may not exist yet, in which case only the base handles the parameters
			// and the stored copy is replayed on appearing.
			ViewModel?.HandleQueryParameters(nameValueCollection);
			}

		#endregion
		}
	}
