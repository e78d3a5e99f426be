/*
 * Json.NET reads the API's answer into these classes. IsSuccess looks only at the top-level
 * status, so per-function results in Functions do not affect it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SkyCivAPI
{
    /// <summary>
    /// The SkyCiv API's answer: {"response": {"status", "msg", "data"}, "functions": [{"function", "status", "msg", "data"}]}.
    /// Status 0 is success.
    /// </summary>
    public class ApiResponse
    {
        [JsonProperty("response")]
        public ApiResult Response { get; set; }

        [JsonProperty("functions")]
        public List<ApiResult> Functions { get; set; } = new List<ApiResult>();

        /// <summary>
        /// A missing "response" object counts as failure.
        /// </summary>
        public bool IsSuccess => Response != null && Response.Status == 0;

        public static ApiResponse Parse(string json)
        {
            return JsonConvert.DeserializeObject<ApiResponse>(json);
        }
    }

    public class ApiResult
    {
        [JsonProperty("function")]
        public string Function { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("msg")]
        public string Msg { get; set; }

        /// <summary>
        /// Kept as a JToken because its shape varies by function; ExportCommand turns it into a
        /// string to get the saved file's link.
        /// </summary>
        [JsonProperty("data")]
        public JToken Data { get; set; }
    }
}
