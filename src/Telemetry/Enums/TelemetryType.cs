using System.Text.Json.Serialization;
using AlbeLix;

namespace DrabeRex.Model.Telemetry.Enums
{
    /// <summary>
    /// Telemetry type.
    /// </summary>
    public enum TelemetryType
    {
        /// <summary>
        /// Only Event exists; the local container stores only data points of this kind.
        /// </summary>
        Event
    }
}
