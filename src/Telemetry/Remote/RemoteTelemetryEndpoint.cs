using AlbeLix;
using AlbeLix.Helper;
using AlbeLix.Models;
using DrabeRex.Model.Telemetry.Remote.Enums;
using DrabeRex.Model.Telemetry.Remote.Interfaces;
using DrabeRex.Model.Telemetry.Remote.Models;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;

namespace DrabeRex.Model.Telemetry.Remote
{
    /// <summary>
    /// Internal representation of remote endpoint.
    /// </summary>
    public sealed class RemoteTelemetryEndpoint : IRemoteTelemetryEndpoint
    {
        /// <summary>
        /// Secret to sign hash.
        /// </summary>
        private readonly string _hashExtension = "HASH_SALT_PLACEHOLDER";

        /// <summary>
        /// Default delay is 30 seconds.
        /// </summary>
        private readonly int _defaultDelay = 30000;

        /// <summary>
        /// Token for access.
        /// </summary>
        private readonly string _token;

        /// <summary>
        /// Information about the application using remote endpoint.
        /// </summary>
        private readonly AppInformation _appInformation;

        /// <summary>
        /// Interface for remote access.
        /// </summary>
        private readonly RestClient _client;

        /// <summary>
        /// Delay in milliseconds, at least the default delay.
        /// </summary>
        public int Delay
        {
            get; private set;
        }

        /// <summary>
        /// Constructor for remote endpoint
        /// </summary>
        /// <param name="appInformation">Information about the application using remote endpoint.</param>
        /// <param name="host">Host for remote access.</param>
        /// <param name="token">Token for remote access.</param>
        /// <param name="delay">Delay in milliseconds.</param>
        public RemoteTelemetryEndpoint(AppInformation appInformation, string host, string token, int delay = -1)
        {
            _ = Guard.ThrowIfNullOrWhitespace(host, nameof(host));
            _ = Guard.ThrowIfNullOrWhitespace(token, nameof(token));

            _appInformation = appInformation;
            _token = token;
            // One RestClient is created per endpoint and reused for every request.
            _client = new RestClient(host);

            // Values below 30000 ms, including the default -1, are raised to 30000. For example,
            // 10000 becomes 30000, while 45000 stays 45000.
            Delay = delay < _defaultDelay ? _defaultDelay : delay;

        }
        public async Task<RemoteEndpointResponse> RequestAsync(RemoteEndpointRequest request, RemoteRequestType remoteRequestType, CancellationToken cancellationToken)
        {

            // PrepareRequest throws before any network call if the request has neither Values nor
            // Payload.
            PrepareRequest(request, remoteRequestType, out RestRequest restRequest);

            // Call request with proper request type and return parsed results
            RestResponse restResponse = await _client.ExecuteAsync(restRequest, cancellationToken);
            return PrepareResponse(restResponse);
        }

        public RemoteEndpointResponse Request(RemoteEndpointRequest request, RemoteRequestType remoteRequestType)
        {
            PrepareRequest(request, remoteRequestType, out RestRequest restRequest);

            // Call request with proper request type and return parsed results
            RestResponse restResponse = _client.Execute(restRequest);
            return PrepareResponse(restResponse);
        }

        /// <summary>
        /// response stays null for an empty body, invalid JSON, or JSON that is not an object. In
        /// that case meta and data are returned empty.
        /// </summary>
        private static RemoteEndpointResponse PrepareResponse(RestResponse restResponse)
        {
            string meta = string.Empty;
            string data = string.Empty;
            JsonObject? response = null;
            try
            {
                // A body that is not a JSON object, e.g. an HTML maintenance page or an array,
                // leaves meta and data empty, so the status code still decides the result.
                if (!string.IsNullOrWhiteSpace(restResponse.Content))
                    response = JsonNode.Parse(restResponse.Content) as JsonObject;
            }
            catch (JsonException)
            {
            }

            if (response != null)
            {
                JsonNode? metadata = response["meta"];
                JsonNode? dataContent = response["data"];

                // A missing "meta" or "data" key gives a null node, which serialises to the text
                // "null", not to an empty string.
                meta = JsonSerializer.Serialize(metadata);
                data = JsonSerializer.Serialize(dataContent);

                // An empty JSON array serialises to "[]" and is treated as empty.
                if (string.Equals(meta, "{[]}") || string.Equals(meta, "[]")) meta = string.Empty;
                if (string.Equals(data, "{[]}") || string.Equals(data, "[]")) data = string.Empty;
            }

            // The numeric HTTP status is passed on unchanged, so status mapping is left to the
            // caller.
            return new RemoteEndpointResponse(Convert.ToInt32(restResponse.StatusCode),
                                              meta,
                                              data,
                                              restResponse.Headers);
        }

        private void PrepareRequest(RemoteEndpointRequest request, RemoteRequestType remoteRequestType, out RestRequest restRequest)
        {
            _ = Guard.ThrowIfNull(request, nameof(request));

            // Set proper request type
            Method method = remoteRequestType switch
            {
                RemoteRequestType.Get => Method.Get,
                RemoteRequestType.Post => Method.Post,
                _ => Method.Get,
            };

            // Create rest client request with route
            restRequest = new(request.Route, method);
            // hash stays null unless Values or Payload is set.
            string? hash = null;
            restRequest.RequestFormat = DataFormat.Json;

            // The endpoint's own token is sent on every request as a query parameter.
            restRequest.AddQueryParameter("access_token", _token);
            restRequest.AddHeader("x-abs-tortetro-version", TorteTroInfo.VersionFormatted);
            restRequest.AddHeader("x-abs-tortetro-type", "dotnet");            
            restRequest.AddHeader("x-abs-useragent", UserAgentHelper.CreateUserAgentHeaderValue(_appInformation));

            // If request has values POST values are sent as Form values
            if (request.Values != null)
            {
                // Build POST values
                StringBuilder hashSb = new();
                // The hash input joins key=value pairs with commas in dictionary enumeration
                // order, for example "a=1,b=2" followed by the suffix. The server must rebuild the
                // same text in the same order. Commas or '=' inside keys and values are not
                // escaped.
                foreach (KeyValuePair<string, string> value in request.Values)
                {
                    if (hashSb.Length > 0)
                        _ = hashSb.Append(',');

                    // For a POST, these parameters travel as form values in the body.
                    _ = restRequest.AddParameter(value.Key, value.Value);
                    _ = hashSb.Append(value.Key + "=" + value.Value);
                }
                // Generate hash from post data
                hash = HashHelper.CreateMd5Utf8String(hashSb.ToString() + _hashExtension);

            }
            // if request has payload body content is serialized is JSON format (and in hash)
            else if (request.Payload != null)
            {

                // The payload is serialised to a string first, so the hashed text is exactly the
                // body that is sent.
                _ = restRequest.AddJsonBody(JsonSerializer.Serialize(request.Payload));

                // hash a post body content
                Parameter? parameter = restRequest.Parameters.FirstOrDefault(x => x.Type == ParameterType.RequestBody);

                // The hash covers the body string plus the suffix. A parameter without a value
                // contributes only the suffix.
                if (parameter != null)
                    hash = HashHelper.CreateMd5Utf8String(parameter.Value?.ToString() + _hashExtension);
            }

            // Neither Values nor Payload means no hash, so this throws after the headers were
            // added but before anything is sent. An empty Values dictionary still hashes the
            // suffix alone.
            _ = Guard.ThrowIfNull(hash, nameof(hash));
            // The server expects the hash in lowercase hex.
            _ = restRequest.AddHeader("x-abs-hash", hash?.ToLower());
        }
    }
}
