/*
 * Event data for a notification: an immutable message, caption and severity, plus an action group
 * that defaults to None when omitted.
 */
using System;

namespace DorneBex.Gis;

public class NotificationArgs(string message, string caption, Severity severity, NotificationActionGroup actionGroup = NotificationActionGroup.None) : EventArgs
{
    public NotificationActionGroup ActionGroup { get; } = actionGroup;
    public string Caption { get; } = caption;
    public string Message { get; } = message;
    public Severity Severity { get; } = severity;
}
