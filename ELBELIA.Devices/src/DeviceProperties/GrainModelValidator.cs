namespace ELBELIA.Devices.DeviceProperties;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Ensures proper grain model type assignment.
/// </summary>
public class GrainModelValidator : DevicePropertyValueValidator
{
    /// <summary>
    /// The lazy initialization-based backing field for the <see cref="AvailableGrainTypeInformation"/> property.
    /// </summary>
    private readonly Lazy<IEnumerable<GrainTypeInformation>> _lazyAvailableGrainTypeInformation;

    /// <summary>
    /// A flag that indicates whether or not <see cref="GrainModel.None"/> is an allowable value.
    /// </summary>
    private readonly bool _allowNone;

    /// <summary>
    /// Initializes a new instance of the <see cref="GrainModelValidator"/> class.
    /// </summary>
    /// <param name="availableGrainTypeInformation">Available grain type information that can be used for coercing and validating grain models.</param>
    /// <param name="allowNone">If true, the <see cref="GrainModel.None"/> value will be accepted.</param>
    public GrainModelValidator(
        IEnumerable<GrainTypeInformation>? availableGrainTypeInformation,
        bool allowNone = false)
        : this(new Lazy<IEnumerable<GrainTypeInformation>>(() => availableGrainTypeInformation
                   ?? new GrainTypeInformation[] { }.WithNone()), allowNone)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="GrainModelValidator"/> class.
    /// </summary>
    /// <param name="lazyAvailableGrainTypeInformation">A lazily evaluated enumerable collection of available grain type information that can be used for coercing and validating grain models.</param>
    /// <param name="allowNone">If true, the <see cref="GrainModel.None"/> value will be accepted.</param>
    public GrainModelValidator(
        Lazy<IEnumerable<GrainTypeInformation>> lazyAvailableGrainTypeInformation,
        bool allowNone = false)
        : base(typeof(GrainModel))
    {
        // Only this constructor checks for null. The other overload always supplies a Lazy,
        // substituting a list containing only None when given null.
        this._lazyAvailableGrainTypeInformation = lazyAvailableGrainTypeInformation ?? throw new ArgumentNullException(nameof(lazyAvailableGrainTypeInformation));
        this._allowNone = allowNone;
    }

    /// <summary>
    /// Gets the available grain type information.
    /// </summary>
    /// <value>
    /// The available grain type information.
    /// </value>
    private IEnumerable<GrainTypeInformation> AvailableGrainTypeInformation => this._lazyAvailableGrainTypeInformation.Value;

    /// <summary>
    /// Coerces the specified value to what it is expected to be.
    /// </summary>
    /// <param name="value">The value to coerce.</param>
    /// <returns>
    /// An object representing the coerced value.
    /// </returns>
    public override object? Coerce(object? value)
    {
        try
        {
            // Int and GrainModel inputs are cast without checking the available list. Name is
            // matched before InvariantName, and an unparsable string becomes Unknown.
            return
                value switch
                {
                    GrainModel grainModel => grainModel,
                    int modelInt => (GrainModel)modelInt,
                    string textValue => this.AvailableGrainTypeInformation.FirstOrDefault(i => i.Name == textValue)?.GrainModel
                                         ?? this.AvailableGrainTypeInformation.FirstOrDefault(i => i.InvariantName == textValue)?.GrainModel
                                         ?? (Enum.TryParse(textValue, out GrainModel model)
                                                 ? model
                                                 : GrainModel.Unknown),
                    IComparable comparableValue => this.AvailableGrainTypeInformation.FirstOrDefault(i => comparableValue.CompareTo(Convert.ChangeType((int)i.GrainModel, comparableValue.GetType())) == 0)
                                                    ?.GrainModel,
                    _ => (GrainModel)ConvertType(value)!
                };
        }
        catch (Exception)
        {
            // Any exception, including one raised while evaluating the lazy list, becomes Unknown,
            // which ValidateValue then rejects.
            return GrainModel.Unknown;
        }
    }

    /// <summary> Validates the value based upon the available list of grain model information. </summary>
    /// <param name="value">The value to validate.</param>
    /// <exception cref="PropertyValueValidationException">
    /// Value {value} is disallowed for
    /// this usage.
    /// </exception>
    protected override void ValidateValue(object? value)
    {
        // Both enum and raw int forms are checked because ValidateType accepts any type here. An
        // int -1 is treated as Unknown, and an int 0 as None.
        var disallowedValue = value switch
                              {
                                  GrainModel.Unknown => "Unknown",
                                  GrainModel.None when !this._allowNone => value.ToString(),
                                  -1 => "Unknown",
                                  0 when !this._allowNone => value.ToString(),
                                  _ => (string?)null,
                              };

        if (disallowedValue is not null)
        {
            // Any value not matched above passes, including ints that map to no grain model;
            // membership in the available list is not checked.
            throw new PropertyValueValidationException($"Value \"{disallowedValue}\" is disallowed for this usage.");
        }
    }

    /// <summary>Performs no type verification; any value type is accepted.</summary>
    /// <param name="value">The value to check.</param>
    protected override void ValidateType(object? value)
    {
    }
}
