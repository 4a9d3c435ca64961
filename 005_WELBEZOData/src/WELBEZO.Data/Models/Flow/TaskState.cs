namespace WELBEZO.Data.Models.Flow
{
    /// <summary>
    /// 任务状态（取值同 TaskInstanceConst.State）/ task state
    /// </summary>
    public enum TaskState { Created, Released, Distributed, Running, Pausing, Paused, Resuming, Resumed, Completing, Canceling, Faulting, Completed, Canceled, Faulted }
}
