namespace WELBEZO.Data.Consts.Flow;

/// <summary>
/// 任务模板进程常量.
/// </summary>
public class TaskTemplateProcessConst
{
    /// <summary>
    /// 类型.
    /// </summary>
    public class Type
    {
        /// <summary>
        /// 默认任务模板进程.
        /// </summary>
        public const string Default = "Default";
    }
}
