/*
 * Ways to combine conditions; And is 0 and therefore the default.
 */
namespace Common.Service.Pager.Models;

public enum WhereLogic
{
    And,
    Or,
}
