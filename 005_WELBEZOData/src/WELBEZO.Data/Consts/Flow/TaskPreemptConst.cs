namespace WELBEZO.Data.Consts.Flow;

/// <summary>
/// 任务抢占常量.
/// </summary>
public class TaskPreemptConst
{
    /// <summary>
    /// 不抢占.
    /// </summary>
    public const string None = "None";

    /// <summary>
    /// 动作抢占.
    /// </summary>
    public const string Action = "Action";

    /// <summary>
    /// 当前节点和动作抢占.
    /// </summary>
    public const string CurrNodeAndAction = "CurrNodeAndAction";

    /// <summary>
    /// 当前边和动作抢占.
    /// </summary>
    public const string CurrEdgeAndAction = "CurrEdgeAndAction";

    /// <summary>
    /// 当前节点和边和动作抢占.
    /// </summary>
    public const string CurrAndAction = "CurrAndAction";

    /// <summary>
    /// 进程节点和动作抢占.
    /// </summary>
    public const string ProcessNodeAndAction = "ProcessNodeAndAction";

    /// <summary>
    /// 进程边和动作抢占.
    /// </summary>
    public const string ProcessEdgeAndAction = "ProcessEdgeAndAction";

    /// <summary>
    /// 进程节点和边和动作抢占.
    /// </summary>
    public const string ProcessAndAction = "ProcessAndAction";
}
