// Stand-in for the maker's PrinoTia library (not served by any registry): the local registration service interface.
using PrinoTia.Model.Models;

namespace PrinoTia.Model.Registration.Local.Interfaces
{
    /// <summary>
    /// Reads and writes the locally registered user.
    /// </summary>
    public interface ILocalRegistrationService
    {
        /// <summary>
        /// The registered user, or null while no user is registered.
        /// </summary>
        User? GetLocalUser();

        /// <summary>
        /// Registers the user.
        /// </summary>
        void SetLocalUser(User user);
    }
}
