using ELBELIA.Devices.VCG.Commands;


namespace ELBELIA.Devices.VCG;


/// <summary>
/// Lets commands reach their processor and registry and report errors and warnings back to the
/// device.
/// </summary>
public interface IVCGCommunication
{
    /// <summary>Gets the command processor.</summary>
    /// <value>The command processor.</value>
    IVCGCommandProcessor CommandProcessor { get; }

    /// <summary>Gets the command registry.</summary>
    /// <value>The command registry.</value>
    IVCGCommandRegistry CommandRegistry { get; }

    /// <summary>
    /// Commands use these to raise errors and warnings through the owning device.
    /// </summary>
    void NotifyErrorOccurred(ErrorEventArgs args);
    void NotifyWarningOccurred(WarningEventArgs e);
}
