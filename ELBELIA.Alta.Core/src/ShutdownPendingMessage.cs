/*
 * Message asking recipients whether shutdown may go ahead.
 */
using DorneBex.Mvvm.Notification;

namespace ELBELIA.Alta;

public class ShutdownPendingMessage : AsyncMessage
{
    public bool Cancel { get; set; }
}
