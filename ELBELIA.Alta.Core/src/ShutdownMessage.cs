/*
 * Message sent to recipients when the application is shutting down.
 */
using DorneBex.Mvvm.Notification;

namespace ELBELIA.Alta;

public class ShutdownMessage : AsyncMessage
{

}
