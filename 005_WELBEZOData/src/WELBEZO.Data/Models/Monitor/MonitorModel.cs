using System.Text.Json.Serialization;

namespace WELBEZO.Data.Models.Runtime
{
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(Snapshot))]
    [JsonSerializable(typeof(MonitorUpdate))]
    public partial class SnapshotJson : JsonSerializerContext
    {
    }
}
