namespace DrabeRex.Model.Telemetry.Remote.Enums
{
    /// <summary>
    /// Remote request type.
    /// </summary>
    public enum RemoteRequestType
    {
        /// <summary>
        /// Selects the HTTP method passed to IRemoteTelemetryEndpoint.
        /// </summary>
        Post,
        Get
    }
}
