using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;
using System.Diagnostics;

namespace InstallerUI;

static class Program
{
    static void Main()
    {
#if DEBUG
        Debugger.Break();
#endif

        var builder = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(c => c.SetBasePath(AppContext.BaseDirectory));
        var installer = new MirusInstaller(builder);
        installer.RunInstallation();
        return;
    }
}
