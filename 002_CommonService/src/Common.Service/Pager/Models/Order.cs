/*
 * One sort key: a member path and its direction, serialized by name.
 */
using System.Text.Json.Serialization;

namespace Common.Service.Pager.Models;

public class Order
{
    public required string Field { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public OrderSequence Sequence { get; set; }
}
