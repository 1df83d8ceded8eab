/*
 * Exposes a SpatialAttribute to the view with a selection flag and a select command. Name, display
 * name and kind are read straight from the wrapped SpatialAttribute. The protected Attribute
 * setter swaps in a new wrapper, so those properties then follow the new object. The select
 * command defers to RequestSelect handlers when any are attached, and toggles IsSelected itself
 * only when none are.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta.Spatial;

/// <summary>
/// An ViewModel representation of an <see cref="SpatialAttribute"/>
/// </summary>
public partial class SpatialAttributeViewModel : ViewModelBase
{
    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Constructors taking a raw object first wrap it in a new SpatialAttribute; a null object is
    /// accepted.
    /// </summary>
    public SpatialAttributeViewModel(object? attribute) : this(new SpatialAttribute(attribute))
    {
    }

    public SpatialAttributeViewModel(SpatialAttribute attribute)
    {
        SpatialAttribute = attribute;
    }

    public SpatialAttributeViewModel(
        object? attribute,
        ILogger<SpatialAttributeViewModel> logger) : this(new SpatialAttribute(attribute), logger)
    {
    }

    public SpatialAttributeViewModel(
        SpatialAttribute attribute,
        ILogger<SpatialAttributeViewModel> logger) : base(logger)
    {
        SpatialAttribute = attribute;
    }

    public object Attribute
    {
        get => SpatialAttribute.Attribute!;
        protected set => SpatialAttribute = new SpatialAttribute(value);
    }

    public string? DisplayName => SpatialAttribute.DisplayName;

    public string? Name => SpatialAttribute.Name;

    public SpatialAttribute SpatialAttribute { get; private set; } = null!;

    public SpatialAttributeType SpatialAttributeType => SpatialAttribute.SpatialAttributeType;

    public event EventHandler<AsyncEventArgs>? RequestSelect;

    [RelayCommand]
    private async Task SelectItem()
    {
        // When a handler is attached, changing IsSelected is left to that handler.
        if (RequestSelect != null)
        {
            await RequestSelect.InvokeAsync(this, null);
        }
        else
        {
            IsSelected = !IsSelected;
        }
    }
}
