using Common.Service.Models;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Data.Models.Factsheet
{
    /// <summary>
    /// 车辆说明书 / factsheet
    /// </summary>
    public class Factsheet : SyncModel
    {
        /// <summary>
        /// 车辆id
        /// </summary>
        public required string CarId { get; set; }

        /// <summary>
        /// AGV制造商抽象名称
        /// </summary>
        public required string Manufacturer { get; set; }

        /// <summary>
        /// AGV序列号，在制造商范围内唯一
        /// </summary>
        public required string SerialNumber { get; set; }

        /// <summary>
        /// 车辆信息（属性）
        /// </summary>
        public virtual Car Car { get; set; }
    }
}
