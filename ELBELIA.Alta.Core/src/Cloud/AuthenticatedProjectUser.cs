using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.Licensing.Model;

namespace ELBELIA.Alta.Cloud
{
    /// <summary>
    /// Authenticated project user.
    /// </summary>
    public class AuthenticatedProjectUser : IProjectUser
    {
        /// <summary>
        /// Construct an instance of <see cref="AuthenticatedProjectUser"/>.
        /// </summary>
        public AuthenticatedProjectUser(UserAccount userAccount, Role role)
        {
            // A null account is rejected here, so Id, Email and Name can read UserAccount later
            // without null checks.
            UserAccount = userAccount.ThrowIfNull();
            // Role is stored as given, with no check.
            Role = role;
        }

        /// <summary>
        /// Account of the user.
        /// </summary>
        public UserAccount UserAccount { get; }

        /// <inheritdoc/>
        public string Id => UserAccount.UserAccountId;

        /// <inheritdoc/>
        public UintaDataType EntityType => UintaDataType.ProjectUser;

        /// <summary>
        /// Read from the account on every access rather than copied at construction.
        /// </summary>
        public string Email => UserAccount.Email;

        /// <inheritdoc/>
        public string Name => UserAccount.FullName;

        /// <inheritdoc/>
        public Role Role { get; }
    }
}
