// Stand-in for the maker's PrinoTia library (not served by any registry): the local registration service.
using AlbeLix.Helper;
using PrinoTia.Model.Models;
using PrinoTia.Model.Providers;
using PrinoTia.Model.Registration.Local.Interfaces;

namespace PrinoTia.Model.Registration.Local
{
    /// <summary>
    /// Local registration through a <see cref="LocalRegistrationEndpoint"/>.
    /// </summary>
    public class LocalRegistrationService : ILocalRegistrationService
    {
        private readonly LocalRegistrationEndpoint _endpoint;

        public LocalRegistrationService(LocalRegistrationEndpoint endpoint, RegistrationTimeProvider timeProvider)
        {
            _endpoint = Guard.ThrowIfNull(endpoint, nameof(endpoint));
            _ = Guard.ThrowIfNull(timeProvider, nameof(timeProvider));
        }

        public User? GetLocalUser()
        {
            return _endpoint.Read();
        }

        public void SetLocalUser(User user)
        {
            _endpoint.Write(Guard.ThrowIfNull(user, nameof(user)));
        }
    }
}
