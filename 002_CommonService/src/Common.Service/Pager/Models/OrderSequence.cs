/*
 * Sort direction choices; ASC is 0, so a default value means ascending.
 */
namespace Common.Service.Pager.Models;

public enum OrderSequence
{
    ASC,
    DESC,
}
