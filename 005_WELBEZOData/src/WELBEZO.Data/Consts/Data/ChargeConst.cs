namespace WELBEZO.Data.Consts.Data;

/// <summary>
/// 充电常量.
/// </summary>
public class ChargeConst
{
    /// <summary>
    /// Values equal AvoidConst.State and StandbyConst.State; a comparison cannot tell which set a
    /// value came from.
    /// </summary>
    public class State
    {
        /// <summary>
        /// 空.
        /// </summary>
        public const string None = "None";

        /// <summary>
        /// 正常.
        /// </summary>
        public const string Normal = "Normal";

        /// <summary>
        /// 异常.
        /// </summary>
        public const string Anomaly = "Anomaly";
    }
}
