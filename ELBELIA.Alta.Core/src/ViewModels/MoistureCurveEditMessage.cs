using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace ELBELIA.Alta.ViewModels;

/// <summary>
/// Defines a message that encapsulates information required to navigate to the <see cref="MoistureCurveEditViewModel"/> screen.
/// </summary>
[ScreenMessage]
public class MoistureCurveEditMessage : ScreenChangeMessage<MoistureCurveEditViewModel>, IRoutableScreenRequest
{
    #region Fields

    private NameValueCollection? _query;

    #endregion Fields

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="MoistureCurveEditMessage"/> class.
    /// </summary>
    /// <param name="isNew">If <see langword="true"/>, is a new curve to be created; otherwise if 
    /// <see langword="false"/> , is a curve that will be modified.</param>
    public MoistureCurveEditMessage(
        bool isNew,
        bool isCopy,
        MoistureCurve moistureCurve,
        IMoistureCurveConfigurable configurable,
        IGrainMeasurer grainMeasurer,
        IList<MoistureCurveSample>? moistureCalibrationSamples = null) : base(MirusViewContext.Setup)
    {
        IsNew = isNew;
        IsCopy = isCopy;
        MoistureCurve = moistureCurve;
        Configurable = configurable;
        GrainMeasurer = grainMeasurer;
        MoistureCalibrationSamples = moistureCalibrationSamples;
        Type = ScreenRequestType.Screen;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="MoistureCurveEditMessage"/> class based on 
    /// a route URI.
    /// </summary>
    /// <param name="uri">The route URI.</param>
    /// <remarks>This constructor is required by the <see cref="DorneBex.Mvvm.IRoutableScreenRequest"/> 
    /// interface.</remarks>
    private MoistureCurveEditMessage(Uri uri) : base(uri)
    {
    }

    #endregion Constructors

    #region Properties

    /// <inheritdoc/>
    public new string RouteName { get; } = "MoistureCurveEdit";
    public IMoistureCurveConfigurable Configurable { get; }
    public IGrainMeasurer GrainMeasurer { get; }

    public bool IsCopy { get; }

    /// <summary>
    /// If <see langword="true"/>, create a new curve and return it.
    /// </summary>
    public bool IsNew { get; }
    /// <summary>
    /// Null when no calibration samples were supplied.
    /// </summary>
    public IList<MoistureCurveSample>? MoistureCalibrationSamples { get; }
    public MoistureCurve? MoistureCurve { get; }

    #endregion Properties

    #region User methods

    /// <summary>
    /// Factory used for route navigation; an instance built from a URI leaves the curve, owner and
    /// measurer properties unset.
    /// </summary>
    public static MoistureCurveEditMessage Create(Uri uri)
    {
        return new(uri);
    }

    /// <inheritdoc/>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        // Decode in case the / was encoded.
        var query = new NameValueCollection();
        foreach (var pair in parameters)
        {
            // Each value is URL-decoded once before use, so an encoded slash in a route parameter
            // reaches the handlers as a literal slash.
            query.Add(pair.Key, WebUtility.UrlDecode(pair.Value));
        }

        _query = query;

        // Set class properties from the route URI.
        HandleQueryParameters(query);
    }

    /// <summary>
    /// The query captured from the route is held until the screen first appears, because the view
    /// model may not exist yet when ApplyQueryAttributes runs; it is cleared afterwards so a reshow
    /// does not apply it a second time.
    /// </summary>
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query != null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model is notified before the base handler, while on appearing the base handler
        // runs first and the view model is notified last.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        // ViewModel can be null here, for example if the screen is torn down before one was
        // attached, so the view model call is guarded.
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
            // The view model gets the chance to veto leaving the screen first; if it sets Cancel,
            // the base handler is skipped so navigation stays on this screen.
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // ViewModel may still be null when this runs from ApplyQueryAttributes; in that case the
        // stored query is applied later from OnAppearing.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }

    #endregion User methods
}
