/*
 * Lists the car actions that apply to one car, chosen by matching the car's type rather than the
 * car itself. One private query builder, QueryToSelectByCarId, feeds both the sync and async list
 * methods, so both return the same rows in the same SortNumber order.
 */
using Common.EntityFramework.Services.Interfaces;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Services.Data.Interfaces;
using FluentValidation;
using Common.Service.Service;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Common.EntityFramework.Extensions;
using Common.Frame.Contexts;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Collections.Generic;
using Common.Mapping;

namespace WELBEZO.Data.Services.Data
{
    /// <summary>
    /// 车辆动作服务
    /// </summary>
    public class CarActionService : AuditService<FrameContext, CarActionEntity, CarActionDto>, ICarActionService
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="repository">仓储</param>
        /// <param name="validator">验证器</param>
        public CarActionService(IRepository<FrameContext, CarActionEntity> repository, IValidator<CarActionDto> validator) : base(repository, validator) { }

        /// <summary>
        /// 获取列表 - 根据车辆 Id
        /// </summary>
        /// <param name="carId">车辆 Id</param>
        /// <returns></returns>
        public List<CarActionDto> GetListToSelectByCarId(string carId)
        {
            // Runs the shared query synchronously. The result is empty when the car id is unknown.
            return QueryToSelectByCarId(carId).ToList();
        }
        /// <summary>
        /// 获取列表 - 根据车辆 Id
        /// </summary>
        /// <param name="carId">车辆 Id</param>
        /// <returns></returns>
        public Task<List<CarActionDto>> GetListToSelectByCarIdAsync(string carId)
        {
            // Same query and ordering as GetListToSelectByCarId, executed asynchronously.
            return QueryToSelectByCarId(carId).ToListAsync();
        }
        /// <summary>
        /// 查询列表 - 根据车辆 Id
        /// </summary>
        /// <param name="carId">车辆 Id</param>
        /// <returns></returns>
        private IQueryable<CarActionDto> QueryToSelectByCarId(string carId)
        {
            // This stays an unexecuted IQueryable, so it is composed into the main query as a
            // subquery. No separate database call is made, and carId itself is not matched against
            // actions.
            IQueryable<string> carTypeIds = Repository.DbContext.Set<CarEntity>().AsNoTracking().Where(e => e.Id == carId).Select(e => e.CarTypeId);
            // Actions are matched on CarTypeId, so every car of the same type gets the same list.
            // Ordering happens after projection, on the DTO's SortNumber.
            return Repository.Set().AsNoTracking()
                .Where(e => carTypeIds.Contains(e.CarTypeId))
                .ProjectTo<CarActionDto>().OrderBy(e => e.SortNumber);
        }

    }
}
