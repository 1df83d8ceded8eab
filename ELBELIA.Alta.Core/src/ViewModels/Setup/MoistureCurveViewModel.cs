/*
 * Wraps one MoistureCurve for a selection list, exposing its name, a type label and an IsActive
 * flag set by the list's owner. Both Equals overloads, == and != delegate to the wrapped curve, so
 * wrappers of equal curves are equal and hash alike.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Devices;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using ELBELIA.Alta.Properties;
using System;

namespace ELBELIA.Alta.ViewModels.Setup;

/// <summary>
/// Lightweight model of a MoistureCurve for presentation in a selection control
/// </summary>
public sealed partial class MoistureCurveViewModel : ViewModelBase, IEquatable<MoistureCurveViewModel>
{
    /// <summary>
    /// Changing this flag also raises a change for IsM2Model.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsM2Model))]
    private bool _isActive;

    public MoistureCurveViewModel(MoistureCurve curve)
    {
        Curve = curve;
    }

    public MoistureCurve Curve { get; }

    /// <summary>
    /// A curve is M2 when it is not SCiO and its M2GrainModel differs from its type's default
    /// value.
    /// </summary>
    public bool IsM2Model => !IsScio && Curve.M2GrainModel != default;
    public bool IsScio => Curve.IsScio;
    public string Name => Curve.Name;
    /// <summary>
    /// SCiO takes precedence, so a SCiO curve reads "SCiO" even if it has an M2 model. A curve that
    /// is neither gets an empty label.
    /// </summary>
    public string TypeText => IsScio ? "SCiO" : IsM2Model ? "M2.0" : string.Empty;

    public bool Equals(MoistureCurveViewModel other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // The static object.Equals treats two null curves as equal.
        return Equals(Curve, other.Curve);
    }

    /// <summary>
    /// Static Equals handles null operands before calling the override, so null == null is true.
    /// </summary>
    public static bool operator ==(MoistureCurveViewModel left, MoistureCurveViewModel right) => Equals(left, right);

    public static bool operator !=(MoistureCurveViewModel left, MoistureCurveViewModel right) => !Equals(left, right);


    public override bool Equals(object obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((MoistureCurveViewModel)obj);
    }

    /// <summary>
    /// The hash uses the same Curve that equality compares, so equal wrappers hash alike.
    /// </summary>
    public override int GetHashCode() => Curve?.GetHashCode() ?? 0;
}
