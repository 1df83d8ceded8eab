/*
 * Adds the underlying value beside the display text.
 */
namespace DorneBex.DataSync.Model.TraitData;

public interface ITraitDataValueProvider : ITraitDataDisplayValue
{
    object GetRawValue();
}
