using System.Text.Json.Serialization;

namespace WELBEZO.Data.Models.Runtime
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(global::WELBEZO.Data.Models.Runtime.Snapshot))]
    [JsonSerializable(typeof(global::WELBEZO.Data.Models.Runtime.MonitorUpdate))]
    public partial class SnapshotJson : JsonSerializerContext
    {
    }
}
