// Stand-in for the maker's PrinoTia library (not served by any registry): keeps the registered
// user as a JSON file in a folder.
using System.IO;
using System.Text.Json;
using AlbeLix.Helper;
using PrinoTia.Model.Models;

namespace PrinoTia.Model.Registration.Local
{
    /// <summary>
    /// File store of the registered user.
    /// </summary>
    public class LocalRegistrationEndpoint
    {
        private readonly string _userFile;

        public LocalRegistrationEndpoint(string sourceFolder)
        {
            _ = Guard.ThrowIfNullOrWhitespace(sourceFolder, nameof(sourceFolder));
            _userFile = Path.Combine(sourceFolder, "registration.json");
        }

        /// <summary>
        /// The stored user, or null if none is stored.
        /// </summary>
        public User? Read()
        {
            return File.Exists(_userFile) ? JsonSerializer.Deserialize<User>(File.ReadAllText(_userFile)) : null;
        }

        /// <summary>
        /// Stores the user, replacing the one before.
        /// </summary>
        public void Write(User user)
        {
            _ = Directory.CreateDirectory(Path.GetDirectoryName(_userFile)!);
            File.WriteAllText(_userFile, JsonSerializer.Serialize(user));
        }
    }
}
