/*
 * Declares the task-instance service contract over TaskInstanceEntity and TaskInstanceDto. It adds
 * expression lookups at entity, model and DTO level, runtime storing, state commands and deletes.
 * Release, cancel, pause and resume each take a list of DTOs, and every delete except
 * DeleteByIdsAsync accepts an optional type string.
 */
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Base;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Models.Flow;
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Flow.Interfaces
{
    /// <summary>
    /// 任务实例服务接口
    /// </summary>
    public interface ITaskInstanceService : IBaseService<Common.Frame.Contexts.FrameContext, TaskInstanceEntity, TaskInstanceDto>, IAuditService<Common.Frame.Contexts.FrameContext, TaskInstanceEntity, TaskInstanceDto>
    {
        List<TaskInstanceEntity> GetEntities(Expression<Func<TaskInstanceEntity, bool>> whereExpression);
        TaskInstanceEntity GetEntity(Expression<Func<TaskInstanceEntity, bool>> whereExpression);
        /// <summary>
        /// Filters on TaskInstanceDto rather than on the entity and returns only id strings;
        /// GetAggregateDtosAsync takes the same predicate type.
        /// </summary>
        Task<List<string>> GetIdsAsync(Expression<Func<TaskInstanceDto, bool>> whereExpression);
        List<TaskInstance> GetModels(Expression<Func<TaskInstance, bool>> whereExpression);
        Task<List<TaskInstanceDto>> GetAggregateDtosAsync(Expression<Func<TaskInstanceDto, bool>> whereExpression);
        int StoreRuntime(List<TaskInstance> models);
        Task<int> StoreRuntimeAsync(List<TaskInstance> models, CancellationToken cancellationToken = default);
        TaskInstance GetModel(Expression<Func<TaskInstance, bool>> whereExpression);
        int UpdateModels(List<TaskInstance> models);
        int UpdateModel(TaskInstance model);
        /// <summary>
        /// The command methods receive DTO lists, so callers pass the DTOs they already hold rather
        /// than bare ids.
        /// </summary>
        Task<int> ReleaseAsync(List<TaskInstanceDto> dtos);
        Task<int> CancelAsync(List<TaskInstanceDto> dtos);
        Task<int> PauseAsync(List<TaskInstanceDto> dtos);
        Task<int> ResumeAsync(List<TaskInstanceDto> dtos);
        /// <summary>
        /// Takes any IEnumerable of ids plus an optional cancellation token, and has no type
        /// argument, unlike the deletes below.
        /// </summary>
        Task<int> DeleteByIdsAsync(IEnumerable<string> ids, CancellationToken cancellationToken = default);
        Task<int> DeleteM3Async(string? type = null);
        Task<int> DeleteM1Async(string? type = null);
        Task<int> DeleteW1Async(string? type = null);
        Task<int> DeleteD1Async(string? type = null);
        Task<int> DeleteAllAsync(string? type = null);
        /// <summary>
        /// type defaults to null and day defaults to 30; day is a double, so a fractional count is
        /// accepted.
        /// </summary>
        Task<int> DeleteDayAsync(string? type = null, double day = 30, CancellationToken cancellationToken = default);
    }
}
