using System.Threading;
using System.Threading.Tasks;
using DrabeRex.Model.Telemetry.Model;
using DrabeRex.Model.Telemetry.Remote.Enums;

namespace DrabeRex.Model.Telemetry.Interfaces
{
    /// <summary>
    /// Interface for a telemetry manager.
    /// </summary>
    public interface ITelemetryManager
    {
        /// <summary>
        /// Send a telemetry event async.
        /// </summary>
        /// <param name="pointBase">Telemetry data point.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>TelemetrySendStatus which indicates state of send process (Task).</returns>
        Task<TelemetrySendStatus> SendTelemetryDataPointAsync(TelemetryDataPointBase pointBase, CancellationToken cancellationToken);

        /// <summary>
        /// Send a telemetry event.
        /// </summary>
        /// <param name="pointBase">Telemetry data point.</param>
        /// <returns>TelemetrySendStatus which indicates state of send process.</returns>
        TelemetrySendStatus SendTelemetryDataPoint(TelemetryDataPointBase pointBase);

        /// <summary>
        /// Add telemetry datapoint to local telemetry container.
        /// </summary>
        /// <param name="pointBase">Telemetry data point.</param>
        void AddLocalTelemetryDataPoint(TelemetryDataPointBase pointBase);

        /// <summary>
        /// Sends all currently saved local telemetry data async.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>TelemetrySendStatus which indicates state of send process (Task).</returns>
        Task<TelemetrySendStatus> SendLocalTelemetryAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Sends all currently saved local telemetry data.
        /// </summary>
        /// <param name="force">Force sending of local telemetry data. This forces the send even if flow id condition is not met. Default is false.</param>
        /// <returns>TelemetrySendStatus which indicates state of send process.</returns>
        TelemetrySendStatus SendLocalTelemetry(bool force = false);

        /// <summary>
        /// Reset all currently saved local telemetry data.
        /// </summary>
        void ResetLocalTelemetry();

        /// <summary>
        /// Get amount of locally saved telemetry data entries.
        /// </summary>
        /// <returns>Amount of telemetry data entries.</returns>
        int GetTelemetryEntryCount();

        /// <summary>
        /// Set telemetry flow id threshold.
        /// </summary>
        /// <param name="threshold">New telemetry flow id threshold.</param>
        void SetFlowIdThreshold(int threshold);
    }
}
