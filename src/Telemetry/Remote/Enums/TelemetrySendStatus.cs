/*
 * Lists the outcomes a telemetry send can report, from server and local errors through blocking
 * reasons to Ok; ITelemetryManager's send methods return it.
 */
namespace DrabeRex.Model.Telemetry.Remote.Enums
{
    /// <summary>
    /// Result of processing telemetry send call.
    /// </summary>
    public enum TelemetrySendStatus
    {
        InvalidInformation,
        InvalidAccess,
        TooManyRequests,
        LocalException,
        InternalServerError,
        GeneralServerError,
        ServerMaintenance,
        UnknownDataPointClass,
        BlockedByFlowId,
        BlockedByNextUploadDateTime,
        NoData,
        Ok
    }
}
