using System;
using DrabeRex.Model.Telemetry.Local.Models;
using DrabeRex.Model.Telemetry.Model;

namespace DrabeRex.Model.Telemetry.Local.Interfaces
{
    /// <summary>
    /// Interface for the local telemetry service.
    /// </summary>
    public interface ILocalTelemetryService
    {
        /// <summary>
        /// Add telemetry data to list of locally saved data.
        /// </summary>
        /// <param name="telemetryDataPointBase">Telemetry data point with data to be saved.</param>
        void AddTelemetryData(TelemetryDataPointBase telemetryDataPointBase);

        /// <summary>
        /// Get locally saved telemetry container data.
        /// </summary>
        /// <returns>Current locally saved telemetry container.</returns>
        LocalTelemetryContainer GetTelemetryContainer();

        /// <summary>
        /// Clear all collected events and event data without deleting container and its data.
        /// </summary>
        void ClearTelemetryContainerData();

        /// <summary>
        /// Reset telemetry container. Delete last saved file and creates new container.
        /// </summary>
        void ResetTelemetryContainer();

        /// <summary>
        /// Set retry after date and time.
        /// </summary>
        /// <param name="dateTime">New date and time.</param>
        void SetRetryAfterDateTime(DateTime dateTime);

        /// <summary>
        /// Set next local upload date and time.
        /// </summary>
        /// <param name="dateTime">New date and time.</param>
        void SetNextLocalUploadDateTime(DateTime dateTime);

        /// <summary>
        /// Check if telemetry call should not be sent by blocking reason RetryAfter header.
        /// </summary>
        /// <returns>True if send call blocked, else false.</returns>
        bool TelemetryCallBlockedByRetryAfterHeader();

        /// <summary>
        /// Check if telemetry call should not be sent by blocking reason NextLocalUploadDateTime.
        /// </summary>
        /// <returns>True if send call blocked, else false.</returns>
        bool TelemetryCallBlockedByNextUploadDateTime();

        /// <summary>
        /// Check if telemetry call should not be sent by blocking reason FlowId.
        /// </summary>
        /// <param name="threshold">Threshold. If FlowId is less than this value send call is blocked (return true).</param>
        /// <returns>True if send call blocked, else false.</returns>
        bool TelemetryCallBlockedByFlowId(int threshold);

        /// <summary>
        /// Set the uuid of the app instance.
        /// </summary>
        /// <param name="uuid">Uuid.</param>
        void SetUuid(string uuid);

        /// <summary>
        /// Get current uuid.
        /// </summary>
        /// <returns>Current uuid of app instance.</returns>
        string GetUuid();
    }
}
