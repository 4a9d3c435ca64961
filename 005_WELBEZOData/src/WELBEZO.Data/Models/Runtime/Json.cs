namespace WELBEZO.Data.Models.Runtime
{
    using System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(global::WELBEZO.Data.Models.Runtime.Snapshot))]
    [JsonSerializable(typeof(global::WELBEZO.Data.Models.Runtime.MonitorUpdate))]
    public partial class SnapshotJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
