/*
 * Holds the error object with code, message and customer_message that ResponseMeta reads under its
 * error key.
 */
using System.Text.Json.Serialization;

namespace DrabeRex.Model.Telemetry.Remote.Models
{
    public class ResponseError
    {
        [JsonPropertyName("code")]
        public int Code { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("customer_message")]
        public string CustomerMessage { get; set; }

        public ResponseError()
        {

        }

    }
}
