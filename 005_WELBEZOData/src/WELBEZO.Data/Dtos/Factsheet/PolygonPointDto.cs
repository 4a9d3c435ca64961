using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// 多边形点 数据传输对象 / polygon point data transfer object
    /// </summary>
    public class PolygonPointDto : AuditDto
    {
        /// <summary>
        /// 二维包络ID
        /// </summary>
        public required string Envelopes2dId { get; set; }

        /// <summary>
        /// X-value of a point. Unit: m
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Y坐标
        /// </summary>
        public double Y { get; set; }
    }
}
