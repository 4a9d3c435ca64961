/*
 * Declares the message service contract: the inherited base and audit operations over message
 * entities and DTOs, adding one message model or a text item, and deleting with an optional type
 * and a day count.
 */
using Common.Frame.Contexts;
using Common.Service.Services.Interfaces;
using WELBEZO.Data.Dtos.Record;
using WELBEZO.Data.Entities.Record;
using WELBEZO.Data.Models.Record;

namespace WELBEZO.Data.Services.Record.Interfaces;

/// <summary>
/// 消息服务接口 / message service
/// </summary>
public interface IMessageService : IBaseService<FrameContext, MessageEntity, MessageDto>, IAuditService<FrameContext, MessageEntity, MessageDto>
{
    int AddModel(Message model);
    /// <summary>
    /// Only text is required; type defaults to the literal None and data to null.
    /// </summary>
    int AddItem(string text, string type = "None", string? data = null);
    Task<int> DeleteDayAsync(string? type = null, double day = 30, CancellationToken cancellationToken = default);
}
