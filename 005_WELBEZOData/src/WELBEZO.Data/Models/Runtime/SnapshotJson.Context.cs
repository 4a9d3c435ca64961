using System.Text.Json.Serialization;

namespace WELBEZO.Data.Models.Runtime;

[JsonSerializable(typeof(Snapshot))]
[JsonSerializable(typeof(MonitorUpdate))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
public partial class SnapshotJson : JsonSerializerContext;
