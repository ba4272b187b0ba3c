// Stand-in for the maker's AlbeLix library (not served by any registry): ZippedJsonSerializationHelper.
// The zip work is done by SharpZipLib.
using System.IO;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip;

namespace AlbeLix.Helper
{
    /// <summary>
    /// Writes and reads an object as JSON in an entry of a password-protected zip file.
    /// </summary>
    public static class ZippedJsonSerializationHelper
    {
        /// <summary>
        /// Serializes the data into the entry of a new zip file, replacing the file.
        /// </summary>
        public static void SerializeToFileInZip<T>(T data, string entryName, string zipFilePath, string password)
        {
            using FileStream file = File.Create(zipFilePath);
            using ZipOutputStream zip = new(file) { Password = password };
            zip.PutNextEntry(new ZipEntry(entryName));
            JsonSerializer.Serialize(zip, data);
            zip.CloseEntry();
        }

        /// <summary>
        /// Deserializes the entry of the zip file. Throws if the file, the entry or the password is wrong.
        /// </summary>
        public static T? DeserializeFromFileInZip<T>(string entryName, string zipFilePath, string password)
        {
            using ZipFile zip = new(zipFilePath) { Password = password };
            ZipEntry entry = zip.GetEntry(entryName) ?? throw new FileNotFoundException(entryName, zipFilePath);
            using Stream stream = zip.GetInputStream(entry);
            return JsonSerializer.Deserialize<T>(stream);
        }
    }
}
