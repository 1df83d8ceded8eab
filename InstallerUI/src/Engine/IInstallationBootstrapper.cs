using WixToolset.BootstrapperApplicationApi;

namespace InstallerUI.Engine;

/// <summary>
/// The bootstrapper application as the installers below it use it, apart from its UI types.
/// </summary>
public interface IInstallationBootstrapper
{
    IEngine Engine { get; }

    /// <summary>
    /// The window the engine parents its dialogs to during apply.
    /// </summary>
    IntPtr WindowHandle { get; }

    event EventHandler<ApplyCompleteEventArgs>? ApplyComplete;
}
