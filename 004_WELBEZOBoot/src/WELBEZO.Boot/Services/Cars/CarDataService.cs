/*
 * Has the boot service load the given car's execution state; the class holds nothing but its
 * CarService.
 */
using WELBEZO.Core.Helpers;

namespace WELBEZO.Boot.Services.Cars;

internal sealed class CarDataService(CarService carService) {
    #region 属性

    internal CarService CarService { get; } = carService;

    #endregion

    #region 执行

    /// <summary> 最后处理读取数据 </summary>
    internal void Execute(WELBEZO.Data.Models.Data.Car car) => CarService.BootService.LoadExecutionState(car);

    #endregion
}
