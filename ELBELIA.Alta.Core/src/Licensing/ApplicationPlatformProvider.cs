/*
 * Supplies the licensing code with a fixed application name and the WPF platform through a
 * singleton.
 */
using DorneBex.Core;

namespace ELBELIA.Alta.Licensing;

[Injectable<IApplicationPlatformProvider>(InjectAs.Singleton)]
public class ApplicationPlatformProvider : IApplicationPlatformProvider
{
    public string ApplicationName => "Mirus";
    public ApplicationPlatform Platform => ApplicationPlatform.Wpf;
}
