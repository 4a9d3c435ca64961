using WELBEZO.Data.Models.Data;

namespace WELBEZO.Boot.Services.Cars.Interfaces;

/// <summary>
/// 客户端请求服务接口
/// </summary>
public interface ICarRequestService
{
    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="carService">客户端服务</param>
    void Initialize(CarService carService);

    /// <summary>
    /// 执行
    /// </summary>
    /// <param name="car">客户端</param>
    void Execute(Car car);
}
