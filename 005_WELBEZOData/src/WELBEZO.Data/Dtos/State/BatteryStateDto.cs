using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 电池状态 数据传输对象 / battery state data transfer object
    /// </summary>
    public class BatteryStateDto : AuditDto
    {
        /// <summary>
        /// 状态ID（外键 StateEntity）
        /// </summary>
        public required string StateId { get; set; }

        /// <summary>
        /// 电池电量[%]
        /// </summary>
        public double BatteryCharge { get; set; }

        /// <summary>
        /// 电压[V]
        /// </summary>
        public double BatteryVoltage { get; set; }

        /// <summary>
        /// 健康度[%]
        /// </summary>
        public short BatteryHealth { get; set; }

        /// <summary>
        /// 充电状态
        /// </summary>
        public bool Charging { get; set; }

        /// <summary>
        /// 剩余巡航距离[km]
        /// </summary>
        public int Reach { get; set; }
    }
}
