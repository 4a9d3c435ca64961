namespace WELBEZO.Data.Models.Flow
{
    /// <summary>
    /// 任务状态（取值同 TaskInstanceConst.State）/ task state
    /// </summary>
    public enum TaskState { Released, Distributed, Running, Paused, Resuming, Resumed, Completing, Canceling, Faulting, Completed, Canceled, Faulted }
}
