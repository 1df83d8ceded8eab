namespace ELBELIA.Devices.VCG;

using System;
using DorneBex.Core;

/// <summary>
///     An abstract class that provides a mechanism to track and notify changes in the halting state.
/// </summary>
/// <remarks>
///     This class is designed to serve as a base for classes that need to monitor and respond to halting conditions.
///     It provides a <see cref="IsHalted" /> property that indicates whether a certain condition is halting and an
///     event <see cref="IsHaltedChanged" /> that is triggered whenever the halting state changes.
/// </remarks>
/// <example>
///     This is an example of how you might derive from this class and use it:
///     <code>
/// public class DerivedClass : TimeoutDependency 
/// {
///     public void SetHaltState(bool haltState) 
///     {
///         IsHalted = haltState;
///     }
/// }
///
/// var derivedInstance = new DerivedClass();
/// derivedInstance.IsHaltedChanged += (sender, args) => 
/// {
///     Console.WriteLine($"Halt state changed to {args.NewValue}");
/// };
///
/// derivedInstance.SetHaltState(true);  // Outputs: "Halt state changed to True"
/// derivedInstance.SetHaltState(false); // Outputs: "Halt state changed to False"
///     </code>
/// </example>
public abstract class TimeoutDependency
{
    private bool _isHalted;

    /// <summary>
    ///     Gets a boolean value that indicates whether the condition is halting.
    /// </summary>
    /// <value>
    ///     <c>true</c> if the condition is halting; otherwise, <c>false</c>.
    /// </value>
    public bool IsHalted
    {
        get => _isHalted;
        protected set
        {
            // Assigning the current value again raises no event, so handlers fire only on a real
            // transition.
            if ( _isHalted == value )
            {
                return;
            }

            _isHalted = value;
            RaiseIsHaltedChanged( value );
        }
    }

    /// <summary>
    ///     Occurs when the <see cref="IsHalted" /> property value changes.
    /// </summary>
    public event EventHandler<ValueChangedEventArgs<bool>>? IsHaltedChanged;

    /// <summary>
    /// The old value is always the opposite of the new one, which holds only because the setter
    /// returns early when the value is unchanged.
    /// </summary>
    private void RaiseIsHaltedChanged( bool newValue ) =>
        IsHaltedChanged?.Invoke( this, new ValueChangedEventArgs<bool>( newValue, !newValue ) );
}
