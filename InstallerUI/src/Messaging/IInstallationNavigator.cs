namespace InstallerUI.Messaging;

/// <summary>
/// Decides which installer screen follows which.
/// </summary>
public interface IInstallationNavigator
{
    /// <summary>
    /// Shows the screen that follows <paramref name="currentSection"/>.
    /// </summary>
    Task GoToNextSection(string currentSection);

    /// <summary>
    /// Reports an error to the user and ends the flow.
    /// </summary>
    Task ShowError(string errorMessage);

    /// <summary>
    /// Shows the first screen.
    /// </summary>
    Task Start();
}
