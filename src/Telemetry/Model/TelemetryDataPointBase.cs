using System.Text.Json.Serialization;
using DrabeRex.Model.Helper;
using DrabeRex.Model.Telemetry.Enums;

namespace DrabeRex.Model.Telemetry.Model
{
    /// <summary>
    /// Base class for telemetry data points.
    /// </summary>
    public abstract class TelemetryDataPointBase
    {
        #region Public properties

        /// <summary>
        /// Telemetry type.
        /// </summary>
        [JsonPropertyName("telemetryType")]
        [JsonRequired]
        public TelemetryType TelemetryType { get; set; }

        /// <summary>
        /// User UUID.
        /// </summary>
        [JsonPropertyName("userId")]
        public string UserId { get; set; }

        /// <summary>
        /// Session id (optional).
        /// </summary>
        [JsonPropertyName("sessionId")]
        public string SessionId { get; set; }

        #endregion
    }   
}
