/*
 * Describes one telemetry event as a JSON-serializable point that adds event and app fields to the
 * base type, user and session fields. The full constructor fills each field and formats an
 * optional DateTime into an ISO 8601 string through TelemetryHelper. Equals and GetHashCode
 * compare by value over the same fields, so matching points can serve as dictionary or set keys.
 * LocalTelemetryContainer groups such points by app id, promo tag, version, purpose and user id,
 * and stores the remaining event fields as LocalTelemetryEvent entries.
 */
using System;
using System.Text.Json.Serialization;
using DrabeRex.Model.Helper;
using DrabeRex.Model.Telemetry.Enums;

namespace DrabeRex.Model.Telemetry.Model
{
    /// <summary>
    /// Event telemetry data point.
    /// </summary>
    public class TelemetryEventDataPoint : TelemetryDataPointBase
    {
        #region Public properties

        /// <summary>
        /// Event category.
        /// </summary>
        [JsonPropertyName("eventCategory")]
        [JsonRequired]
        public string EventCategory { get; set; }

        /// <summary>
        /// Event action.
        /// </summary>
        [JsonPropertyName("eventAction")]
        [JsonRequired]
        public string EventAction { get; set; }

        /// <summary>
        /// App id.
        /// </summary>
        [JsonPropertyName("appId")]
        [JsonRequired]
        public int AppId { get; set; }

        /// <summary>
        /// Event label.
        /// </summary>
        [JsonPropertyName("eventLabel")]
        public string EventLabel { get; set; }

        /// <summary>
        /// Event value.
        /// </summary>
        [JsonPropertyName("eventValue")]
        public double EventValue { get; set; }

        /// <summary>
        /// Event datetime.
        /// </summary>
        [JsonPropertyName("eventDate")]
        public string EventDate { get; set; }

        /// <summary>
        /// App version.
        /// </summary>
        [JsonPropertyName("appVersion")]
        public string AppVersion { get; set; }

        /// <summary>
        /// App promo tag.
        /// </summary>
        [JsonPropertyName("appPromoTag")]
        public string AppPromoTag { get; set; }

        /// <summary>
        /// App purpose.
        /// </summary>
        [JsonPropertyName("appPurpose")]
        public string AppPurpose { get; set; }

        /// <summary>
        /// Event non interaction.
        /// </summary>
        [JsonPropertyName("eventNonInteraction")]
        public bool EventNonInteraction { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Leaves every property at its default, so a point can be built empty and then filled
        /// through its setters, as JSON deserialization can do.
        /// </summary>
        public TelemetryEventDataPoint()
        {
        }

        /// <summary>
        /// SessionId is not a parameter, so it stays null unless it is set afterwards.
        /// </summary>
        public TelemetryEventDataPoint(TelemetryType telemetryType, string eventCategory, string eventAction, int appId,
            string eventLabel = null, double eventValue = 0, DateTime? eventDate = null, string appVersion = null,
            string appPromoTag = null, string appPurpose = null, string userId = null, bool eventNonInteraction = false)
        {
            TelemetryType = telemetryType;
            EventCategory = eventCategory;
            EventAction = eventAction;
            AppId = appId;
            EventLabel = eventLabel;
            EventValue = eventValue;
            // A null eventDate leaves EventDate null instead of taking the current time; a given
            // value becomes yyyy-MM-ddTHH:mm:ss followed by its offset, for example ending in
            // +02:00.
            if (eventDate != null)
            {
                EventDate = TelemetryHelper.ConvertDateTimeToIso8601String(eventDate);
            }

            AppVersion = appVersion;
            AppPromoTag = appPromoTag;
            AppPurpose = appPurpose;
            UserId = userId;
            EventNonInteraction = eventNonInteraction;
        }

        #endregion

        #region Equals and GetHashCode Implementation

        public override bool Equals(object obj)
        {
            // The pattern match rejects null and any other type, while an instance of a derived
            // type passes.
            if (!(obj is TelemetryEventDataPoint other))
            {
                return false;
            }

            // EventValue counts as equal within 0.001, so 1.0 and 1.0005 match, and string.Equals
            // treats two nulls as equal; SessionId takes no part in the comparison.
            return TelemetryType == other.TelemetryType &&
                   string.Equals(EventCategory, other.EventCategory) &&
                   string.Equals(EventAction, other.EventAction) &&
                   AppId == other.AppId &&
                   string.Equals(EventLabel, other.EventLabel) &&
                   (Math.Abs(EventValue - other.EventValue) < 0.001) &&
                   string.Equals(EventDate, other.EventDate) &&
                   string.Equals(AppVersion, other.AppVersion) &&
                   string.Equals(AppPromoTag, other.AppPromoTag) &&
                   string.Equals(AppPurpose, other.AppPurpose) &&
                   string.Equals(UserId, other.UserId) &&
                   EventNonInteraction == other.EventNonInteraction;
        }

        /// <summary>
        /// Multiply-by-prime and XOR combination over the same fields as Equals but EventValue, which
        /// Equals compares within 0.001, so equal points share a hash code; unchecked lets the
        /// multiplications wrap on overflow instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                // Seeds the hash with the enum's underlying int, so with Event, the only member,
                // the seed is 0.
                var hashCode = (int)TelemetryType;
                // A null string contributes 0, which keeps the hash consistent with Equals, where
                // two null fields count as equal.
                hashCode = (hashCode * 397) ^ (EventCategory?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (EventAction?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ AppId;
                hashCode = (hashCode * 397) ^ (EventLabel?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (EventDate?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (AppVersion?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (AppPromoTag?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (AppPurpose?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (UserId?.GetHashCode() ?? 0);
                // A bool hashes to 1 for true and 0 for false, so flipping EventNonInteraction
                // toggles only the lowest bit of the result.
                hashCode = (hashCode * 397) ^ EventNonInteraction.GetHashCode();
                return hashCode;
            }
        }

        #endregion
    }
}
