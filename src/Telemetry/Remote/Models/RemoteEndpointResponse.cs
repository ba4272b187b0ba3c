using RestSharp;
using System.Collections.Generic;

namespace DrabeRex.Model.Telemetry.Remote.Models
{
    public class RemoteEndpointResponse
    {
        /// <summary>
        /// HTTP Status Code.
        /// </summary>
        public int ResponseCode { get; private set; }

        /// <summary>
        /// Meta description json string.
        /// </summary>
        public string? Meta { get; private set; }

        /// <summary>
        /// Data response json string.
        /// </summary>
        public string? Data { get; private set; }

        /// <summary>
        /// Response headers.
        /// </summary>
        public IReadOnlyCollection<Parameter>? Headers { get; private set; }

        public RemoteEndpointResponse(int responseCode, string? meta, string? data, IReadOnlyCollection<Parameter>? headers)
        {
            ResponseCode = responseCode;
            Meta = meta;
            Data = data;
            Headers = headers;
        }
    }
}
