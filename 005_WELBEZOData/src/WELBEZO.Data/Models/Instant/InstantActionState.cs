namespace WELBEZO.Data.Models.Instant
{
    /// <summary>
    /// 车辆即时动作状态（取值同 CarInstantActionConst.State）/ car instant action state
    /// </summary>
    public enum InstantActionState { Released }
}
