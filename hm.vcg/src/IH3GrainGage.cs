using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Devices.VCG.Scio;

namespace ELBELIA.Devices.VCG;

/// <summary>
/// H3 gage: an H2 gage plus constituent data, field location and a SCiO module.
/// </summary>
public interface IH3GrainGage : IH2GrainGage, IConstituentDataProvider, ELBELIA.Devices.Scio.IScioDevice
{
    /// <summary>
    /// Gets the field location provider.
    /// </summary>
    /// <value>
    /// The field location provider.
    /// </value>
    public IFieldLocationProvider FieldLocationProvider { get; }

    /// <summary>
    /// Determines whether the configured instance to skip the SCiO initialization phase to
    /// allow for unauthenticated VCG communication.
    /// </summary>
    /// <value>
    ///   <c>true</c> if SCiO initialization is disabled].; otherwise, <c>false</c>.
    /// </value>
    bool IsScioCommunicationDisabled { get; set; }

    /// <summary>
    /// Gets the scio module.
    /// </summary>
    /// <value>
    /// The scio module.
    /// </value>
    public ScioModule ScioModule { get; }
}
