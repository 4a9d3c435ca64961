using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// 时序 数据传输对象 / timing data transfer object
    /// </summary>
    public class TimingDto : AuditDto
    {
        /// <summary>
        /// 关联的协议限制 id
        /// </summary>
        public required string ProtocolLimitsId { get; set; }

        /// <summary>
        /// Poll intervals of mobile robot for new order or instantActions. Type: [double] Unit: s Range: [0.001..∞[ Example: 0.25
        /// </summary>
        public double MinOrderInterval { get; set; }

        /// <summary>
        /// Maximum interval after which the mobile robot publishes a new state message (independentof any state changes that have occurred). Type: [double] Unit: s Range: [0.001..∞[ Example: 0.5
        /// </summary>
        public double MinStateInterval { get; set; }

        /// <summary>
        /// Default and optimal value. Maximum interval after which the mobile robot publishes anew state message (independentof any state changes that have occurred). Type: [double] Unit: s Range: [0.001..∞[ Example: 30
        /// </summary>
        public double DefaultStateInterval { get; set; }

        /// <summary>
        /// Interval after which the mobile robot publishes a new visualization message(independentof any changes that have occurred). Type: [double] Unit: s Range: [0.001..∞[ Example: 0.5
        /// </summary>
        public double VisualizationInterval { get; set; }
    }
}
