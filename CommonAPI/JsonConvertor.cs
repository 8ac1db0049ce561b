/*
 * Pulls a readable message out of an error body shaped like {"error":{"code":…,"message":…}},
 * falling back step by step when the text has another shape.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CommonAPI
{
    public class GraphErrorResponse
    {
        [JsonProperty("error")]
        public GraphErrorDetail Error { get; set; }
    }

    public class GraphErrorDetail
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public static class JsonConvertor
    {
        public static string GetErrorMessage(string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json))
                    return "Empty error response";

                var errorResponse = JsonConvert.DeserializeObject<GraphErrorResponse>(json);
                // Valid JSON without error.message yields "Unknown error" here; the fallback below
                // runs only when deserialising throws.
                return errorResponse?.Error?.Message ?? "Unknown error";
            }
            catch
            {
                // fallback in case structure is different
                try
                {
                    var obj = JObject.Parse(json);
                    // For {"error":"x"}, indexing into the string value throws, so the raw text is
                    // returned.
                    return obj["error"]?["message"]?.ToString() ?? json;
                }
                catch
                {
                    return json; // raw fallback
                }
            }
        }
    }
}
