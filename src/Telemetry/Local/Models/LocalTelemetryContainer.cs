using System;
using System.Collections.Generic;
using System.Linq;
using AlbeLix;
using AlbeLix.Helper;
using DrabeRex.Model.Telemetry.Model;

namespace DrabeRex.Model.Telemetry.Local.Models
{
    /// <summary>
    /// Container class for all saved telemetry data.
    /// Will be saved locally in case send of telemetry data fails.
    /// </summary>
    public sealed class LocalTelemetryContainer
    {
        #region Public properties

        /// <summary>
        /// Telemetry event data.
        /// </summary>
        public List<LocalTelemetryEventData> LocalTelemetryEventData { get; set; }

        /// <summary>
        /// Current telemetry flow id.
        /// This is an internal id, which will be increased by one after each telemetry send call.
        /// </summary>
        public int FlowId { get; set; }

        /// <summary>
        /// App instance id.
        /// </summary>
        public string Uuid { get; set; }

        /// <summary>
        /// Retry date and time, which will be sent from server.
        /// </summary>
        public DateTime? RetryAfterDateTime { get; set; }

        /// <summary>
        /// Next upload attempt date and time.
        /// </summary>
        public DateTime NextLocalUploadDateTime { get; set; }

        #endregion

        #region Lock object

        /// <summary>
        /// Guards the event list and the two date setters so concurrent adds and removes do not
        /// corrupt the list. The public property setters bypass this lock.
        /// </summary>
        private readonly object _lock = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// Parameterless form leaves FlowId at 0 and NextLocalUploadDateTime at DateTime.MinValue,
        /// so an upload date check against it is already past.
        /// </summary>
        public LocalTelemetryContainer()
        {
            LocalTelemetryEventData = new List<LocalTelemetryEventData>();
        }

        /// <summary>
        /// A fresh container is not due for local upload until two days after creation, in local
        /// time.
        /// </summary>
        public LocalTelemetryContainer(int flowId)
        {
            LocalTelemetryEventData = new List<LocalTelemetryEventData>();
            FlowId = flowId;
            NextLocalUploadDateTime = DateTime.Now.AddDays(2);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Add telemetry data point to list of data points.
        /// </summary>
        /// <param name="pointBase">Telemetry data point.</param>
        public void AddTelemetryDataPoint(TelemetryDataPointBase pointBase)
        {
            Guard.ThrowIfNull(pointBase, nameof(pointBase));
            lock (_lock)
            {
                // Only event data points are stored; any other subclass is silently ignored.
                if (pointBase is TelemetryEventDataPoint eventDataPoint)
                {
                    // Events are grouped by the tuple (AppId, AppPromoTag, AppVersion, AppPurpose,
                    // UserId); a new group is created only when no existing one matches all five.
                    var data = GetExistingEventDataPoint(eventDataPoint.AppId, eventDataPoint.AppPromoTag,
                        eventDataPoint.AppVersion, eventDataPoint.AppPurpose, eventDataPoint.UserId);
                    if (data == null)
                    {
                        data = new LocalTelemetryEventData(eventDataPoint.AppId, eventDataPoint.AppPromoTag,
                            eventDataPoint.AppVersion, eventDataPoint.AppPurpose, eventDataPoint.UserId);
                        // SessionId is carried into the stored event but is not part of the
                        // grouping key, so events from different sessions share one group.
                        data.AddEvent(new LocalTelemetryEvent(eventDataPoint.EventCategory, eventDataPoint.EventAction,
                            eventDataPoint.EventLabel, eventDataPoint.EventValue, eventDataPoint.EventDate,
                            eventDataPoint.EventNonInteraction, eventDataPoint.SessionId));
                        LocalTelemetryEventData.Add(data);
                    }
                    else
                    {
                        data.AddEvent(new LocalTelemetryEvent(eventDataPoint.EventCategory, eventDataPoint.EventAction,
                            eventDataPoint.EventLabel, eventDataPoint.EventValue, eventDataPoint.EventDate,
                            eventDataPoint.EventNonInteraction, eventDataPoint.SessionId));
                    }
                }
            }
        }

        /// <summary>
        /// Set next local upload date and time.
        /// </summary>
        /// <param name="dateTime">New date and time.</param>
        public void SetNextLocalUploadDateTime(DateTime dateTime)
        {
            lock (_lock)
            {
                NextLocalUploadDateTime = dateTime;
            }
        }

        /// <summary>
        /// Set retry after date and time.
        /// </summary>
        /// <param name="dateTime">New date and time.</param>
        public void SetRetryAfter(DateTime dateTime)
        {
            lock (_lock)
            {
                RetryAfterDateTime = dateTime;
            }
        }

        /// <summary>
        /// Remove all telemetry data from list of data point.
        /// </summary>
        public void RemoveAllData()
        {
            lock (_lock)
            {
                LocalTelemetryEventData.Clear();
            }
        }

        /// <summary>
        /// Remove telemetry data from list of data points.
        /// </summary>
        /// <param name="pointBase">Telemetry data point.</param>
        public void RemoveData(TelemetryDataPointBase pointBase)
        {
            Guard.ThrowIfNull(pointBase, nameof(pointBase));
            lock (_lock)
            {
                // Removes the whole group for the point's key, including every event in it, not
                // just the matching event.
                if (pointBase is TelemetryEventDataPoint eventDataPoint)
                {
                    var data = GetExistingEventDataPoint(eventDataPoint.AppId, eventDataPoint.AppPromoTag,
                        eventDataPoint.AppVersion, eventDataPoint.AppPurpose, eventDataPoint.UserId);
                    if (data == null) return;
                    LocalTelemetryEventData.Remove(data);
                }
            }
        }

        /// <summary>
        /// Remove telemetry event from event data point.
        /// </summary>
        /// <param name="eventData">Event data point.</param>
        /// <param name="removeDataIfNoEvents">Set to true to remove whole event data if events is empty. Default is false.</param>
        public void RemoveEvent(TelemetryEventDataPoint eventData, bool removeDataIfNoEvents = false)
        {
            Guard.ThrowIfNull(eventData, nameof(eventData));
            lock (_lock)
            {
                var data = GetExistingEventDataPoint(eventData.AppId, eventData.AppPromoTag,
                    eventData.AppVersion, eventData.AppPurpose, eventData.UserId);
                if (data == null) return;
                // SessionId is not passed, so the first event equal on the other fields is removed
                // whatever its session.
                data.RemoveEvent(eventData.EventCategory, eventData.EventAction, eventData.EventLabel,
                    eventData.EventValue, eventData.EventDate, eventData.EventNonInteraction);
                // Without the flag an empty group stays in the list and is still sent as a group
                // with no events.
                if (removeDataIfNoEvents && data.Events.Count == 0)
                {
                    LocalTelemetryEventData.Remove(data);
                }
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Callers must hold _lock; this reads the list without locking. Null strings match only
        /// null, so a point with no version does not join a group with an empty version.
        /// </summary>
        private LocalTelemetryEventData GetExistingEventDataPoint(int appId, string appPromoTag, string appVersion, string appPurpose, string userId)
        {
            return LocalTelemetryEventData.FirstOrDefault(x => x.AppId == appId && x.AppPromoTag == appPromoTag &&
                                                          x.AppVersion == appVersion && x.AppPurpose == appPurpose &&
                                                          x.UserUuid == userId);
        }

        #endregion
    }
}
