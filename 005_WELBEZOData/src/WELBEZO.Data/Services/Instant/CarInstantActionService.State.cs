using WELBEZO.Data.Consts.Instant;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Data.Entities.Instant;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Services.Data;
using WELBEZO.Data.Services.Runtime;

using EFCore.BulkExtensions;

using Microsoft.EntityFrameworkCore;

using Common.Frame.Contexts;
using Common.Mapping;
using Common.NETCore.Timing;

namespace WELBEZO.Data.Services.Instant
{
    /// <summary>
    /// 车载端－立即动作－服务：运行态写入、状态变更与清理 / instant actions: runtime writes, state changes, clean-up
    /// </summary>
    public partial class CarInstantActionService
    {
        #region Runtime

        /// <summary>
        /// 写入运行态立即动作及参数：跳过已删除和比库中旧的记录，替换参数集合 / upsert instant actions and their parameters
        /// </summary>
        /// <param name="models">立即动作 Model 集合</param>
        /// <param name="token">取消令牌</param>
        /// <returns>写入的立即动作数量</returns>
        private async Task<int> PersistModelsCoreAsync(List<CarInstantAction> models, CancellationToken token)
        {
            FrameContext db = Repository.DbContext;
            List<CarInstantAction> accepted = [.. models.Where(model => !string.IsNullOrWhiteSpace(model.Id)).DistinctBy(model => model.Id, StringComparer.Ordinal)];
            if (accepted.Count == 0)
            {
                return 0;
            }
            string[] ids = [.. accepted.Select(model => model.Id)];
            HashSet<string> deleted = await RuntimeStoreService.GetDeletedRootsAsync<CarInstantActionEntity>(db, ids, token).ConfigureAwait(false);
            Dictionary<string, DateTime> stored = await db.Set<CarInstantActionEntity>()
                .Where(e => ids.Contains(e.Id))
                .Select(e => new { e.Id, e.UpdateAt })
                .ToDictionaryAsync(e => e.Id!, e => e.UpdateAt, token).ConfigureAwait(false);
            // 已删除或库中记录更新的动作不覆盖 / never resurrect deleted actions nor overwrite newer rows
            accepted.RemoveAll(model => deleted.Contains(model.Id) || (stored.TryGetValue(model.Id, out DateTime updateAt) && updateAt > model.UpdateAt));
            if (accepted.Count == 0)
            {
                return 0;
            }

            // 映射配置不带子集合，参数单独映射 / the profile leaves the children out, so the parameters are mapped one by one
            List<CarInstantActionEntity> actions = Mapper.Map<List<CarInstantActionEntity>>(accepted);
            List<CarInstantParameterEntity> parameters = [];
            foreach (CarInstantAction action in accepted)
            {
                foreach (CarInstantParameter parameter in action.CarInstantParameters)
                {
                    CarInstantParameterEntity entity = Mapper.Map<CarInstantParameterEntity>(parameter);
                    entity.ActionId = action.Id!;
                    parameters.Add(entity);
                }
            }
            HashSet<string> actionIds = [.. actions.Select(action => action.Id!)];

            await db.BulkInsertOrUpdateAsync(actions, cancellationToken: token).ConfigureAwait(false);
            await RuntimeStoreService.CheckScopeAsync(db, p => p.ActionId, actionIds, parameters, token).ConfigureAwait(false);
            if (parameters.Count > 0)
            {
                await db.BulkInsertOrUpdateAsync(parameters, cancellationToken: token).ConfigureAwait(false);
            }
            await RuntimeStoreService.DeleteMissingAsync(db.Set<CarInstantParameterEntity>().Where(p => actionIds.Contains(p.ActionId)), parameters, token).ConfigureAwait(false);
            return actions.Count;
        }

        #endregion

        #region State

        /// <summary>
        /// 将处于允许状态的立即动作置为目标状态 / move the actions that are in one of the allowed states to the target state
        /// </summary>
        /// <param name="dtos">立即动作 DTO 集合</param>
        /// <param name="state">目标状态</param>
        /// <param name="fromStates">允许的当前状态</param>
        /// <returns>受影响的行数</returns>
        private Task<int> SetStateAsync(List<CarInstantActionDto> dtos, string state, string[] fromStates)
        {
            IReadOnlyCollection<string> ids = NormalizeKeys([.. dtos.Select(dto => dto.Id!)]);
            return ids.Count == 0
                ? Task.FromResult(0)
                : RuntimeStoreService.WriteAsync(Repository.DbContext, token => Repository.DbContext.Set<CarInstantActionEntity>()
                    .Where(e => ids.Contains(e.Id) && fromStates.Contains(e.State))
                    .ExecuteUpdateAsync(s => s.SetProperty(e => e.State, state).SetProperty(e => e.UpdateAt, Clock.Now), token));
        }

        #endregion

        #region Delete

        /// <summary>
        /// 标识去空白、去重 / trimmed, non-blank, distinct ids
        /// </summary>
        /// <param name="keyValues">标识集合</param>
        /// <returns>标识集合</returns>
        private static IReadOnlyCollection<string> NormalizeKeys(List<string> keyValues)
        {
            return DataIdSet.Create(keyValues.Select(key => key?.Trim()!));
        }

        /// <summary>
        /// 删除指定时间前创建的立即动作（按动作类型）/ delete the instant actions created before a time (of an action type)
        /// </summary>
        /// <param name="type">动作类型，为 null 时不限定</param>
        /// <param name="before">时间点</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>受影响的行数</returns>
        private Task<int> DeleteAsync(string? type, DateTime before, CancellationToken cancellationToken = default)
        {
            return DeleteByPredicateAsync(e => (type == null || e.ActionType == type) && e.CreateAt < before, cancellationToken);
        }

        #endregion
    }
}
