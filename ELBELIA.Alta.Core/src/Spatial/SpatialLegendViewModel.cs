using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.Storage.Map;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Spatial;

/// <summary>
/// Screenviewmodel for the legend
/// </summary>
public abstract partial class SpatialLegendViewModel<T> : ScreenViewModel<T>, ISpatialLegendViewModel
    where T : ScreenChangeMessage
{
    /// <summary>
    /// Null until CreateLegend fills it.
    /// </summary>
    [ObservableProperty] private ReadOnlyCollection<LegendElement>? _legendElements;

    /// <summary>
    /// Constructor to initialize the viewmodel
    /// </summary>
    /// <param name="mapContext"></param>
    protected SpatialLegendViewModel(MapProjectContext mapContext)
    {
        // A null context is rejected at construction, so MapContext is never null.
        MapContext = mapContext ?? throw new ArgumentNullException(nameof(mapContext));
    }

    /// <summary>
    /// Constructor to initialize the viewmodel
    /// </summary>
    /// <param name="mapContext"></param>
    /// <param name="logger"></param>
    protected SpatialLegendViewModel(MapProjectContext mapContext, ILogger<SpatialLegendViewModel<T>> logger) : base(logger)
    {
        MapContext = mapContext ?? throw new ArgumentNullException(nameof(mapContext));
    }

    /// <summary>
    /// Current map context
    /// </summary>
    public MapProjectContext MapContext { get; }

    /// <summary>
    /// Closes the legend
    /// </summary>
    [RelayCommand]
    private Task Close()
    {
        // Hides the screen for this legend's message type T.
        return Message.TryHide<T>();
    }

    /// <inheritdoc />
    public abstract void CreateLegend();

    public abstract IScreenChangeMessage CreateScreenMessage();

    ICommand ISpatialLegendViewModel.CloseCommand => CloseCommand;
}
