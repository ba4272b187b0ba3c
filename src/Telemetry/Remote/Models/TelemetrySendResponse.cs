/*
 * Result of one send attempt: a status fixed at construction, and an optional retry time that
 * stays settable afterwards.
 */
using DrabeRex.Model.Telemetry.Remote.Enums;
using System;

namespace DrabeRex.Model.Telemetry.Remote.Models
{
    public class TelemetrySendResponse
    {
        public TelemetrySendStatus TelemetrySendStatus { get; private set; }

        public DateTime? RetryAfterDateTime { get; set; }

        public TelemetrySendResponse(TelemetrySendStatus status, DateTime? retryAfterDateTime = null)
        {
            TelemetrySendStatus = status;
            RetryAfterDateTime = retryAfterDateTime;
        }
    }
}
