/*
 * Maps the JSON status and error keys; the constructor starts Error as an empty ResponseError, so
 * it is non-null even when the JSON lacks error.
 */
using System.Text.Json.Serialization;

namespace DrabeRex.Model.Telemetry.Remote.Models
{
    public class ResponseMeta
    {
        [JsonPropertyName("status")]
        public bool Status { get; set; }

        [JsonPropertyName("error")]
        public ResponseError Error { get; set; }
        public ResponseMeta()
        {
            Error = new ResponseError()
            {
            };
        }
    }
}
