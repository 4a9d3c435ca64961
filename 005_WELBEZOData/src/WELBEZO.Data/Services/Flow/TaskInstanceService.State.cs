using WELBEZO.Data.Consts.Flow;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Services.Data;
using WELBEZO.Data.Services.Runtime;
using Common.NETCore.Timing;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Services.Flow;

/// <summary>
/// 任务实例服务类：按标识删除、状态变更与按时间清理 / task instances: delete by ids, state changes, clean-up by age
/// </summary>
public partial class TaskInstanceService
{
    /// <summary>
    /// 按标识删除任务实例（登记删除标记并级联删除运行时记录）/ delete task instances by id (journaled, cascades to the tree)
    /// </summary>
    /// <param name="ids">唯一标识列表</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>受影响的行数</returns>
    public Task<int> DeleteByIdsAsync(IEnumerable<string> ids, CancellationToken cancellationToken = default)
    {
        HashSet<string> keys = DataIdSet.Create(ids.Select(id => id?.Trim()!));
        return keys.Count == 0
            ? Task.FromResult(0)
            : RuntimeStoreService.DeleteRootsAsync(Repository.DbContext, Repository.DbContext.Set<TaskInstanceEntity>().Where(e => keys.Contains(e.Id)), keys, cancellationToken);
    }

    /// <summary>
    /// 将处于允许状态的任务实例置为目标状态 / move the tasks that are in one of the allowed states to the target state
    /// </summary>
    /// <param name="dtos">任务实例 DTO 列表</param>
    /// <param name="state">目标状态</param>
    /// <param name="fromStates">允许的当前状态</param>
    /// <returns>受影响的行数</returns>
    private Task<int> SetStateAsync(List<TaskInstanceDto> dtos, string state, string[] fromStates)
    {
        HashSet<string> ids = DataIdSet.Create(dtos.Select(dto => dto.Id!));
        return ids.Count == 0
            ? Task.FromResult(0)
            : RuntimeStoreService.WriteAsync(Repository.DbContext, token => Repository.DbContext.Set<TaskInstanceEntity>()
                .Where(e => ids.Contains(e.Id) && fromStates.Contains(e.State))
                .ExecuteUpdateAsync(s => s.SetProperty(e => e.State, state).SetProperty(e => e.UpdateAt, Clock.Now), token));
    }

    /// <summary>
    /// 删除指定时间前创建且已可删除的任务（按类型）/ delete the deletable tasks created before a time (of a type)
    /// </summary>
    /// <param name="type">任务类型，为 null 时不限定</param>
    /// <param name="before">时间点</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>受影响的行数</returns>
    private Task<int> DeleteAsync(string? type, DateTime before, CancellationToken cancellationToken = default)
    {
        return DeleteByPredicateAsync(e => (type == null || e.Type == type) && e.CreateAt < before && TaskInstanceConst.State.Delete.Contains(e.State), cancellationToken);
    }
}
