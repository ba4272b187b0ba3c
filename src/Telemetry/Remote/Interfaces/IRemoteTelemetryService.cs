using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DrabeRex.Model.Telemetry.Local.Models;
using DrabeRex.Model.Telemetry.Model;
using DrabeRex.Model.Telemetry.Remote.Models;

namespace DrabeRex.Model.Telemetry.Remote.Interfaces
{
    /// <summary>
    /// Interface for the remote telemetry service.
    /// </summary>
    public interface IRemoteTelemetryService
    {
        /// <summary>
        /// Send locally saved telemetry data.
        /// </summary>
        /// <param name="localTelemetryEventData">List of locally saved events.</param>
        /// <returns>TelemetrySendResponse with information about result.</returns>
        TelemetrySendResponse SendLocalTelemetryData(List<LocalTelemetryEventData> localTelemetryEventData);

        /// <summary>
        /// Send locally saved telemetry data async.
        /// </summary>
        /// <param name="localTelemetryEventData">List of locally saved events.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>TelemetrySendResponse with information about result (Task).</returns>
        Task<TelemetrySendResponse> SendLocalTelemetryDataAsync(List<LocalTelemetryEventData> localTelemetryEventData, CancellationToken cancellationToken);

        /// <summary>
        /// Send a single request.
        /// </summary>
        /// <param name="pointBase">Telemetry data point.</param>
        /// <returns>TelemetrySendResponse with information about result.</returns>
        TelemetrySendResponse SendSingleTelemetry(TelemetryDataPointBase pointBase);
        
        /// <summary>
        /// Send a single request async.
        /// </summary>
        /// <param name="pointBase">Telemetry data point.</param>
        /// <param name="cancellationToken">Cancellation Token</param>
        /// <returns>TelemetrySendResponse with information about result (Task).</returns>
        Task<TelemetrySendResponse> SendSingleTelemetryAsync(TelemetryDataPointBase pointBase, CancellationToken cancellationToken);
    }
}
