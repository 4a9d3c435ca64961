#nullable enable

namespace WELBEZO.Data.Dtos.Record;

/// <summary>车辆运行与调度活动所对应的消息记录数据传输对象。</summary>
public class MessageDto : Common.Service.Dtos.AuditDto
{
    /// <summary>消息类型</summary>
    public string? Type { get; set; }

    /// <summary>向人展示的消息文本</summary>
    public string? Text { get; set; }

    /// <summary>用于计算机程序读取或交换的结构化数据</summary>
    public string? Data { get; set; }
}
