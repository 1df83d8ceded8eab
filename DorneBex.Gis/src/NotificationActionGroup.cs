/*
 * Notification action groups: none, or actions for NTRIP configuration.
 */
namespace DorneBex.Gis;

public enum NotificationActionGroup
{
	None,
	NtripConfiguration,
}
