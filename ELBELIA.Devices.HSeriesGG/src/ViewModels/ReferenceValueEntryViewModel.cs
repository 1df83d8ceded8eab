/*
 * Holds one reference value entered by the user, together with its display name and units, and
 * checks it against a min and max fixed at construction. The toolkit generates observable
 * properties from the attributed fields, and the CustomValidation attribute sends validation of
 * Value to the static method.
 */
using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Core;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Devices.HSeriesGG.ViewModels;

[Injectable(InjectAs.Transient)]
public partial class ReferenceValueEntryViewModel : ViewModelBase {
    private readonly double _max;
    private readonly double _min;

    public ReferenceValueEntryViewModel(string                                   displayName,
                                        string                                   displayUnits,
                                        double                                   min,
                                        double                                   max,
                                        ILogger<ReferenceValueEntryViewModel>    logger) : base(logger)
    {
        _displayName  = displayName;
        _displayUnits = displayUnits;
        _min         = min;
        _max         = max;
    }
    
    [ObservableProperty]
    [CustomValidation(typeof(ReferenceValueEntryViewModel), nameof(ValidateReferenceValue))]
    private double? _value;
    
    [ObservableProperty]
    private string _displayName;
    
    [ObservableProperty]
    private string _displayUnits;
    
    /// <summary>
    /// Compares the instance's Value property, not the value argument, against the bounds, and
    /// treats a context object of any other type as valid. A null Value passes, since lifted
    /// comparisons with null are false. The bounds are inclusive: with min 0 and max 100, both 0
    /// and 100 pass, and 150 fails with the message "between 0 and 100".
    /// </summary>
    public static ValidationResult? ValidateReferenceValue(ValidationContext context, double? value)
    {
        if (context.ObjectInstance is not ReferenceValueEntryViewModel instance)
        {
            return ValidationResult.Success;
        }

        if (instance.Value < instance._min || instance.Value > instance._max)
        {
            return new ValidationResult($"Reference value must be between {instance._min} and {instance._max}");
        }
        
        return ValidationResult.Success;
    }
}
