// Stand-in for Microsoft.Identity.Client.Desktop's builder extension: no embedded browser here, so sign-in opens the system browser as MSAL does by default.
namespace Microsoft.Identity.Client.Desktop;

public static class DesktopExtensions
{
    public static PublicClientApplicationBuilder WithWindowsEmbeddedBrowserSupport(this PublicClientApplicationBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        return builder;
    }
}
