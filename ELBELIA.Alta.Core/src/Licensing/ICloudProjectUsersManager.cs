using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELBELIA.Alta.Licensing
{
    /// <summary>
    /// Fetches the users of a cloud subscription.
    /// </summary>
    public interface ICloudProjectUsersManager
    {
        /// <summary>
        /// Get the list of <see cref="CloudUser"/> for the subscription.
        /// This method takes care of the request authorization
        /// </summary>
        /// <param name="subscriptionId">The subscription id</param>
        /// <returns>The list of users affected by that subscription</returns>
        public Task<List<CloudUser>?> GetSubscriptionUsers(string subscriptionId);
    }
}
