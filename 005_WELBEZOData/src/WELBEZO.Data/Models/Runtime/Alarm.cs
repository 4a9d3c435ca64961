namespace WELBEZO.Data.Models.Runtime
{
    /// <summary>
    /// 表示报警条目模型。
    /// </summary>
    public class Alarm
    {
        /// <summary>
        /// RCS 报警主键
        /// </summary>
        public string? Key { get; set; }

        /// <summary>
        /// RCS 报警ID
        /// </summary>
        public string? Id { get; set; }

        /// <summary>
        /// RCS 报警级别
        /// </summary>
        public string? Level { get; set; }

        /// <summary>
        /// RCS 报警类型
        /// </summary>
        public required string Type { get; set; }

        /// <summary>
        /// 报警代码
        /// </summary>
        public string? Code { get; set; }

        /// <summary>
        /// RCS 报警状态
        /// </summary>
        public string? State { get; set; }

        /// <summary>
        /// 报警消息
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// 报警附加数据 json格式
        /// </summary>
        public string? Data { get; set; }

        /// <summary>
        /// 报警创建时间的unix毫秒值
        /// </summary>
        public long CreateAtUnixMs { get; set; }
    }
}
