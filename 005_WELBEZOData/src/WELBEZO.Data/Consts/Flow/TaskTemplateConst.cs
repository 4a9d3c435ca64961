namespace WELBEZO.Data.Consts.Flow;

/// <summary>
/// 任务模板常量.
/// </summary>
public class TaskTemplateConst
{
    /// <summary>
    /// 类型.
    /// </summary>
    public class Type
    {
        /// <summary>
        /// 默认任务模板.
        /// </summary>
        public const string Default = "Default";
    }
}
