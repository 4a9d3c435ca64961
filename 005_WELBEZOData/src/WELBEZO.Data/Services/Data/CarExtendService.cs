/*
 * Serves a car's extension records as a page filtered by car, and overrides the base list methods
 * to sort by SortNumber. All three methods build on the DTO query from Set(), so filtering and
 * ordering are done by the database, not in memory.
 */
using Common.Service.Pager;
using Common.Service.Pager.Models;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Services.Data.Interfaces;
using System.Linq;
using FluentValidation;
using Common.Service.Service;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using System.Linq.Expressions;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;

namespace WELBEZO.Data.Services.Data
{
    /// <summary>
    /// 车辆扩展服务
    /// </summary>
    public class CarExtendService : AuditService<FrameContext, CarExtendEntity, CarExtendDto>, ICarExtendService
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="repository">仓储</param>
        /// <param name="validator">验证器</param>
        public CarExtendService(IRepository<FrameContext, CarExtendEntity> repository, IValidator<CarExtendDto> validator) : base(repository, validator) { }

        /// <summary>
        /// 转换分页 - 根据车辆 Id
        /// </summary>
        /// <param name="carId">车辆 Id</param>
        /// <param name="page">分页 Dto</param>
        /// <returns></returns>
        public Task<IPage<CarExtendDto>> ToPageAsync(string carId, Page page)
        {
            // Filters on CarId before paging, so page counts cover only this car's extensions. An
            // unknown car id gives an empty page.
            return Set().Where(e => e.CarId == carId).ToPageAsync(page);
        }

        /// <summary>
        /// 转换列表，用于前端下拉选择
        /// </summary>
        /// <param name="whereExpressionDto">Dto 查询条件(Dto.id、Dto.Code、Dto.Label)表达式</param>
        /// <returns></returns>
        public override List<CarExtendDto> ToList(Expression<System.Func<CarExtendDto, bool>> whereExpressionDto)
        {
            // Overrides the base method to add ordering. The caller's filter is applied first,
            // then the rows are sorted by SortNumber ascending for display in a dropdown.
            return Set().Where(whereExpressionDto).OrderBy(e => e.SortNumber).ToList();
        }
        /// <summary>
        /// 异步转换列表，用于前端下拉选择
        /// </summary>
        /// <param name="whereExpressionDto">Dto 查询条件(Dto.id、Dto.Code、Dto.Label)表达式</param>
        /// <returns></returns>
        public override Task<List<CarExtendDto>> ToListAsync(Expression<System.Func<CarExtendDto, bool>> whereExpressionDto)
        {
            // Async twin of ToList with the same filter-then-SortNumber order, so both return
            // matching sequences.
            return Set().Where(whereExpressionDto).OrderBy(e => e.SortNumber).ToListAsync();
        }
    }
}
