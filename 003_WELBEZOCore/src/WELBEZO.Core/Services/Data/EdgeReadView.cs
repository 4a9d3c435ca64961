namespace WELBEZO.Core.Services.Data
{
    /// <summary>
    /// 边只读视图（最小口径）。
    /// 责任：
    /// 1) 暴露拓扑连边与关键状态，供路径/调度计算使用；
    /// 2) 作为快照数组元素，保证读侧对象稳定。
    /// </summary>
    public sealed record EdgeReadView(string Id
                                    , string Code
                                    , string StartId
                                    , string EndId
                                    , double Length
                                    , bool Enabled
                                    , bool Locked
                                    , bool Occupied
                                    , string OwnerId);
}
