// Stand-in for the maker's AlbeLix library (not served by any registry): TorteTroInfo.
using System.Reflection;

namespace AlbeLix
{
    /// <summary>
    /// Information about this client library.
    /// </summary>
    public static class TorteTroInfo
    {
        /// <summary>
        /// Version of this library as major.minor.build, e.g. "1.0.0".
        /// </summary>
        public static string VersionFormatted
        {
            get { return typeof(TorteTroInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"; }
        }
    }
}
