/*
 * Holds one diary (log) record with a required Level and Type. StartTime, EndTime and Count track
 * the first and last occurrence of a repeated entry.
 */
#nullable enable

namespace WELBEZO.Data.Dtos.Record;

/// <summary>车辆运行与调度活动所对应的日志记录数据传输对象。</summary>
public class DiaryDto : Common.Service.Dtos.AuditDto
{
    /// <summary>
    /// Any string is accepted; Count starts at 1 for a new instance.
    /// </summary>
    public required string Level { get; set; }

    /// <summary>类型</summary>
    public required string Type { get; set; }

    /// <summary>编码</summary>
    public string? Code { get; set; }

    /// <summary>状态</summary>
    public string? State { get; set; }

    /// <summary>人可读的提示信息。</summary>
    public string? Message { get; set; }

    /// <summary>用于计算机程序读取或交换数据的结构化数据</summary>
    public string? Data { get; set; }

    /// <summary>记录当前日志条目的首次产生时刻</summary>
    public DateTime? StartTime { get; set; }

    /// <summary>记录当前日志条目的最后产生时刻</summary>
    public DateTime? EndTime { get; set; }

    /// <summary>该日志条目实际出现的次数</summary>
    public int Count { get; set; } = 1;
}
