/*
 * Sends event data points either one at a time to the remote telemetry service or as a batch from
 * the local container. The local telemetry service holds the throttling state applied here: a
 * flow-id threshold, a retry-after time and a next-upload time. The constructor gives the
 * installation a persistent UUID, taken from the local registration user when valid or generated
 * and written back, and gives each instance a session id. Both are stamped on points that lack
 * them before the points are sent or stored. Server responses feed back by storing retry-after
 * times, clearing the container and scheduling the next batch upload.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlbeLix.Helper;
using CytaLin.Commons.Interfaces;
using DrabeRex.Model.Helper;
using DrabeRex.Model.Telemetry.Interfaces;
using DrabeRex.Model.Telemetry.Local.Interfaces;
using DrabeRex.Model.Telemetry.Model;
using DrabeRex.Model.Telemetry.Remote.Enums;
using DrabeRex.Model.Telemetry.Remote.Interfaces;

namespace DrabeRex.Model.Telemetry
{
    public sealed class TelemetryManager : ITelemetryManager
    {
        private readonly bool _isDebug;
        private readonly ICytaLin _logger;
        private readonly string _sessionId;
        private readonly ILocalTelemetryService _localTelemetryService;
        private readonly IRemoteTelemetryService _remoteTelemetryService;
        private readonly PrinoTia.Model.Registration.Local.Interfaces.ILocalRegistrationService
            _localRegistrationService;

        /// <summary>
        /// Static, so all instances share one value; each constructor call and SetFlowIdThreshold
        /// overwrite it for every instance.
        /// </summary>
        private static int _flowIdThreshold;

        public TelemetryManager(
            IRemoteTelemetryService remoteTelemetryService, 
            ILocalTelemetryService localTelemetryService, 
            PrinoTia.Model.Registration.Local.Interfaces.ILocalRegistrationService localRegistrationService, 
            int flowIdThreshold, 
            ICytaLin logger, 
            bool isDebug = false)
        {
            Guard.ThrowIfNull(localTelemetryService, nameof(localTelemetryService));
            Guard.ThrowIfNull(remoteTelemetryService, nameof(remoteTelemetryService));
            Guard.ThrowIfNull(localRegistrationService, nameof(localRegistrationService));
            Guard.ThrowIfLessThanNull(flowIdThreshold, nameof(flowIdThreshold));

            _localTelemetryService = localTelemetryService;
            _remoteTelemetryService = remoteTelemetryService;
            _localRegistrationService = localRegistrationService;
            _flowIdThreshold = flowIdThreshold;
            _logger = logger;
            _isDebug = isDebug;

            // A new session id per manager instance, so a new Compose-created manager starts a new
            // session.
            _sessionId = Guid.NewGuid().ToString();

            // A UUID is assigned only when none is stored. If the user's IxnoTec passes
            // TelemetryHelper.IsUuid, it is reused. Otherwise a new GUID is generated and written
            // back to the user; with a null user, it is kept only in local telemetry.
            if (string.IsNullOrWhiteSpace(_localTelemetryService.GetUuid()))
            {
                var user = _localRegistrationService.GetLocalUser();
                _localTelemetryService.SetUuid(TelemetryHelper.IsUuid(user?.IxnoTec)
                    ? user.IxnoTec
                    : SaveToRegistry(user, Guid.NewGuid()).ToString());
            }
        }

        /// <summary>
        /// Order matters: validation first, then the flow-id and retry-after blocks, which return
        /// before any network call and without stamping or storing the point, then stamping, then
        /// the send.
        /// </summary>
        public async Task<TelemetrySendStatus> SendTelemetryDataPointAsync(TelemetryDataPointBase pointBase,
            CancellationToken cancellationToken)
        {
            Guard.ThrowIfNull(pointBase, nameof(pointBase));

            ValidateTelemetryDataPoint(pointBase, "Could not send data point. Wrong base class.");

            if (_localTelemetryService.TelemetryCallBlockedByFlowId(_flowIdThreshold))
                return TelemetrySendStatus.BlockedByFlowId;

            if (_localTelemetryService.TelemetryCallBlockedByRetryAfterHeader())
            {
                return TelemetrySendStatus.TooManyRequests;
            }

            CheckPointBaseAttributes(pointBase);

            var response = await _remoteTelemetryService.SendSingleTelemetryAsync(pointBase, cancellationToken);

            // Storing the server's retry-after time lets TelemetryCallBlockedByRetryAfterHeader
            // refuse later single sends with TooManyRequests.
            if (response.RetryAfterDateTime.HasValue)
                _localTelemetryService.SetRetryAfterDateTime(response.RetryAfterDateTime.Value);

            return response.TelemetrySendStatus;
        }

        /// <summary>
        /// Synchronous twin of SendTelemetryDataPointAsync with the same check order.
        /// </summary>
        public TelemetrySendStatus SendTelemetryDataPoint(TelemetryDataPointBase pointBase)
        {
            Guard.ThrowIfNull(pointBase, nameof(pointBase));

            ValidateTelemetryDataPoint(pointBase, "Could not send data point. Wrong base class.");

            if (_localTelemetryService.TelemetryCallBlockedByFlowId(_flowIdThreshold))
                return TelemetrySendStatus.BlockedByFlowId;

            if (_localTelemetryService.TelemetryCallBlockedByRetryAfterHeader())
            {
                return TelemetrySendStatus.TooManyRequests;
            }

            CheckPointBaseAttributes(pointBase);

            var response = _remoteTelemetryService.SendSingleTelemetry(pointBase);

            if (response.RetryAfterDateTime.HasValue)
                _localTelemetryService.SetRetryAfterDateTime(response.RetryAfterDateTime.Value);

            return response.TelemetrySendStatus;
        }

        /// <summary>
        /// Storing skips every throttle check; it only validates the point and fills UserId and
        /// SessionId.
        /// </summary>
        public void AddLocalTelemetryDataPoint(TelemetryDataPointBase pointBase)
        {
            Guard.ThrowIfNull(pointBase, nameof(pointBase));

            ValidateTelemetryDataPoint(pointBase, "Could not add data point to local container. Wrong base class.");

            CheckPointBaseAttributes(pointBase);

            _localTelemetryService.AddTelemetryData(pointBase);
        }

        /// <summary>
        /// The async batch send has no force flag, so any non-Ok check result stops it.
        /// </summary>
        public async Task<TelemetrySendStatus> SendLocalTelemetryAsync(CancellationToken cancellationToken)
        {
            var telemetryContainer = _localTelemetryService.GetTelemetryContainer();
            var checkResult = CheckLocalTelemetryRequest(telemetryContainer);
            if (checkResult != TelemetrySendStatus.Ok) return checkResult;

            var response = await _remoteTelemetryService.SendLocalTelemetryDataAsync(
                telemetryContainer.LocalTelemetryEventData, cancellationToken);

            return PostProcessingResponse(response);
        }

        public TelemetrySendStatus SendLocalTelemetry(bool force = false)
        {
            var telemetryContainer = _localTelemetryService.GetTelemetryContainer();
            var checkResult = CheckLocalTelemetryRequest(telemetryContainer);
            // Only BlockedByNextUploadDateTime can be overridden. With force=true and that status,
            // the condition is true && (false || false), so the upload proceeds. With NoData or
            // BlockedByFlowId, the second clause stays true and that status is returned.
            if (checkResult != TelemetrySendStatus.Ok &&
                (!force || checkResult != TelemetrySendStatus.BlockedByNextUploadDateTime))
                return checkResult;

            var response =
                _remoteTelemetryService.SendLocalTelemetryData(telemetryContainer.LocalTelemetryEventData);

            return PostProcessingResponse(response);
        }

        private TelemetrySendStatus CheckLocalTelemetryRequest(
            Local.Models.LocalTelemetryContainer telemetryContainer)
        {
            // Checked in order: empty data, flow-id block, then next-upload date, so the first
            // matching reason is the one reported.
            if (telemetryContainer.LocalTelemetryEventData?.Count == 0)
                return TelemetrySendStatus.NoData;

            if (_localTelemetryService.TelemetryCallBlockedByFlowId(_flowIdThreshold))
                return TelemetrySendStatus.BlockedByFlowId;

            if (_localTelemetryService.TelemetryCallBlockedByNextUploadDateTime())
                return TelemetrySendStatus.BlockedByNextUploadDateTime;

            return TelemetrySendStatus.Ok;
        }

        private TelemetrySendStatus PostProcessingResponse(Remote.Models.TelemetrySendResponse response)
        {
            // The container is cleared on Ok and also on InternalServerError, so entries are
            // dropped after a server error; any other status keeps them for the next attempt.
            if (response.TelemetrySendStatus == TelemetrySendStatus.InternalServerError
                || response.TelemetrySendStatus == TelemetrySendStatus.Ok)
            {
                _localTelemetryService.ClearTelemetryContainerData();
            }

            // Every batch response sets the next upload time: the server's retry-after time if one
            // was given, otherwise now plus 30 seconds in debug or now plus 2 days.
            _localTelemetryService.SetNextLocalUploadDateTime(response.RetryAfterDateTime ?? (_isDebug ? DateTime.Now.AddSeconds(30) : DateTime.Now.AddDays(2)));
            return response.TelemetrySendStatus;
        }

        /// <summary>
        /// After the reset, an empty UUID is restored the same way the constructor assigns it, so
        /// points stay tied to one installation id.
        /// </summary>
        public void ResetLocalTelemetry()
        {
            _localTelemetryService.ResetTelemetryContainer();

            if (string.IsNullOrWhiteSpace(_localTelemetryService.GetUuid()))
            {
                var user = _localRegistrationService.GetLocalUser();
                _localTelemetryService.SetUuid(TelemetryHelper.IsUuid(user?.IxnoTec)
                    ? user.IxnoTec
                    : SaveToRegistry(user, Guid.NewGuid()).ToString());
            }
        }

        /// <summary>
        /// Writes the GUID into the user's IxnoTec and saves it through SetLocalUser. With a null
        /// user, the GUID is only returned and nothing is persisted.
        /// </summary>
        private Guid SaveToRegistry(PrinoTia.Model.Models.User user, Guid guid)
        {
            if (user != null)
            {
                user.IxnoTec = guid.ToString();
                _localRegistrationService?.SetLocalUser(user);
            }

            return guid;
        }

        /// <summary>
        /// A container without a list counts as 0 entries.
        /// </summary>
        public int GetTelemetryEntryCount()
        {
            var telemetryContainer = _localTelemetryService.GetTelemetryContainer();
            return telemetryContainer.LocalTelemetryEventData?.Count ?? 0;
        }

        public void SetFlowIdThreshold(int threshold)
        {
            // Rejects thresholds outside 0 to 100 before overwriting the shared static value.
            Guard.ThrowIfOutOfBounds(threshold, 0, 100, nameof(threshold));
            _flowIdThreshold = threshold;
        }

        /// <summary>
        /// Only TelemetryEventDataPoint gets field checks: a non-blank category and action, and an
        /// AppId checked by ThrowIfNullorLess. Any other type logs errorMessage and then gets only
        /// the null guard.
        /// </summary>
        private void ValidateTelemetryDataPoint(TelemetryDataPointBase pointBase,
            string errorMessage = "Could not send data point. Wrong base class.")
        {
            if (pointBase is TelemetryEventDataPoint point)
            {
                Guard.ThrowIfNullOrWhitespace(point.EventCategory, nameof(point.EventCategory));
                Guard.ThrowIfNullOrWhitespace(point.EventAction, nameof(point.EventAction));
                Guard.ThrowIfNullorLess(point.AppId, nameof(point.AppId));
            }
            else
            {
                _logger?.Error(errorMessage);
                Guard.ThrowIfNull(pointBase, nameof(pointBase));
            }
        }

        /// <summary>
        /// Mutates the point in place, so a caller that reuses the object sees the UserId and
        /// SessionId filled in here.
        /// </summary>
        private void CheckPointBaseAttributes(TelemetryDataPointBase pointBase)
        {
            if (string.IsNullOrWhiteSpace(pointBase.UserId))
            {
                pointBase.UserId = _localTelemetryService.GetUuid();
            }

            if (string.IsNullOrWhiteSpace(pointBase.SessionId))
            {
                pointBase.SessionId = _sessionId;
            }
        }
    }
}
