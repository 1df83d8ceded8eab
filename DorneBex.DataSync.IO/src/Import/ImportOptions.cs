/*
 * Default sets nesting to defer to the provider.
 */
namespace DorneBex.DataSync.IO.Import;

public record ImportOptions
{
    public static readonly ImportOptions Default = new()
    {
        Nesting = ImportNesting.DeferToProvider
    };

    public ImportNesting Nesting { get; set; }
}
