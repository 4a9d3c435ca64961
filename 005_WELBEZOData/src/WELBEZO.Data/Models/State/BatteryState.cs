using Common.Service.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// 电池状态 业务模型
    /// </summary>
    public class BatteryState : SyncModel
    {
        /// <summary>
        /// 状态Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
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

        /// <summary>
        /// 状态
        /// </summary>
        public virtual State? State { get; set; }
    }
}
