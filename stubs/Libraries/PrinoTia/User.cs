// Stand-in for the maker's PrinoTia library (not served by any registry): the registered user.
namespace PrinoTia.Model.Models
{
    /// <summary>
    /// Locally registered user.
    /// </summary>
    public class User
    {
        /// <summary>
        /// Id of the user's installation.
        /// </summary>
        public string? IxnoTec { get; set; }
    }
}
