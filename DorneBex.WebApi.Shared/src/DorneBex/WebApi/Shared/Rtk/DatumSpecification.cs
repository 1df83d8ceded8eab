/*
 * Immutable record grouping a datum name with its epoch and realization strings.
 */
namespace DorneBex.WebApi.Shared.Rtk
{
    public record DatumSpecification(string Datum, string Epoch, string Realization);
}
