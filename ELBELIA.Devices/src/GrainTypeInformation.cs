using System;
using JetBrains.Annotations;
using DorneBex.Core;

namespace ELBELIA.Devices;

/// <summary>   Information about the grain model and its display name and invariant name. </summary>

[PublicAPI]
public class GrainTypeInformation
{
    /// <summary>   The grain model number used. </summary>
    public GrainModel GrainModel { get; set; }

    /// <summary>
    /// Could the grain model not be parse from the value given from the device (not one of the defined
    /// values).
    /// </summary>
    ///
    /// <value> true if this object is grain model defined, false if not. </value>

    public bool IsGrainModelDefined
    {
        // The result is cached the first time it is read, so changing GrainModel afterward does
        // not update it.
        get
        {
            if (_isGrainModelDefined is {} value)
            {
                return value;
            }
            value = Enum.IsDefined(typeof(GrainModel), GrainModel);
            _isGrainModelDefined = value;
            return value;
        }
    }

    /// <summary>   The invariant name. </summary>
    public string InvariantName { get; set; } //This needs to be a string because it could be an unknown value given by the device.

    /// <summary>   The friendly name. </summary>

    public string Name
    {
        // Models that are not defined in the enum show the name the device gave, since there is no
        // display description for them.
        get
        {
            //If the grain model wasn't defined, then return the invariant name since that this the value the device returned.
            if (!IsGrainModelDefined)
            {
                return InvariantName;
            }

            // The display description is cached the first time it is read and is not refreshed if
            // GrainModel changes.
            return _displayDescription ??= GrainModel.GetDisplayDescription();
        }
    }

    private bool? _isGrainModelDefined;
    private string? _displayDescription;

    /// <summary>    Default constructor. </summary>
    public GrainTypeInformation() { }

    /// <summary>   Constructor. </summary>
    /// <param name="grainModel">   The grain model. </param>
    /// <param name="invariantName">    Name of the invariant. </param>

    public GrainTypeInformation(GrainModel grainModel, string invariantName)
    {
        GrainModel    = grainModel;
        InvariantName = invariantName;
    }

    /// <summary>   Returns the friendly name of the grain. </summary>
    /// <returns>   A string that represents this object. </returns>

    public override string ToString() => Name;

    /// <summary>   Determines whether the specified object is equal to the current object. </summary>
    /// <remarks>
    /// If the <paramref name="obj">object</paramref> isn't a <see cref="GrainTypeInformation">GrainTypeInformation
    /// </see> then false, otherwise a comparison is made if the grain model is the same.
    /// </remarks>
    /// <param name="obj">  The object to compare with the current object. </param>
    /// <returns>
    /// <c>true</c> if the specified object  is equal to the current object; otherwise, <c>false</c>.
    /// </returns>

    public override bool Equals(object? obj) => obj is GrainTypeInformation comparing && GrainModel == comparing.GrainModel;

    /// <summary>   Returns the hash code for this instance. </summary>
    /// <returns>   A 32-bit signed integer that is the hash code for this instance. </returns>

    public override int GetHashCode() => GrainModel.GetHashCode();
}
