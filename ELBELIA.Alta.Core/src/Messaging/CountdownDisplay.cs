using ELBELIA.Alta.Properties;
using DorneBex.Mvvm;
using System.ComponentModel.DataAnnotations;

namespace ELBELIA.Alta.Messaging;

/// <summary>
/// Defines the options for what to display in the countdown dialog.
/// </summary>
public enum CountdownDisplay
{
    /// <summary>
    /// Displays the countdown in the dialog.
    /// </summary>
    [Display(Description = nameof(Resource.CountDown), ResourceType = typeof(Resource))]
    Countdown = 0,

    /// <summary>
    /// display ! in the center of the dialog.
    /// </summary>
    [Display(Description = $"{nameof(CountdownCycleData)}_{nameof(CountdownDisplay)}_ExclamationPoint", ResourceType = typeof(Resource))]
    [DisplayGraphic(AppIcon.Alert)]
    Exclamation = 1,

    /// <summary>
    /// Display a stop sign with ! in the center of the dialog.
    /// </summary>
    [Display(Description = $"{nameof(CountdownCycleData)}_{nameof(CountdownDisplay)}_ExclamationPointInsideSolidOctagon", ResourceType = typeof(Resource))]
    [DisplayGraphic(AppIcon.AlertOctagon)]
    StopExclamationOctagon = 2,

    /// <summary>
    /// Displays the stop sign icon.
    /// </summary>
    [Display(Description = $"{nameof(CountdownCycleData)}_{nameof(CountdownDisplay)}_ExclamationPointInsideOctagonOutline", ResourceType = typeof(Resource))]
    [DisplayGraphic(AppIcon.AlertOctagonOutline)]
    StopExclamationOctagonOutline = 3,
}
