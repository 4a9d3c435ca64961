namespace WELBEZO.Data.Dtos.Setting
{
    /// <summary>
    /// 抢占模式（取值同 TaskPreemptConst）/ preemption mode
    /// </summary>
    public enum PreemptionMode { None, Action, CurrNodeAndAction, CurrEdgeAndAction, CurrAndAction, ProcessNodeAndAction, ProcessEdgeAndAction, ProcessAndAction }
}
