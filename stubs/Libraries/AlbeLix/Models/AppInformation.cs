// Stand-in for the maker's AlbeLix library (not served by any registry): AppInformation.
namespace AlbeLix.Models
{
    /// <summary>
    /// Information about the application that uses the telemetry library.
    /// </summary>
    public class AppInformation
    {
        /// <summary>
        /// Company name; names the company's local application-data folder.
        /// </summary>
        public string CompanyName { get; set; } = string.Empty;

        /// <summary>
        /// Set to true while the application runs in debug mode.
        /// </summary>
        public bool DebugMode { get; set; }

        /// <summary>
        /// Id of the application.
        /// </summary>
        public int AppId { get; set; }

        /// <summary>
        /// Version of the application.
        /// </summary>
        public string? VersionString { get; set; }

        /// <summary>
        /// Promo tag of the application.
        /// </summary>
        public string? PromoTag { get; set; }

        /// <summary>
        /// Purpose of the application; never null, since callers write Purpose.ToString().
        /// </summary>
        public string Purpose { get; set; } = string.Empty;
    }
}
