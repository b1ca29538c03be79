/*
 * Named like System.Text.Json.JsonSerializer, which is why that class is called by its full name.
 * Property names match without regard to case.
 */
using System.Text.Json;

namespace BusinessIntelligenceTransfer.Statistics
{
    static class JsonSerializer
    {
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public static T DeserializeJSon<T>(string json)
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, _options);
        }
    }
}
