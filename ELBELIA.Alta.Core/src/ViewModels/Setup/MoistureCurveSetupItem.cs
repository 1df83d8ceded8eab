/*
 * Shows a grain gage's moisture curves as a childless entry in the settings panel. The constructor
 * builds one MoistureCurveSetupScreenViewModel for the gage and wraps its create, edit, copy and
 * delete commands in icon buttons. OnCreateView binds each new screen to that same view model, and
 * OnSelected passes selection on to it. Name and display name fall back to a resource string when
 * the gage's display name is null.
 */
namespace ELBELIA.Alta.ViewModels.Setup;

using System.Collections.Generic;
using System.Threading.Tasks;
using Alta.Setup;
using Devices;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;
using Properties;
using Views.Setup;

/// <summary>
/// Contains the moisture curve settings of a grain gage.
/// </summary>
public class MoistureCurveSetupItem : SettingPanelItem
{
    /// <summary>
    /// Read on each access of the name, display name and subtitle, so they follow the gage's
    /// current values.
    /// </summary>
    private readonly IMoistureCurveConfigurable _grainGage;

    private readonly MoistureCurveSetupScreenViewModel _viewModel;

    /// <summary>
    /// Initializes a new instance of the <see cref="MoistureCurveSetupItem"/> class.
    /// </summary>
    /// <param name="hmGrainGage">The <see cref="IMoistureCurveConfigurable"/>.</param>
    /// <param name="pluginInterface">The Rover Plugin.</param>
    /// <param name="viewFactory">The <see cref="IViewFactory"/>.</param>
    /// <param name="viewModelLocator">The <see cref="IViewModelLocator"/>.</param>
    /// <param name="dispatcher">The <see cref="IAsyncDispatcher"/>.</param>
    /// <param name="loggerFactory">The <see cref="ILoggerFactory"/>.</param>
    public MoistureCurveSetupItem(IMoistureCurveConfigurable hmGrainGage, object pluginInterface, IViewFactory viewFactory, IViewModelLocator viewModelLocator, IAsyncDispatcher dispatcher, ILoggerFactory loggerFactory)
        : base(viewFactory, viewModelLocator, loggerFactory)
    {
        _grainGage = hmGrainGage;
        // Built once per item, so every view created later and all four buttons share one view
        // model and its state.
        this._viewModel = new MoistureCurveSetupScreenViewModel(hmGrainGage, pluginInterface, dispatcher, loggerFactory);
        // The buttons appear in plus, edit, copy and delete order, each bound to the matching
        // command on the shared view model.
        Buttons = new[]
        {
                new IconButtonViewModel(
                    this._viewModel.CreateNewMoistureCurveCommand,
                    loggerFactory) { Icon = ButtonIcons.Plus },
                new IconButtonViewModel(
                    this._viewModel.EditMoistureCurveCommand,
                    loggerFactory) { Icon = ButtonIcons.Edit },
                new IconButtonViewModel(
                    this._viewModel.CopyMoistureCurveCommand,
                    loggerFactory) { Icon = ButtonIcons.Copy },
                new IconButtonViewModel(
                    this._viewModel.DeleteMoistureCurveCommand,
                    loggerFactory) { Icon = ButtonIcons.Delete }
        };
    }

    /// <inheritdoc cref="SettingPanelItem.DisplayName" />
    public override string DisplayName => _grainGage.DisplayName ?? Resource.MoistureCurves;

    /// <inheritdoc cref="SettingPanelItem.Name" />
    public override string Name => _grainGage.DisplayName ?? Resource.MoistureCurves;

    /// <inheritdoc cref="ISettingPanelItem.HasChildren" />
    public override bool HasChildren => false;

    /// <inheritdoc />
    public override string SubTitle => _grainGage.SubTitle;

    /// <inheritdoc />
    protected override List<ISettingPanelItem> GetChildren() => null;

    /// <inheritdoc />
    protected override object OnCreateView()
    {
        var view = ViewFactory.CreateView<MoistureCurveSetupScreen>();
        // The shared view model is bound rather than a new one, so the screen acts on the same
        // curves as the buttons.
        view.BindViewModel(this._viewModel);
        return view;
    }

    /// <inheritdoc />
    public override ValueTask OnSelected()
    {
        this._viewModel.OnSelected();
        // The returned task is already complete, so callers see selection as finished once the
        // view model's call returns.
        return ValueTask.CompletedTask;
    }
}
