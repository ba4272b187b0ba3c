using DrabeRex.Model.Telemetry.Local.Models;

namespace DrabeRex.Model.Telemetry.Local.Interfaces
{
    /// <summary>
    /// Interface for the local telemetry endpoint.
    /// </summary>
    public interface ILocalTelemetryEndpoint
    {
        /// <summary>
        /// Read local data from file.
        /// </summary>
        /// <returns>LocalTelemetryContainer item.</returns>
        LocalTelemetryContainer Read();

        /// <summary>
        /// Write local telemetry container data to file.
        /// </summary>
        /// <param name="data">LocalTelemetryContainer item to be saved.</param>
        void Write(LocalTelemetryContainer data);

        /// <summary>
        /// Delete last container saved file.
        /// </summary>
        void Delete();
    }
}
