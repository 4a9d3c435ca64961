namespace WELBEZO.Data.Models.Flow
{
    /// <summary>
    /// 任务类型（取值同 TaskInstanceConst.Type）/ task type
    /// </summary>
    public enum TaskType { Normal }
}
