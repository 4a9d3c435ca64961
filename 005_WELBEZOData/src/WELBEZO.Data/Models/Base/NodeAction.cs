using Common.Service.Models;

namespace WELBEZO.Data.Models.Base;

/// <summary>
/// 节点动作
/// </summary>
public class NodeAction : SyncModel
{

    /// <summary>
    /// 节点ID
    /// </summary>
    public string? NodeId { get; set; }

    /// <summary>
    /// 类型
    /// </summary>
    required public string ActionType { get; set; }

    /// <summary>
    /// 描述
    /// </summary>
    public string? ActionDescription { get; set; }

    /// <summary>
    /// 阻塞类型
    /// </summary>
    required public string BlockingType { get; set; }
    #region 引用属性

    /// <summary>
    /// 节点
    /// </summary>
    public virtual Node? Node { get; set; }

    /// <summary>
    /// 节点动作参数
    /// </summary>
    public virtual List<NodeActionParameter> NodeActionParameters { get; set; } = [];
    #endregion
}
