using Common.NETCore.Extensions;
using Common.NETCore.Helpers;
using Common.NETCore.Json;
using System.Text.Json;
using WELBEZO.Core.Services;
using WELBEZO.Boot.Services.Cars.Interfaces;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Services.Data.Interfaces;
using WELBEZO.Data.Services.Record.Interfaces;
using Common.NETCore.Mapping;
using Microsoft.Extensions.DependencyInjection;
using WELBEZO.Data.Services.Instant.Interfaces;
using WELBEZO.Data.Dtos.Instant;
using System.Diagnostics.SymbolStore;
using WELBEZO.Core.Extensions;
using HslCommunication;
using WELBEZO.Data.Services.Flow.Interfaces;
using WELBEZO.Data.Dtos.Flow;

namespace WELBEZO.Boot.Services.Cars;

/// <summary>
/// 客户端响应阶段
/// </summary>
public enum ResponseStage
{
    /// <summary>
    /// 恢复
    /// </summary>
    Recovery = 0,
    /// <summary>
    /// 数据
    /// </summary>
    Data = 1,
    /// <summary>
    /// 响应
    /// </summary>
    Response = 2,
    /// <summary>
    /// 瞬时
    /// </summary>
    Instant = 3,
    /// <summary>
    /// 流程
    /// </summary>
    Flow = 4,
    /// <summary>
    /// 事件
    /// </summary>
    Event = 5,
    /// <summary>
    /// 请求
    /// </summary>
    Request = 6,
}
