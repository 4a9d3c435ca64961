using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// Maximum string lengths for one ProtocolLimits record, counted in characters. IdNumericalOnly
    /// is a flag, not a length, and the int fields are 0 when never set.
    /// </summary>
    public class MaxStringLensDto : AuditDto
    {
        /// <summary>
        /// 关联的协议限制 id
        /// </summary>
        public required string ProtocolLimitsId { get; set; }

        /// <summary>
        /// 表示消息长度（以字符为单位）
        /// </summary>
        public int MsgLen { get; set; }

        /// <summary>
        /// 主题中单个字符串的长度（以字符为单位
        /// </summary>
        public int TopicSerialLen { get; set; }

        /// <summary>
        /// 主题元素的长度，如 serialNumber 或 manufacturer
        /// </summary>
        public int TopicElemLen { get; set; }

        /// <summary>
        /// 标识符的长度（ID 数值...）
        /// </summary>
        public int IdLen { get; set; }

        /// <summary>
        /// 数字 ID 的使用
        /// </summary>
        public bool IdNumericalOnly { get; set; }

        /// <summary>
        /// 枚举列表元素的长度
        /// </summary>
        public int EnumLen { get; set; }

        /// <summary>
        /// 负载 ID 的长度
        /// </summary>
        public int LoadIdLen { get; set; }

        #region 导航属性

        public virtual ProtocolLimitsDto? ProtocolLimits { get; set; }

        #endregion
    }
}
