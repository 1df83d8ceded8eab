namespace DorneBex.WebApi.Shared.Models.Requests;

/// <summary>
/// Whether a device limit change steps the limit up or down.
/// </summary>
public enum DeviceLimitChangeDirection
{
    Up,
    Down
}
