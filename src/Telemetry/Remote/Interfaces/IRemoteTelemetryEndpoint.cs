using System.Threading;
using System.Threading.Tasks;
using DrabeRex.Model.Telemetry.Remote.Enums;
using DrabeRex.Model.Telemetry.Remote.Models;

namespace DrabeRex.Model.Telemetry.Remote.Interfaces
{
    /// <summary>
    /// Interface for the remote endpoint.
    /// </summary>
    public interface IRemoteTelemetryEndpoint
    {
        /// <summary>
        /// Send an async remote request. Which type of request must be provided with param remoteRequestType. 
        /// </summary>
        /// <param name="request">Request information.</param>
        /// <param name="remoteRequestType">Http request type.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>RemoteEndpointResponse with information about result of request (Task).</returns>
        Task<RemoteEndpointResponse> RequestAsync(RemoteEndpointRequest request, RemoteRequestType remoteRequestType, CancellationToken cancellationToken);

        /// <summary>
        /// Send a remote request. Which type of request must be provided with param remoteRequestType. 
        /// </summary>
        /// <param name="request">Request information.</param>
        /// <param name="remoteRequestType">Http request type.</param>
        /// <returns>RemoteEndpointResponse with information about result of request.</returns>
        RemoteEndpointResponse Request(RemoteEndpointRequest request, RemoteRequestType remoteRequestType);
    }
}
