using DrabeRex.Model.Telemetry.Local.Models;
using System.Collections.Generic;

namespace DrabeRex.Model.Telemetry.Remote.Models;
/// <summary>
/// When Values is non-null, it is sent as form parameters and Payload is ignored. With neither set,
/// the endpoint throws while preparing the request.
/// </summary>
public class RemoteEndpointRequest
{
    /// <summary>
    /// Route to send request to.
    /// </summary>
    public string Route { get; }

    /// <summary>
    /// Access token copied from URL.
    /// </summary>
    public string? AccessToken { get; }

    /// <summary>
    /// Dictionary with key value pairs for POST values.
    /// </summary>
    public Dictionary<string, string>? Values { get; }

    /// <summary>
    /// List of request payload for POST requests.
    /// </summary>
    public List<LocalTelemetryEventData>? Payload { get; }

    public RemoteEndpointRequest(string route, Dictionary<string, string>? values, List<LocalTelemetryEventData>? payload = null, string? accessToken = null)
    {
        Route = route;
        Values = values;
        Payload = payload;
        AccessToken = accessToken;
    }
}
