// Stand-in for the maker's PrinoTia library (not served by any registry): the registration's
// time provider. No member of it is called here.
namespace PrinoTia.Model.Providers
{
    /// <summary>
    /// Time provider of the registration.
    /// </summary>
    public class RegistrationTimeProvider
    {
    }
}
