/*
 * Defines the JSON shapes exchanged with the scheduler process. A request names an action and
 * carries optional parameters. A response echoes a request id and carries either data or an error
 * text with an optional code. The response's two factory methods each fill only one of these
 * outcomes, and every property is mapped to a fixed lower-case JSON name.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Haulage
{
    /// <summary>
    /// Represents a command sent from the external application to the LiveScheduler process.
    /// </summary>
    public class ActionRequest
    {
        /// <summary>
        /// Each new request gets a fresh GUID string; a deserialized request keeps it only when the
        /// JSON has no id.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString();
        
        [JsonPropertyName("action")]
        public string Action { get; set; } = string.Empty;
        
        /// <summary>
        /// Null when the JSON has no params; values typed object are read by System.Text.Json as
        /// JsonElement.
        /// </summary>
        [JsonPropertyName("params")]
        public Dictionary<string, object>? Params { get; set; }
        
        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }
    
    /// <summary>
    /// Represents a response received from the LiveScheduler process.
    /// </summary>
    public class ActionResponse
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;
        
        [JsonPropertyName("success")]
        public bool Success { get; set; }
        
        [JsonPropertyName("data")]
        public object? Data { get; set; }
        
        [JsonPropertyName("error")]
        public string? Error { get; set; }
        
        [JsonPropertyName("errorCode")]
        public string? ErrorCode { get; set; }
        
        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        
        /// <summary>
        /// Creates a successful response with data.
        /// </summary>
        public static ActionResponse CreateSuccess(string requestId, object? data = null)
        {
            return new ActionResponse
            {
                Id = requestId,
                Success = true,
                Data = data
            };
        }
        
        /// <summary>
        /// Creates an error response.
        /// </summary>
        public static ActionResponse CreateFailure(string requestId, string error, string? errorCode = null)
        {
            // Data is left null here, so a failure never carries a payload, just as a success
            // leaves Error and ErrorCode null.
            return new ActionResponse
            {
                Id = requestId,
                Success = false,
                Error = error,
                ErrorCode = errorCode
            };
        }
    }
}
