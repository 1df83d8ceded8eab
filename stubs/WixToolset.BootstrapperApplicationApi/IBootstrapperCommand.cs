// Stand-in for WixToolset.BootstrapperApplicationApi's IBootstrapperCommand: what the bundle was started to do.
namespace WixToolset.BootstrapperApplicationApi;

public interface IBootstrapperCommand
{
    LaunchAction Action { get; }

    Display Display { get; }

    ResumeType Resume { get; }
}

internal sealed record BootstrapperCommand(LaunchAction Action, Display Display, ResumeType Resume) : IBootstrapperCommand;
