using System;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Input;

using InstallerUI.Messaging;

using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

using Microsoft.Extensions.Logging;

namespace InstallerUI.ViewModels;

/// <summary>
/// Base view model for all install action screens.
/// </summary>
/// <typeparam name="T">The type of view message.</typeparam>
public abstract partial class InstallViewModelBase<T> : ScreenViewModel<T>
    where T : class, IScreenChangeMessage
{
    /// <summary>
    /// Initializes a new instance of the <see cref="InstallViewModelBase" /> class.
    /// </summary>
    /// <param name="section">The current section.</param>
    /// <param name="installationNavigator">An instance of <see cref="InstallationNavigator" />.</param>
    /// <param name="logger">An instance of <see cref="ILogger{TCategoryName}" />.</param>
    /// <exception cref="ArgumentNullException"><paramref name="section" /> is <see langword="null" /> or empty.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="installationNavigator" /> is <see langword="null" />.</exception>
    protected InstallViewModelBase(string section, IInstallationNavigator installationNavigator, ILoggerFactory logger)
        : base(logger)
    {
        // An empty section is rejected as well as null, and both throw ArgumentNullException. The
        // section is the key passed to the navigator on every next step, so it must be present.
        if (string.IsNullOrEmpty(section))
        {
            throw new ArgumentNullException(nameof(section));
        }

        Navigator = installationNavigator ?? throw new ArgumentNullException(nameof(installationNavigator));

        Section = section;
    }

    /// <summary>
    /// Gets the current section.
    /// </summary>
    public string Section { get; }

    /// <summary>
    /// Gets the <see cref="InstallationNavigator" />.
    /// </summary>
    protected IInstallationNavigator Navigator { get; }

    /// <summary>
    /// Called when <see cref="GoNextCommand" /> is executed.
    /// </summary>
    /// <returns>A <see cref="Task" /> containing the result.</returns>
    [RelayCommand(CanExecute = nameof(CanGoNext))]
    protected virtual Task GoNext()
    {
        // Subclasses may call this directly rather than through GoNextCommand. In that case
        // CanGoNext is not consulted and navigation happens anyway.
        return Navigator.GoToNextSection(Section);
    }

    /// <summary>
    /// Executed by <see cref="GoNextCommand" />'s can execute.
    /// </summary>
    /// <returns><see langword="true" /> if the command can be executed, <see langword="false" /> otherwise.</returns>
    protected abstract bool CanGoNext();

    /// <summary>
    /// Raises the current error.
    /// </summary>
    /// <param name="errorMessage">The message to display to the user.</param>
    /// <param name="exception">The exception to raise.s</param>
    /// <returns><see cref="Task" />.</returns>
    protected Task RaiseError(string errorMessage, Exception? exception = null)
    {
        // A null exception is accepted. The message is still shown to the user, but nothing is
        // logged.
        if (exception is not null)
        {
            Logger.LogError(exception, exception.Message);
        }

        return Navigator.ShowError(errorMessage);
    }
}
