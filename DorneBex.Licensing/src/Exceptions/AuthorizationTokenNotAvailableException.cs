using System;

namespace DorneBex.Licensing.Exceptions
{
    public class AuthorizationTokenNotAvailableException : Exception
    {
        /// <summary>
        /// Indicates that the application could not automatically refresh the authorization token, and needs to re-authenticate.
        /// </summary>
        public bool UserNotLoggedIn { get; init; }

        /// <summary>
        /// Indicates that the failure is transient (e.g. single retry may work)
        /// </summary>
        public bool IsTransient { get; init; }

        /// <summary>
        /// IsTransient is never set by a constructor, only through an object initializer; it stays
        /// false otherwise.
        /// </summary>
        public AuthorizationTokenNotAvailableException(string message) : base(message) { UserNotLoggedIn = false; }

        /// <summary>
        /// Set userNotLoggedIn to true when silent refresh failed and an interactive sign-in is
        /// required.
        /// </summary>
        public AuthorizationTokenNotAvailableException(bool userNotLoggedIn, string message) : base(message)
        {
            UserNotLoggedIn = userNotLoggedIn;
        }

        public AuthorizationTokenNotAvailableException(bool userNotLoggedIn, string message, Exception innerException) : base(message, innerException)
        {
            UserNotLoggedIn = userNotLoggedIn;
        }
    }
}
