/*
 * Forwards a car to the boot service's SetCarInstantAction; the class holds nothing but its
 * CarService.
 */
namespace WELBEZO.Boot.Services.Cars;

internal sealed class CarInstantService(CarService carService) {
    #region 属性

    internal CarService CarService { get; } = carService;

    #endregion

    #region 执行

    /** <summary> 第二个处理 车辆快速事件 </summary> */
    internal void Execute(WELBEZO.Data.Models.Data.Car car) => CarService.BootService.SetCarInstantAction(car);

    #endregion
}
