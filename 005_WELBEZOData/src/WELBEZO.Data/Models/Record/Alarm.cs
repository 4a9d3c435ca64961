using Common.Service.Models;

namespace WELBEZO.Data.Models.Record
{
    /// <summary>
    /// 报警 / alarm
    /// </summary>
    public class Alarm : SyncModel
    {
        /// <summary>
        /// RCS 报警级别
        /// </summary>
        public required string Level { get; set; }

        /// <summary>
        /// RCS 报警类型
        /// </summary>
        public required string Type { get; set; }

        /// <summary>
        /// 报警代码
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// RCS 报警状态
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// 报警消息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 报警附加数据 json格式
        /// </summary>
        public string Data { get; set; }

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime? StartTime { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// 次数
        /// </summary>
        public int Count { get; set; } = 1;
    }
}
