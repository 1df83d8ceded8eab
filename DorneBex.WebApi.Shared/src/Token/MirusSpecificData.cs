/*
 * Token data listing licensed plugin codes and a maximum application version.
 */
namespace DorneBex.WebApi.Shared.Models.Token;

public class MirusSpecificData : ApplicationSpecificData
{
    public List<string> LicensedPluginCodes { get; set; } = default!;

    public Version ApplicationMaxVersion { get; set; } = default!;
}
