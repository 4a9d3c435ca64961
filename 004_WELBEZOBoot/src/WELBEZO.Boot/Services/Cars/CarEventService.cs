/*
 * Forwards each car to the boot service's SetEvent along with this instance's cached previous
 * event state, passed by reference so SetEvent can read and replace it between calls.
 */
using WELBEZO.Core.Services.Cars;

namespace WELBEZO.Boot.Services.Cars;

internal sealed class CarEventService(CarService carService) {
    #region 属性

    internal CarService CarService { get; } = carService;
    /// <summary> 上次客户端事件缓存 </summary>
    private CarEventState _prevCar;

    #endregion

    #region 执行

    /// <summary> 第一个处理车辆数据 </summary>
    internal void Execute(WELBEZO.Data.Models.Data.Car car) => CarService.BootService.SetEvent(car, ref _prevCar);

    #endregion
}
