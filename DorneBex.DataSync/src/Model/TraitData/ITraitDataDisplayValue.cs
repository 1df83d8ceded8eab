/*
 * Exposes a trait value as text for display.
 */
namespace DorneBex.DataSync.Model.TraitData;

public interface ITraitDataDisplayValue
{
    string DisplayValue { get; }
}
