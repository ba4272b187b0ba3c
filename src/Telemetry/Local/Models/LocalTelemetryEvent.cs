using System;
using System.Text.Json.Serialization;

namespace DrabeRex.Model.Telemetry.Local.Models
{
    /// <summary>
    /// Locally saved telemetry data.
    /// </summary>
    public sealed class LocalTelemetryEvent
    {
        #region Public properties

        /// <summary>
        /// Event category.
        /// </summary>
        [JsonPropertyName("category")]
        [JsonRequired]
        public string Category { get; set; }

        /// <summary>
        /// Event action.
        /// </summary>
        [JsonPropertyName("action")]
        [JsonRequired]
        public string Action { get; set; }

        /// <summary>
        /// Event label.
        /// </summary>
        [JsonPropertyName("label")]
        public string Label { get; set; }

        /// <summary>
        /// Event value.
        /// </summary>
        [JsonPropertyName("value")]
        public double Value { get; set; }

        /// <summary>
        /// Event datetime.
        /// </summary>
        [JsonPropertyName("date")]
        public string Date { get; set; }

        /// <summary>
        /// Non interaction event.
        /// </summary>
        [JsonPropertyName("nonInteraction")]
        public bool NonInteraction { get; set; }

        /// <summary>
        /// Session id (optional).
        /// </summary>
        [JsonPropertyName("sessionId")]
        public string SessionId { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Used for deserialization; parameter names must match property names for System.Text.Json
        /// to bind them.
        /// </summary>
        [JsonConstructor]
        public LocalTelemetryEvent(string category, string action, string label = null, double value = 0,
            string date = null, bool nonInteraction = false, string sessionId = null)
        {
            Category = category;
            Action = action;
            Label = label;
            Value = value;
            Date = date;
            NonInteraction = nonInteraction;
            SessionId = sessionId;
        }

        #endregion
    }
}
