using WELBEZO.Data.Models.Data;

namespace WELBEZO.Boot.Services.Cars.Interfaces;

/// <summary>
/// 客户端会话服务接口
/// </summary>
public interface ICarSessionService
{
    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="carService">客户端服务</param>
    void Initialize(CarService carService);

    /// <summary>
    /// 请求
    /// </summary>
    /// <param name="car">客户端</param>
    void Request(Car car);
}
