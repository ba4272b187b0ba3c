/*
 * Provides a static entry point for event telemetry. Compose builds a TelemetryManager from local
 * telemetry storage, a remote endpoint and local registration data, then starts a 15-minute timer
 * that uploads stored entries. After that, each send method builds an event data point from the
 * stored AppInformation. It then pushes the point straight to the remote service, queues it
 * locally, or tries the push and queues the point if it fails. All shared state sits in static
 * fields that Compose sets once under LockObject, and every public call first runs CheckComposed.
 * When AppInformation.DebugMode is true, each operation returns early with Ok, -1 or nothing, and
 * the timer is never started.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using AlbeLix.Helper;
using AlbeLix.Models;
using CytaLin.Commons.Interfaces;
using PrinoTia.Model.Registration.Local;
using PrinoTia.Model.Providers;
using DrabeRex.Model.Helper;
using DrabeRex.Model.Telemetry;
using DrabeRex.Model.Telemetry.Enums;
using DrabeRex.Model.Telemetry.Interfaces;
using DrabeRex.Model.Telemetry.Local;
using DrabeRex.Model.Telemetry.Model;
using DrabeRex.Model.Telemetry.Remote;
using DrabeRex.Model.Telemetry.Remote.Enums;

namespace DrabeRex
{
    public static class DrabeRexFacade
    {
        private static readonly object _lockObject;
        private static readonly string _accessToken;
        private static readonly string _remoteTelemetryHost;
        /// <summary>
        /// Only decides whether CheckComposed throws or logs; it is separate from
        /// AppInformation.DebugMode, which the send and store paths check.
        /// </summary>
        private static readonly bool _debugMode;


        /// <summary>
        /// Every lock in this class goes through this property so all callers share the single lock
        /// object.
        /// </summary>
        private static object LockObject
        {
            get
            {
                return _lockObject;
            }
        }

        /// <summary>
        /// True only after a Compose call has run to its end without throwing.
        /// </summary>
        public static bool IsComposed
        {
            get { return _isComposed; }
        }

        /// <summary>
        /// Fixed values are set here, before any Compose call, so every Compose overload sees the
        /// same lock, token and host.
        /// </summary>
        static DrabeRexFacade()
        {
            _lockObject = new object();
            _accessToken = "***REMOVED***";
            // Reads the remote host from the DRABEREX_TELEMETRY_HOST environment variable and
            // falls back to a built-in default when that variable is unset.
            _remoteTelemetryHost = Environment.GetEnvironmentVariable("DRABEREX_TELEMETRY_HOST") ?? "https://datahub.example/v1";
            _debugMode = false;
        }

        /// <summary>
        /// Written only inside Compose while LockObject is held; the other methods read it without
        /// taking the lock.
        /// </summary>
        private static bool _isComposed;
        private static ICytaLin _logger;
        private static AppInformation _appInformation;
        private static ITelemetryManager _telemetryManager;
        /// <summary>
        /// Handed to every async manager call; it comes from the source created in Compose, so it
        /// has a value only after composition.
        /// </summary>
        private static CancellationToken _cancellationToken;
        private static CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Passes a null local file name, which leaves LocalTelemetryEndpoint to pick its default
        /// file.
        /// </summary>
        public static void Compose(AppInformation appInformation, CultureInfo cultureInfo, int flowIdThreshold,
            ICytaLin logger)
        {
            Compose(appInformation, cultureInfo, flowIdThreshold, null, logger);
        }

        public static void Compose(AppInformation appInformation, CultureInfo cultureInfo, int flowIdThreshold,
            string localTelemetryFileName, ICytaLin logger)
        {
            // Any exception is logged through the logger argument and swallowed, so _isComposed
            // stays false and a later Compose call can try again.
            try
            {
                lock (LockObject)
                {
                    // Once composed, further calls are no-ops and their arguments are ignored,
                    // even if they differ.
                    if (_isComposed)
                        return;

                    Guard.ThrowIfNull(appInformation, nameof(appInformation));
                    Guard.ThrowIfNull(cultureInfo, nameof(cultureInfo));
                    Guard.ThrowIfLessThanNull(flowIdThreshold, nameof(flowIdThreshold));

                    _logger = logger;
                    _appInformation = appInformation;

                    // The local telemetry file and the registration data both live under the
                    // company's local app data folder.
                    var localAppDataDir = ApplicationPathHelper.GetCompanyLocalAppDataPath(appInformation.CompanyName);

                    var localTelemetryEndpoint = new LocalTelemetryEndpoint(localAppDataDir, localTelemetryFileName);
                    var localTelemetryService = new LocalTelemetryService(localTelemetryEndpoint, _logger);

                    var remoteTelemetryEndpoint =
                        new RemoteTelemetryEndpoint(appInformation, _remoteTelemetryHost, _accessToken, -1);
                    var remoteTelemetryService = new RemoteTelemetryService(remoteTelemetryEndpoint, _logger);

                    var localRegistrationEndpoint =
                        new PrinoTia.Model.Registration.Local.LocalRegistrationEndpoint(localAppDataDir);
                    var localRegistrationService =
                        new PrinoTia.Model.Registration.Local.LocalRegistrationService(
                            localRegistrationEndpoint, new RegistrationTimeProvider());

                    // The TelemetryManager constructor assigns the installation UUID, so
                    // registration data is read here during Compose.
                    _telemetryManager = new TelemetryManager(remoteTelemetryService, localTelemetryService,
                        localRegistrationService, flowIdThreshold, _logger, _appInformation.DebugMode);

                    // 1000 * 60 * 15 = 900,000 ms, which is 15 minutes; System.Timers.Timer raises
                    // Elapsed on a thread-pool thread, not on the caller's thread.
                    System.Timers.Timer timer = new System.Timers.Timer {Interval = 1000 * 60 * 15};
                    timer.Elapsed += TimerOnElapsed;
                    // In DebugMode the timer is created and subscribed but never started, so no
                    // periodic uploads happen.
                    if (!_appInformation.DebugMode)
                    {
                        timer.Start();
                    }

                    _cancellationTokenSource = new CancellationTokenSource();
                    _cancellationToken = _cancellationTokenSource.Token;

                    // Set last, so a failure in any earlier step leaves the facade uncomposed.
                    _isComposed = true;
                }
            }
            catch (Exception e)
            {
                logger?.Error(e);
            }
        }

        /// <summary>
        /// Periodic upload of locally queued entries, run only while UploadMutex.Register returns
        /// true and followed by Unregister.
        /// </summary>
        private static void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            bool isRegistered = UploadMutex.Register();
            if (isRegistered)
            {
                // The count is read before sending because a successful upload clears the
                // container; the Ok log therefore reports how many entries were pending, for
                // example 12 entries queued, upload Ok, log "#4 - (12)".
                int count = GetTelemetryEntryCount();

                // Not forced, so an upload is skipped while the next-upload date has not passed
                // and returns BlockedByNextUploadDateTime.
                var sendStatus = SendLocalTelemetry();
                // The log level follows the outcome: errors for access, local and server failures,
                // warnings for throttling and flow-id blocks, debug for no data and success, and
                // info for waiting on the next upload time.
                switch (sendStatus)
                {
                    case TelemetrySendStatus.InvalidInformation:
                    case TelemetrySendStatus.InvalidAccess:
                    case TelemetrySendStatus.LocalException:
                        _logger?.Error($"#1 - ({sendStatus})");
                        break;
                    case TelemetrySendStatus.InternalServerError:
                    case TelemetrySendStatus.GeneralServerError:
                    case TelemetrySendStatus.UnknownDataPointClass:
                        _logger?.Error($"#1 - ({sendStatus})");
                        break;
                    case TelemetrySendStatus.TooManyRequests:
                    case TelemetrySendStatus.ServerMaintenance:
                    case TelemetrySendStatus.BlockedByFlowId:
                        _logger?.Warn($"#2 - ({sendStatus})");
                        break;
                    case TelemetrySendStatus.NoData:
                        _logger?.Debug($"#3 - ({sendStatus})");
                        break;
                    case TelemetrySendStatus.Ok:
                        _logger?.Debug($"#4 - ({count})");
                        break;
                    case TelemetrySendStatus.BlockedByNextUploadDateTime:
                        _logger?.Info($"#5 - ({sendStatus})");
                        break;
                    default:
                        break;
                }


                UploadMutex.Unregister();
            }
            else
            {
                _logger?.Info("#5 - Transfer of telemetry data not allowed.");
            }
        }


        /// <summary>
        /// The send date comes from TelemetryHelper.GetDateTime when eventDate is null. Any
        /// exception, including a failed category, action or AppId check inside TelemetryManager,
        /// becomes LocalException instead of being thrown.
        /// </summary>
        public static async Task<TelemetrySendStatus> SendEventTelemetryAsync(string eventCategory, string eventAction,
            string eventLabel = null, double eventValue = 0, DateTime? eventDate = null, bool eventNonInteraction = false)
        {
            CheckComposed();
            if (_appInformation.DebugMode) return TelemetrySendStatus.Ok;
            try
            {
                var date = TelemetryHelper.GetDateTime(eventDate);

                // AppId, version string, promo tag and the Purpose text come from the
                // AppInformation stored at Compose, so callers supply only the event details.
                var point = new TelemetryEventDataPoint(
                    TelemetryType.Event,
                    eventCategory,
                    eventAction,
                    _appInformation.AppId,
                    eventLabel,
                    eventValue,
                    date,
                    _appInformation.VersionString,
                    _appInformation.PromoTag,
                    _appInformation.Purpose.ToString(),
                    null,
                    eventNonInteraction);

                // Uses the facade-wide cancellation token rather than one from the caller.
                return await _telemetryManager.SendTelemetryDataPointAsync(point, _cancellationToken);
            }
            catch (Exception exception)
            {
                _logger?.Error("#1", exception);

                return TelemetrySendStatus.LocalException;
            }
        }

        /// <summary>
        /// Forwards with a null label, value 0 and a null date, so the date is resolved by
        /// TelemetryHelper.GetDateTime.
        /// </summary>
        public static async Task<TelemetrySendStatus> SendEventTelemetryAsync(string eventCategory, string eventAction,
            bool eventNonInteraction)
        {
            CheckComposed();
            if (_appInformation.DebugMode) return TelemetrySendStatus.Ok;
            return await SendEventTelemetryAsync(eventCategory, eventAction, null, 0, null, eventNonInteraction);
        }

        /// <summary>
        /// Synchronous twin of the async event send; it has the same DebugMode shortcut and the
        /// same LocalException mapping.
        /// </summary>
        public static TelemetrySendStatus SendEventTelemetry(string eventCategory, string eventAction,
            string eventLabel = null, double eventValue = 0, DateTime? eventDate = null, bool eventNonInteraction = false)
        {
            CheckComposed();
            if (_appInformation.DebugMode) return TelemetrySendStatus.Ok;
            try
            {
                var date = TelemetryHelper.GetDateTime(eventDate);

                var point = new TelemetryEventDataPoint(
                    TelemetryType.Event,
                    eventCategory,
                    eventAction,
                    _appInformation.AppId,
                    eventLabel,
                    eventValue,
                    date,
                    _appInformation.VersionString,
                    _appInformation.PromoTag,
                    _appInformation.Purpose.ToString(),
                    null,
                    eventNonInteraction);

                // The manager may return BlockedByFlowId or TooManyRequests without contacting the
                // server.
                return _telemetryManager.SendTelemetryDataPoint(point);
            }
            catch (Exception exception)
            {
                _logger?.Error("#1", exception);

                return TelemetrySendStatus.LocalException;
            }
        }

        public static TelemetrySendStatus SendEventTelemetry(string eventCategory, string eventAction,
            bool eventNonInteraction)
        {
            CheckComposed();
            if (_appInformation.DebugMode) return TelemetrySendStatus.Ok;
            return SendEventTelemetry(eventCategory, eventAction, null, 0, null, eventNonInteraction);
        }

        /// <summary>
        /// Queues the point in the local container with no network call and no throttle checks.
        /// Failures are logged and swallowed, and because nothing is returned, the caller cannot
        /// tell that the point was lost.
        /// </summary>
        public static void AddLocalEventTelemetry(string eventCategory, string eventAction, string eventLabel = null,
            double eventValue = 0, DateTime? eventDate = null, bool eventNonInteraction = false)
        {
            CheckComposed();
            if (_appInformation.DebugMode) return;
            try
            {
                var date = TelemetryHelper.GetDateTime(eventDate);

                var point = new TelemetryEventDataPoint(
                    TelemetryType.Event,
                    eventCategory,
                    eventAction,
                    _appInformation.AppId,
                    eventLabel,
                    eventValue,
                    date,
                    _appInformation.VersionString,
                    _appInformation.PromoTag,
                    _appInformation.Purpose.ToString(),
                    null,
                    eventNonInteraction);

                _telemetryManager.AddLocalTelemetryDataPoint(point);
            }
            catch (Exception exception)
            {
                _logger?.Error("#1", exception);
            }
        }

        public static void AddLocalEventTelemetry(string eventCategory, string eventAction, bool eventNonInteraction)
        {
            CheckComposed();
            if (_appInformation.DebugMode) return;
            AddLocalEventTelemetry(eventCategory, eventAction, null, 0, null, eventNonInteraction);
        }

        /// <summary>
        /// Private async counterpart of SendLocalTelemetry with no force option, so the next-upload
        /// date always applies.
        /// </summary>
        private static async Task<TelemetrySendStatus> SendLocalTelemetryAsync()
        {
            CheckComposed();
            if (_appInformation.DebugMode) return TelemetrySendStatus.Ok;
            try
            {
                return await _telemetryManager.SendLocalTelemetryAsync(_cancellationToken);
            }
            catch (Exception exception)
            {
                _logger?.Error("#1", exception);

                return TelemetrySendStatus.LocalException;
            }
        }

        /// <summary>
        /// With force set to true, a batch upload goes out even before the next-upload date, but
        /// NoData and BlockedByFlowId still stop it.
        /// </summary>
        public static TelemetrySendStatus SendLocalTelemetry(bool force = false)
        {
            CheckComposed();
            if (_appInformation.DebugMode) return TelemetrySendStatus.Ok;
            try
            {
                return _telemetryManager.SendLocalTelemetry(force);
            }
            catch (Exception exception)
            {
                _logger?.Error("#1", exception);

                return TelemetrySendStatus.LocalException;
            }
        }

        /// <summary>
        /// Tries an immediate send and queues the same event locally on any non-Ok status. For
        /// example, BlockedByFlowId, TooManyRequests or LocalException all leave the event for a
        /// later timer upload.
        /// </summary>
        public static async Task SendOrAddEventTelemetryAsync(string eventCategory, string eventAction,
            string eventLabel = null, double eventValue = 0,
            DateTime? eventDate = null, bool eventNonInteraction = false)
        {
            CheckComposed();
            if (_appInformation.DebugMode) return;
            try
            {
                var status = await SendEventTelemetryAsync(eventCategory, eventAction, eventLabel, eventValue,
                    eventDate, eventNonInteraction);
                if (status != TelemetrySendStatus.Ok)
                    AddLocalEventTelemetry(eventCategory, eventAction, eventLabel, eventValue, eventDate,
                        eventNonInteraction);
            }
            catch (Exception exception)
            {
                _logger?.Error("#1", exception);

                // Nested so that a failure while queueing is logged as "#2" and never leaves this
                // method.
                try
                {
                    AddLocalEventTelemetry(eventCategory, eventAction, eventLabel, eventValue, eventDate,
                        eventNonInteraction);
                }
                catch (Exception e)
                {
                    _logger?.Error("#2", e);
                }
            }
        }

        /// <summary>
        /// Synchronous twin of SendOrAddEventTelemetryAsync with the same fallback to the local
        /// container.
        /// </summary>
        public static void SendOrAddEventTelemetry(string eventCategory, string eventAction,
            string eventLabel = null, double eventValue = 0,
            DateTime? eventDate = null, bool eventNonInteraction = false)
        {
            CheckComposed();
            if (_appInformation.DebugMode) return;
            try
            {
                var status = SendEventTelemetry(eventCategory, eventAction, eventLabel, eventValue, eventDate,
                    eventNonInteraction);
                if (status != TelemetrySendStatus.Ok)
                    AddLocalEventTelemetry(eventCategory, eventAction, eventLabel, eventValue, eventDate,
                        eventNonInteraction);
            }
            catch (Exception exception)
            {
                _logger?.Error("#1", exception);


                try
                {
                    AddLocalEventTelemetry(eventCategory, eventAction, eventLabel, eventValue, eventDate,
                        eventNonInteraction);
                }
                catch (Exception e)
                {
                    _logger?.Error("#2", e);
                }
            }
        }

        /// <summary>
        /// Clears the local container through the manager; in DebugMode nothing is touched.
        /// </summary>
        public static void ResetLocalTelemetry()
        {
            CheckComposed();
            if (_appInformation.DebugMode) return;
            try
            {
                _telemetryManager.ResetLocalTelemetry();
            }
            catch (Exception exception)
            {
                _logger?.Error("#1", exception);
            }
        }

        /// <summary>
        /// Returns -1 in DebugMode or when counting throws, and 0 when the container holds no
        /// entries or no list.
        /// </summary>
        public static int GetTelemetryEntryCount()
        {
            CheckComposed();
            if (_appInformation.DebugMode) return -1;
            try
            {
                return _telemetryManager.GetTelemetryEntryCount();
            }
            catch (Exception exception)
            {
                _logger?.Error("#1", exception);
            }

            return -1;
        }

        /// <summary>
        /// The compiler fills caller with the calling member's name. This method does not stop the
        /// calling method. With _debugMode false, as the static constructor sets it, a missing
        /// Compose is only logged.
        /// </summary>
        private static void CheckComposed([CallerMemberName] string caller = null)
        {
            if (!_isComposed)
            {
                if (string.IsNullOrWhiteSpace(caller))
                {
                    _logger?.Error("Telemetry compose check failed at an unknown method.");
                }
                else
                {
                    if (_debugMode)
                        throw new InvalidOperationException($"Call Compose() before {caller}");

                    _logger?.Error($"Telemetry error: Call Compose() before {caller}");
                }
            }
        }
    }
}
