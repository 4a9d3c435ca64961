namespace WELBEZO.Data.Services.Data
{
    using WELBEZO.Data.Dtos.Base;
    using WELBEZO.Data.Dtos.Data;
    using WELBEZO.Data.Entities.Data;
    using WELBEZO.Data.Entities.Flow;
    using Common.EntityFramework.Extensions;
    using Common.Frame.Contexts;
    using Common.Mapping;
    using Common.NETCore.Timing;
    using Microsoft.EntityFrameworkCore;

    /// <summary>
    /// 车辆服务实现：锁定、关联串行化与选择查询 / car service: lock, link serialization and selection queries
    /// </summary>
    public partial class CarService
    {
        #region 公共方法

        /// <summary>
        /// 根据车辆集合查询途经边集合（去重）/ the distinct route edges of the given cars
        /// </summary>
        /// <param name="carDtos">车辆 DTO 集合</param>
        /// <returns>边集合</returns>
        public List<EdgeDto> GetCarEdges(List<CarDto> carDtos)
        {
            HashSet<string> carIds = DataIdSet.Create(carDtos.Select(e => e.Id));
            if (carIds.Count == 0)
            {
                return [];
            }
            return Repository.Set()
                .AsNoTracking()
                .Where(e => carIds.Contains(e.Id))
                .SelectMany(e => e.CarEdges)
                .Select(e => e.Edge)
                .Distinct()
                .ProjectTo<EdgeDto>()
                .ToList();
        }

        #endregion

        #region 内部方法

        /// <summary>
        /// 设置车辆锁定状态 / set IsLock of the given cars
        /// </summary>
        /// <param name="keyValues">车辆标识集合</param>
        /// <param name="value">锁定状态</param>
        /// <returns>更新数量</returns>
        private int SetLock(List<string> keyValues, bool value)
        {
            HashSet<string> ids = DataIdSet.Create(keyValues);
            return ids.Count == 0 ? 0 : Repository.ExecuteUpdate(e => ids.Contains(e.Id),
                s => s.SetProperty(e => e.IsLock, value).SetProperty(e => e.UpdateAt, Clock.Now));
        }

        /// <summary>
        /// 异步设置车辆锁定状态 / set IsLock of the given cars
        /// </summary>
        /// <param name="keyValues">车辆标识集合</param>
        /// <param name="value">锁定状态</param>
        /// <returns>更新数量</returns>
        private Task<int> SetLockAsync(List<string> keyValues, bool value)
        {
            HashSet<string> ids = DataIdSet.Create(keyValues);
            return ids.Count == 0 ? Task.FromResult(0) : Repository.ExecuteUpdateAsync(e => ids.Contains(e.Id),
                s => s.SetProperty(e => e.IsLock, value).SetProperty(e => e.UpdateAt, Clock.Now));
        }

        /// <summary>
        /// 作业单元模板可用车辆查询：已启用且车型与模板一致（模板未限定车型时不限）/ enabled cars of the template's car type
        /// </summary>
        /// <param name="taskTemplateId">作业单元模板标识</param>
        /// <returns>车辆 DTO 查询</returns>
        private IQueryable<CarDto> CreateTaskTemplateCarQuery(string taskTemplateId)
        {
            IQueryable<TaskTemplateEntity> templates = Repository.DbContext.Set<TaskTemplateEntity>()
                .Where(t => t.Id == taskTemplateId);
            return Repository.Set()
                .AsNoTracking()
                .Where(e => e.IsEnable && templates.Any(t => t.CarTypeId == null || t.CarTypeId == e.CarTypeId))
                .OrderBy(e => e.SortNumber)
                .ThenBy(e => e.Id)
                .ProjectTo<CarDto>();
        }

        /// <summary>
        /// 在当前事务中锁定车辆行，使同一车辆的关联修改串行执行 / lock the car rows in the current transaction so link edits on one car serialize
        /// </summary>
        /// <param name="db">数据库上下文</param>
        /// <param name="carIds">车辆标识集合</param>
        private static Task LockLinksAsync(FrameContext db, IEnumerable<string> carIds)
        {
            string[] ids = [.. DataIdSet.Create(carIds)];
            return ids.Length == 0 ? Task.CompletedTask : db.Set<CarEntity>()
                .Where(e => ids.Contains(e.Id))
                .ExecuteUpdateAsync(s => s.SetProperty(e => e.UpdateAt, e => e.UpdateAt));
        }

        #endregion
    }
}
