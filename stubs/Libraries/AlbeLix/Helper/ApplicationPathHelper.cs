// Stand-in for the maker's AlbeLix library (not served by any registry): ApplicationPathHelper.
using System;
using System.IO;

namespace AlbeLix.Helper
{
    /// <summary>
    /// Paths of the application's folders.
    /// </summary>
    public static class ApplicationPathHelper
    {
        /// <summary>
        /// The user's local application-data folder plus the company name. The folder is not created.
        /// </summary>
        public static string GetCompanyLocalAppDataPath(string companyName)
        {
            _ = Guard.ThrowIfNullOrWhitespace(companyName, nameof(companyName));
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.DoNotVerify);
            return Path.Combine(localAppData, companyName);
        }
    }
}
