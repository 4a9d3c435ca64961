using Common.Service.Models;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Data.Models.Instant
{
    /// <summary>
    /// 车辆即时-参数 / car instant parameter
    /// </summary>
    public class CarInstantParameter : SyncModel
    {
        /// <summary>
        /// 动作编码
        /// </summary>
        public required string ActionId { get; set; }

        /// <summary>
        /// 参数键
        /// </summary>
        public required string Key { get; set; }

        /// <summary>
        /// 参数值
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// 车辆即时-动作
        /// </summary>
        public virtual CarInstantAction CarInstantAction { get; set; }
    }
}
