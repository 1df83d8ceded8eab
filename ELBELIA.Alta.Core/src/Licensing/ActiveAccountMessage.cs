/*
 * Carries the active user account in a message object. UpdateActiveAccount builds one and sends it
 * on the default weak-reference messenger, so registered recipients learn of the new account, then
 * hands the same message back to the caller.
 */
using CommunityToolkit.Mvvm.Messaging;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Licensing.Model;

namespace ELBELIA.Alta.Licensing
{
    public class ActiveAccountMessage
    {
        public ActiveAccountMessage(UserAccount activeUserAccount)
        {
            ActiveUserAccount = activeUserAccount;
        }

        public LicenseAssignment SelectedLicense { get; }

        public UserAccount ActiveUserAccount { get; }

        public static ActiveAccountMessage UpdateActiveAccount(UserAccount activeUserAccount)
        {
            var message = new ActiveAccountMessage(activeUserAccount);
            WeakReferenceMessenger.Default.Send(message);
            return message;
        }
    }
}
