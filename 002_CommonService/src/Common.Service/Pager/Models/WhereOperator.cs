/*
 * Filter comparison operators, from equality through text matching to set membership and ranges.
 */
namespace Common.Service.Pager.Models;

public enum WhereOperator
{
    Equal,
    NotEqual,
    Greater,
    GreaterEqual,
    Less,
    LessEqual,
    Contains,
    StartsWith,
    EndsWith,
    In,
    NotIn,
    Between,
}
