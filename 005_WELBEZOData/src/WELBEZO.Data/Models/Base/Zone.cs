using Common.Service.Models;

namespace WELBEZO.Data.Models.Base;

/// <summary>
/// 区域
/// </summary>
public class Zone : SyncModel
{
    /// <summary>
    /// 类型
    /// </summary>
    required public string Kind { get; set; }
    /// <summary>
    /// 类别
    /// </summary>
    required public string Type { get; set; }

    /// <summary>
    /// 编码
    /// </summary>
    required public string Code { get; set; }

    /// <summary>
    /// 名称
    /// </summary>
    public string? Name { get; set; }
    /// <summary>
    /// 是否锁定
    /// </summary>
    public bool IsLock { get; set; }

    /// <summary>
    /// 最大控制车辆数
    /// </summary>
    public int MaxCar { get; set; }

    /// <summary>
    /// 区域规则
    /// </summary>
    public string? Rule { get; set; }
    #region 引用属性

    /// <summary>
    /// 节点明细
    /// </summary>
    public virtual List<ZoneNode> ZoneNodes { get; set; } = [];

    /// <summary>
    /// 扩展属性
    /// </summary>
    public virtual List<ZoneExtend> ZoneExtends { get; set; } = [];

    /// <summary>
    /// 边线
    /// </summary>
    public virtual List<Edge> Edges { get; set; } = [];

    /// <summary>
    /// 节点
    /// </summary>
    public virtual List<Node> Nodes { get; set; } = [];
    #endregion

}
