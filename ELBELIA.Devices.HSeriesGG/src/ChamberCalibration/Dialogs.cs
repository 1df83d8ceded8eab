using System.Threading.Tasks;
using DorneBex.Mvvm.Notification;

namespace ELBELIA.Devices.HSeriesGG.ChamberCalibration;

/// <summary>
/// The buttons a warning dialog offers.
/// </summary>
public enum DialogButton
{
    OK,
    YesNo
}

/// <summary>
/// The button the user picked in a warning dialog.
/// </summary>
public enum DialogResult
{
    OK,
    Yes,
    No
}

/// <summary>
/// Warning dialogs the chamber calibration start state asks before it overwrites a calibration:
/// a blocking user notification with the given buttons that returns the one picked.
/// </summary>
public static class Dialogs
{
    public static async Task<DialogResult> ShowWarningDialogAsync(string message, string title, DialogButton buttons)
    {
        var result = buttons == DialogButton.YesNo ? DialogResult.No : DialogResult.OK;
        var actions = buttons == DialogButton.YesNo
            ? new[]
            {
                NotificationAction.ForAction(() => result = DialogResult.Yes, Alta.Properties.Resource.Yes_Button_Text),
                NotificationAction.ForAction(() => result = DialogResult.No, Alta.Properties.Resource.No_Button_Text)
            }
            : new[] { NotificationAction.ForAction(() => result = DialogResult.OK, Alta.Properties.Resource.Ok) };

        // The first await shows the notification; the second waits for the user's choice.
        var notification = await BlockingUserNotification.ShowWarning(message, title, actions).ConfigureAwait(false);
        await notification;
        return result;
    }
}
