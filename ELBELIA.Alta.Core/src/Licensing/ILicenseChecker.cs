using System.Threading.Tasks;

using DorneBex.Mvvm.Notification;
using DorneBex.WebApi.Shared.Models.Enums;

namespace ELBELIA.Alta.Licensing
{
    /// <summary>
    /// Service for checking the state of a licensed feature
    /// </summary>
    public interface ILicenseChecker
    {
        /// <summary>
        /// Check the license against a set of required scopes
        /// </summary>
        /// <param name="notificationMessage">
        /// A message to display in a notification popup if the check fails
        /// </param>
        /// <param name="notificationType">
        /// The type of notification display if <paramref name="notificationMessage"/> is not null
        /// </param>
        /// <returns>
        /// A <see cref="LicenseCheck"/> representing if the users current license supports the required scopes
        /// </returns>
        public Task<LicenseCheck> CheckLicense(string notificationMessage, LicenseScope[] requiredScopes, NotificationType notificationType = NotificationType.User);
    }
}
