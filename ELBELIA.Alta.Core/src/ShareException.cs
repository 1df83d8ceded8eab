/*
 * Error for a shared item that can't be processed. GetFriendlyMessage returns a resource text for
 * the user, which subclasses may override.
 */
using System;

namespace ELBELIA.Alta
{
    public class ShareException : Exception
    {
        public ShareException() { }
        public ShareException(string message) : base(message) { }
        public ShareException(string message, Exception innerException) : base(message, innerException) { }

        public virtual string GetFriendlyMessage() => Properties.Resource.ShareException_GetFriendlyMessage_The_shared_item_could_not_be_processed;
    }
}
