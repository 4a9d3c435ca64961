namespace WELBEZO.Core.Services.Data
{
    /// <summary>
    /// 核心只读视图（版本化最小快照）。
    /// 责任：
    /// 1) 汇总 Data 的高频只读基线（Cars/Nodes/Edges）；
    /// 2) 用版本号绑定读侧一致性，避免跨对象时序抖动。
    /// </summary>
    public sealed record CoreReadView(long Version
                                    , IReadOnlyList<CarReadView> Cars
                                    , IReadOnlyList<NodeReadView> Nodes
                                    , IReadOnlyList<EdgeReadView> Edges);
}
