namespace WELBEZO.Boot.Services;

/// <summary>
/// 任务实例异步添加结果 / Result of a fire-and-forget task instance add.
/// </summary>
/// <param name="Id">任务主键 / Task id</param>
/// <param name="BusinessId">业务号（追加/模版标识） / Business id (append or template id)</param>
/// <param name="CarId">客户端标识 / Car id</param>
/// <param name="Type">任务类别 / Task type</param>
/// <param name="Changed">受影响记录数 / Changed records</param>
/// <param name="Error">错误信息 / Error text, null on success</param>
public sealed record TaskInstanceAddResult(string Id, string? BusinessId, string? CarId, string Type, int Changed, string? Error);
