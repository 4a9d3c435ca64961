using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// One parameter of an AgvActionDto, tied to it by AgvActionId.
    /// </summary>
    public class ActionParameterDto : AuditDto
    {
        /// <summary>
        /// 关联的动作id
        /// </summary>
        public required string AgvActionId { get; set; }

        /// <summary>
        /// 参数名称，区分大小写
        /// </summary>
        public required string Key { get; set; }

        /// <summary>
        /// 参数类型
        /// </summary>
        public required string ValueDataType { get; set; }

        /// <summary>
        /// 描述
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 是否可选
        /// </summary>
        public bool IsOptional { get; set; }

        #region 导航属性

        /// <summary>
        /// May be null when the parent action is not loaded; AgvActionId still holds the link.
        /// </summary>
        public virtual AgvActionDto? AgvAction { get; set; }

        #endregion
    }
}
