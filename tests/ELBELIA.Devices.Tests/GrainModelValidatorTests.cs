/*
 * Checks that Coerce turns a whole number read as long back into its GrainModel.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices.Tests;

public class GrainModelValidatorTests
{
    [Fact]
    public void DeserializedLongGrainModelIsCoercedToItsModel()
    {
        // Only wheat and corn are offered to the validator.
        var validator = new GrainModelValidator(new[] { new GrainTypeInformation(GrainModel.Wheat, "Wheat"), new GrainTypeInformation(GrainModel.Corn, "Corn") });

        // JSON readers give whole numbers as long.
        Assert.Equal(GrainModel.Corn, validator.Coerce(2L));
    }
}
