using DorneBex.Licensing.Model;
using DorneBex.WebApi.Shared.Models.Enums;

namespace DorneBex.Licensing.Subscription.Interfaces;

/// <summary>
/// Interface that represents the notification capabilities
/// necessary for the licensing client to send notifications through GUI.
/// </summary>
public interface INotificationService
{
    Task ShowSuccessToast(string message);
    Task ShowWarningToast(string message);
    Task ShowErrorToast(string message);
    Task ShowWarningAlert(string caption, string message);
    Task ShowSuccessAlert(string caption, string message);
    /// <summary>
    /// The two labelled actions map to action1 and action2; action2 may be null, and noOpLabel
    /// names an optional choice that runs nothing.
    /// </summary>
    Task ShowWarningAlert(string caption, string message, string actionLabel, string actionLabel2, Func<Task> action1, Func<Task>? action2 = null, string? noOpLabel = null);
    Task ShowTrialActivation(TargetProduct targetProduct);
    Task ShowUserAccountMenu();
    /// <summary>
    /// The returned bool is the dialog outcome reported by the implementation.
    /// </summary>
    Task<bool> ShowDeviceList(LicenseAssignment licenseAssignment);
    Task<bool> ShowDeviceList(IReadOnlyList<LicenseAssignment> licenseAssignments);

    /// <summary>
    /// Shows a progress indicator with the specified status,
    /// providing a way to update the status or dismiss the indicator later.
    /// </summary>
    /// <param name="progressStatus">Initial status message</param>
    /// <param name="isBlocking">If true, the UI will be updated in a way that prevents certain user interactions.</param>
    /// <returns>An object that can update or hide the progress indicator.</returns>
    Task<IProgressNotification> ShowProgress(string? progressStatus = null, bool isBlocking = true);
}

/// <summary>
/// Handle to a visible progress indicator; it stays shown until Hide is awaited, so callers should
/// hide it on every path, including failures.
/// </summary>
public interface IProgressNotification
{
    /// <summary>
    /// Replaces the status text without closing the indicator.
    /// </summary>
    void UpdateStatus(string status);
    Task Hide();
}
