/*
 * Kinds of runtime jobs, each with a fixed integer value from zero.
 */
namespace WELBEZO.Core.Runtime;

/// <summary>
/// 运行时作业类型
/// </summary>
public enum RuntimeJobKind
{
    Other = 0,
    Request = 1,
    Response = 2,
    Flow = 3,
    Traffic = 4,
}
