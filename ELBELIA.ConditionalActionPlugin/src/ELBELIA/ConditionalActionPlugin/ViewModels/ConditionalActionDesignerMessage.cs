using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using ELBELIA.Alta.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.ConditionalActionPlugin.ViewModels
{
  [ScreenMessage]
  public class ConditionalActionDesignerMessage : ScreenChangeMessage<ConditionalActionDesignerViewModel>, IRoutableScreenRequest
  {
    #region Fields

    private NameValueCollection _query;

    #endregion

    #region Ctor

    /// <summary>
    /// Opens as a screen within the Setup view context.
    /// </summary>
    public ConditionalActionDesignerMessage() : base(MirusViewContext.Setup)
    {
      Type = ScreenRequestType.Screen;
    }

    #endregion

    #region Properties

    public ConditionalActionAttachment Attachment { get; set; }

    public ConditionalActionStatement ResultStatement { get; set; }


    public ConditionalActionStatement StatementToEdit { get; set; }

    public string RouteName { get; } = "ConditionalActionDesigner";

    #endregion

    #region Methods

    /// <summary>
    /// Used by Create to build the request from a route URI.
    /// </summary>
    private ConditionalActionDesignerMessage(System.Uri uri) : base(uri)
    {
    }

    /// <summary>
    ///   Creates a screen request for the designer from a route URI.
    /// </summary>
    public static ConditionalActionDesignerMessage Create(System.Uri uri)
    {
      return new ConditionalActionDesignerMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
      var nameValueCollection = new NameValueCollection();
      // Values are URL-decoded before use, so callers pass encoded query values.
      foreach (var keyValuePair in parameters)
        nameValueCollection.Add(keyValuePair.Key, WebUtility.UrlDecode(keyValuePair.Value));
      // Kept until OnAppearing, because the view model may not exist yet when the query arrives.
      _query = nameValueCollection;
      HandleQueryParameters(nameValueCollection);
    }

    /// <summary>
    ///   Called when the screen is about to appear. Pending query parameters are passed to the
    ///   view model before it is notified.
    /// </summary>
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
      await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
      // The query reaches the view model before its OnAppearing. It is cleared afterwards so a
      // reshow does not apply it again.
      if (_query != null)
        ViewModel.HandleQueryParameters(_query);
      _query = null;

      await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    /// <summary>
    /// Called after the  view (ScreenRequest) beome visible,
    /// </summary>
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
      // The view model is notified before the base handling.
      await ViewModel.OnAppeared(this).ConfigureAwait(false);
      await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    /// <summary>
    ///   Called when the screen has disappeared.
    /// </summary>
    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
      if (ViewModel != null)
        await ViewModel.OnDisappeared(this).ConfigureAwait(false);
      await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    /// <summary>
    ///   Called when the screen is about to disappear. The view model may cancel this.
    /// </summary>
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow,
                                                        CancelEventArgs cancelEventArgs)
    {
      if (ViewModel != null)
      {
        await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
        // A cancel from the view model skips the base handling and keeps the screen.
        if (cancelEventArgs.Cancel)
          return;
      }

      await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
      base.HandleQueryParameters(nameValueCollection);
      // Null before the screen is shown. The stored query covers that case.
      ViewModel?.HandleQueryParameters(nameValueCollection);
    }

    #endregion
  }
}
