using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using AlbeLix;
using AlbeLix.Helper;

namespace DrabeRex.Model.Telemetry.Local.Models
{
    /// <summary>
    /// Locally saved telemetry event data.
    /// </summary>
    public sealed class LocalTelemetryEventData
    {
        #region Public properties

        /// <summary>
        /// List of events.
        /// </summary>
        [JsonPropertyName("events")]
        public List<LocalTelemetryEvent> Events { get; private set; }

        /// <summary>
        /// App id.
        /// </summary>
        [JsonPropertyName("appId")]
        public int AppId { get; private set; }

        /// <summary>
        /// App promo tag.
        /// </summary>
        [JsonPropertyName("appPromoTag")]
        public string AppPromoTag { get; private set; }

        /// <summary>
        /// App version.
        /// </summary>
        [JsonPropertyName("appVersion")]
        public string AppVersion { get; private set; }

        /// <summary>
        /// App purpose.
        /// </summary>
        [JsonPropertyName("appPurpose")]
        public string AppPurpose { get; private set; }

        /// <summary>
        /// User uuid.
        /// </summary>
        [JsonPropertyName("userUuid")]
        public string UserUuid { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Used by System.Text.Json on load; a missing "events" property yields an empty list
        /// rather than null.
        /// </summary>
        [JsonConstructor]
        public LocalTelemetryEventData(int appId, string appPromoTag, string appVersion, string appPurpose,
            string userUuid, List<LocalTelemetryEvent> events = null)
        {
            Events = events ?? new List<LocalTelemetryEvent>();
            AppId = appId;
            AppPromoTag = appPromoTag;
            AppPurpose = appPurpose;
            AppVersion = appVersion;
            UserUuid = userUuid;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Add event to events list.
        /// </summary>
        /// <param name="telemetryEvent">Event.</param>
        public void AddEvent(LocalTelemetryEvent telemetryEvent)
        {
            Guard.ThrowIfNull(telemetryEvent, nameof(telemetryEvent));
            Events.Add(telemetryEvent);
        }

        /// <summary>
        /// Add event to event list.
        /// </summary>
        /// <param name="category">Event category.</param>
        /// <param name="action">Event action.</param>
        /// <param name="label">Event label. Default is null.</param>
        /// <param name="value">Event value. Default is 0.</param>
        /// <param name="date">Event datetime. In form of YYYY-MM-DDTHH:NN:SS±hh:mm. Default is null.</param>
        /// <param name="nonInteraction">Set to true if event is marked as non interaction event. Default is false.</param>
        public void AddEvent(string category, string action, string label = null, double value = 0, string date = null,
            bool nonInteraction = false)
        {
            var newEvent = new LocalTelemetryEvent(category, action, label, value, date, nonInteraction);
            Events.Add(newEvent);
        }

        /// <summary>
        /// Remove event from event list.
        /// </summary>
        /// <param name="category">Event category.</param>
        /// <param name="action">Event action.</param>
        /// <param name="label">Event label. Default is null.</param>
        /// <param name="value">Event value. Default is 0.</param>
        /// <param name="date">Event datetime. In form of YYYY-MM-DDTHH:NN:SS±hh:mm. Default is null.</param>
        /// <param name="nonInteraction">Set to true if event is marked as non interaction event. Default is false.</param>
        public void RemoveEvent(string category, string action, string label = null, double value = 0,
            string date = null, bool nonInteraction = false)
        {
            // Values within 0.001 of each other count as equal, e.g. 1.0004 matches 1.0. SessionId
            // is ignored in the match.
            var eventToRemove = Events.FirstOrDefault(x =>
                x.Category == category && x.Action == action && x.Label == label && Math.Abs(x.Value - value) < 0.001 &&
                x.Date == date && x.NonInteraction == nonInteraction);
            // If nothing matches, eventToRemove is null and Remove returns false without changing
            // the list. Only the first match is removed, so duplicates need one call each.
            Events.Remove(eventToRemove);
        }

        #endregion
    }
}
