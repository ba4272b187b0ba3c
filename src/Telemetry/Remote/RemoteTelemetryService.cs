using AlbeLix.Helper;
using CytaLin.Commons.Interfaces;
using DrabeRex.Model.Helper;
using DrabeRex.Model.Telemetry.Local.Models;
using DrabeRex.Model.Telemetry.Model;
using DrabeRex.Model.Telemetry.Remote.Enums;
using DrabeRex.Model.Telemetry.Remote.Interfaces;
using DrabeRex.Model.Telemetry.Remote.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace DrabeRex.Model.Telemetry.Remote
{
    /// <summary>
    /// Sync and async methods post to the same route and share ParseTelemetryStatus, so status
    /// mapping stays identical across them.
    /// </summary>
    public sealed class RemoteTelemetryService : IRemoteTelemetryService
    {

        /// <summary>
        /// Interface for uploading telemetry to remote endpoint.
        /// </summary>
        private readonly IRemoteTelemetryEndpoint _remoteTelemetryEndpoint;

        /// <summary>
        /// Logger for telemetry.
        /// </summary>
        private readonly ICytaLin _logger;

        /// <summary>
        /// Routes for posting telemetry.
        /// </summary>
        private readonly string _routeTelemetry = "/telemetries";

        public RemoteTelemetryService(IRemoteTelemetryEndpoint remoteTelemetryEndpoint, ICytaLin logger)
        {
            _remoteTelemetryEndpoint = remoteTelemetryEndpoint;
            _logger = logger;
        }

        /// <summary>
        /// Sends a single telemetry to remote endpoint.        
        /// </summary>
        /// <param name="pointBase">Telemetry data point.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Parsed response from remote endpoint.</returns>
        /// <exception cref="ArgumentNullException">Has been thrown in cause of null parameter</exception>
        /// <exception cref="ArgumentException">Has been thrown in cause of null or whitespace parameter</exception>
        public async Task<TelemetrySendResponse> SendSingleTelemetryAsync(TelemetryDataPointBase pointBase, CancellationToken cancellationToken)
        {
            // Only TelemetryEventDataPoint is sent. Any other data point type returns
            // UnknownDataPointClass without a request.
            _ = Guard.ThrowIfNull(pointBase, nameof(pointBase));

            // Upload data to server
            if (pointBase is TelemetryEventDataPoint point)
            {
                // Validation of request.
                _ = Guard.ThrowIfNullOrWhitespace(point.EventCategory, nameof(point.EventCategory));
                // Category, action and AppId are the required server fields, so they are checked
                // here, before any request is built.
                _ = Guard.ThrowIfNullOrWhitespace(point.EventAction, nameof(point.EventAction));
                _ = Guard.ThrowIfNullorLess(point.AppId, nameof(point.AppId));

                // Passing form values makes the endpoint hash those pairs rather than a JSON body.
                Dictionary<string, string> parameterDictionary = BuildEventParameters(point);
                RemoteEndpointRequest request = new(_routeTelemetry, parameterDictionary);

                // Wait for responses
                RemoteEndpointResponse response = await _remoteTelemetryEndpoint.RequestAsync(request, RemoteRequestType.Post, cancellationToken);

                return ParseTelemetryStatus(response);
            }
            else
            {
                return new TelemetrySendResponse(TelemetrySendStatus.UnknownDataPointClass);
            }

        }

        /// <summary>
        /// Possible Event Parameter are:
        /// telemetry_type [required], event_category [required], event_action [required], app_id [required], 
        /// event_label [optional], event_value [optional], event_date [optional], app_version [optional],
        /// event_non_interaction [optional], app_promo_tag [optional], app_purpose [optional].
        /// </summary>       
        private static Dictionary<string, string> BuildEventParameters(TelemetryEventDataPoint point)
        {
            // All values are strings. Non-string fields use their ToString output, which the
            // server has to accept as is.
            Dictionary<string, string> parameterDictionary = new()
            {
                { "telemetry_type", point.TelemetryType.ToString() },
                { "event_category", point.EventCategory },
                { "event_action", point.EventAction },
                { "app_id", point.AppId.ToString() },
                { "event_non_interaction", point.EventNonInteraction.ToString() }
            };

            // Null optional fields are omitted, while empty strings are still sent.
            if (point.EventLabel != null) parameterDictionary.Add("event_label", point.EventLabel);
            // Values within 0.01 of zero count as absent: 0.005 is dropped, and NaN fails the
            // comparison and is dropped too. 0.25 is sent as "0.25", since the invariant culture
            // always uses '.' as the separator.
            if (Math.Abs(point.EventValue) > 0.01) parameterDictionary.Add("event_value", point.EventValue.ToString(CultureInfo.InvariantCulture));
            if (point.EventDate != null) parameterDictionary.Add("event_date", point.EventDate);
            if (point.AppVersion != null) parameterDictionary.Add("app_version", point.AppVersion);
            if (point.AppPromoTag != null) parameterDictionary.Add("app_promo_tag", point.AppPromoTag);
            if (point.AppPurpose != null) parameterDictionary.Add("app_purpose", point.AppPurpose);
            // UserId is sent under the key u_uuid.
            if (point.UserId != null) parameterDictionary.Add("u_uuid", point.UserId);
            if (point.SessionId != null) parameterDictionary.Add("session_id", point.SessionId);
            return parameterDictionary;
        }

        /// <summary>
        /// Maps response to error codes.
        /// </summary>
        /// <param name="response">Raw response as RemoteEndpointResponse.</param>
        /// <returns>TelemetrySendResponse.</returns>
        private TelemetrySendResponse ParseTelemetryStatus(RemoteEndpointResponse response)
        {

            DateTime? retryAfterDateTime = null;
            if (TelemetryHelper.RetryAfterHeaderExists(response.Headers))
            {
                // Precondition: the endpoint must be the concrete RemoteTelemetryEndpoint, or this
                // cast throws InvalidCastException. Its Delay, in milliseconds and at least 30000,
                // is handed to the helper.
                retryAfterDateTime = TelemetryHelper.GetRetryAfterHeaderValue(response.Headers, ((RemoteTelemetryEndpoint)_remoteTelemetryEndpoint).Delay, _logger);
            }

            // Only 201 counts as success. 200, other 2xx codes and 0 all map to
            // GeneralServerError.
            TelemetrySendStatus status = response.ResponseCode switch
            {
                201 => TelemetrySendStatus.Ok,// Successfully created
                400 => TelemetrySendStatus.InvalidInformation,// Bad request
                403 => TelemetrySendStatus.InvalidAccess,// Forbidden
                429 => TelemetrySendStatus.TooManyRequests,// Too many requests
                500 => TelemetrySendStatus.InternalServerError,// Internal server error
                503 => TelemetrySendStatus.ServerMaintenance,// Service unavailable
                _ => TelemetrySendStatus.GeneralServerError// General error
            };

            // The retry time is returned with any status, not only with 429 or 503.
            return new TelemetrySendResponse(status, retryAfterDateTime);
        }

        /// <summary>
        /// Sends a list of local telemetry data converted to json to remote endpoint.
        /// </summary>
        /// <param name="localTelemetryEventData">List of local event telemetry data.</param>
        /// <returns>Parsed response from remote endpoint.</returns>
        /// <exception cref="ArgumentNullException">Has been thrown in cause of null parameter</exception>
        public TelemetrySendResponse SendLocalTelemetryData(List<LocalTelemetryEventData> localTelemetryEventData)
        {
            _ = Guard.ThrowIfNull(localTelemetryEventData, nameof(localTelemetryEventData));

            // Upload data to server
            RemoteEndpointRequest request = new(_routeTelemetry, null, localTelemetryEventData);

            // This blocks the calling thread until the response arrives.
            RemoteEndpointResponse response = _remoteTelemetryEndpoint.Request(request, RemoteRequestType.Post);

            return ParseTelemetryStatus(response);
        }

        /// <summary>
        /// Sends a list of local telemetry data converted to json to remote endpoint.
        /// </summary>
        /// <param name="localTelemetryEventData">List of local event telemetry data.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Parsed response from remote endpoint.</returns>
        /// <exception cref="ArgumentNullException">Has been thrown in cause of null parameter</exception>
        public async Task<TelemetrySendResponse> SendLocalTelemetryDataAsync(List<LocalTelemetryEventData> localTelemetryEventData, CancellationToken cancellationToken)
        {
            // Only null is rejected, so an empty list still causes a request.
            _ = Guard.ThrowIfNull(localTelemetryEventData, nameof(localTelemetryEventData));

            // Upload data to server
            RemoteEndpointRequest request = new(_routeTelemetry, null, localTelemetryEventData);

            // Wait for responses
            RemoteEndpointResponse response = await _remoteTelemetryEndpoint.RequestAsync(request, RemoteRequestType.Post, cancellationToken);

            return ParseTelemetryStatus(response);
        }

        /// <summary>
        /// Sends a single telemetry to remote endpoint.        
        /// </summary>
        /// <param name="pointBase">Telemetry data point.</param>
        /// <returns>Parsed response from remote endpoint.</returns>
        /// <exception cref="ArgumentNullException">Has been thrown in cause of null parameter</exception>
        /// <exception cref="ArgumentException">Has been thrown in cause of null or whitespace parameter</exception>
        public TelemetrySendResponse SendSingleTelemetry(TelemetryDataPointBase pointBase)
        {
            _ = Guard.ThrowIfNull(pointBase, nameof(pointBase));

            // Upload data to server
            if (pointBase is TelemetryEventDataPoint point)
            {
                // Validation of request.
                _ = Guard.ThrowIfNullOrWhitespace(point.EventCategory, nameof(point.EventCategory));
                _ = Guard.ThrowIfNullOrWhitespace(point.EventAction, nameof(point.EventAction));
                // Same required-field checks as the async path, so both paths reject identical
                // input.
                _ = Guard.ThrowIfNullorLess(point.AppId, nameof(point.AppId));

                Dictionary<string, string> parameterDictionary = BuildEventParameters(point);
                RemoteEndpointRequest request = new(_routeTelemetry, parameterDictionary);

                // Wait for responses
                RemoteEndpointResponse response = _remoteTelemetryEndpoint.Request(request, RemoteRequestType.Post);

                return ParseTelemetryStatus(response);
            }
            else
            {
                return new TelemetrySendResponse(TelemetrySendStatus.UnknownDataPointClass);
            }
        }
    }
}
