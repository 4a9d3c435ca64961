using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Entities.Data;
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Data.Interfaces
{
    /// <summary>
    /// 小车设备操作服务接口
    /// </summary>
    public interface ICarActionService : IBaseService<Common.Frame.Contexts.FrameContext, CarActionEntity, CarActionDto>, IAuditService<Common.Frame.Contexts.FrameContext, CarActionEntity, CarActionDto>
    {
       //<summary>
       //小车设备操作集合
       //</summary>
       //<param name="carId">小车Id</param>
        List<CarActionDto> GetListToSelectByCarId(string carId);
        //<summary>
        //小车设备操作集合
        //</summary>
        //<param name="carId">小车Id</param>
        Task<List<CarActionDto>> GetListToSelectByCarIdAsync(string carId);
    }
}
