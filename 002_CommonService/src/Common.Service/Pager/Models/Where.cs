/*
 * One filter condition: a member path, an operator, the value as text, and how it joins the
 * previous condition; enums travel as names.
 */
using System.Text.Json.Serialization;

namespace Common.Service.Pager.Models;

public class Where
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public WhereLogic Logic { get; set; }

    public required string Field { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public WhereOperator Operator { get; set; }

    public required string Value { get; set; }
}
