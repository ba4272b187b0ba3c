// Stand-in for the maker's AlbeLix library (not served by any registry): UserAgentHelper.
using System.Runtime.InteropServices;
using AlbeLix.Models;

namespace AlbeLix.Helper
{
    /// <summary>
    /// User agent of the application.
    /// </summary>
    public static class UserAgentHelper
    {
        /// <summary>
        /// "company/appId/version (OS; architecture)" from the app's information and the OS.
        /// </summary>
        public static string CreateUserAgentHeaderValue(AppInformation appInformation)
        {
            _ = Guard.ThrowIfNull(appInformation, nameof(appInformation));
            return $"{appInformation.CompanyName}/{appInformation.AppId}/{appInformation.VersionString} " +
                   $"({RuntimeInformation.OSDescription}; {RuntimeInformation.OSArchitecture})";
        }
    }
}
