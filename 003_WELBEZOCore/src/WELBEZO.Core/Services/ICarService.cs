using WELBEZO.Data.Models.Data;

namespace WELBEZO.Core.Services;

/// <summary>
/// 车辆电量变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarBatteryChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆当前路线变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarCurrEdgeChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆当前站点变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarCurrNodeChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆当前状态变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarCurrStateChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆终点路线变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarEndEdgeChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆终点站点变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarEndNodeChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆下一路线变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarNextEdgeChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆下一站点变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarNextNodeChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆下一状态变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarNextStateChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆上一路线变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarPrevEdgeChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆上一站点变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarPrevNodeChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆上一状态变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarPrevStateChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆速度变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarSpeedChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆起点路线变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarStartEdgeChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆起点站点变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarStartNodeChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆角度变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarThetaChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆定时器事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarTimerTickHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆经度变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarXChangedHandler(Car currCar, Cars.CarEventState prevCar);

/// <summary>
/// 车辆纬度变化事件
/// </summary>
/// <param name="currCar">
/// 当前车辆实体
/// </param>
/// <param name="prevCar">
/// 之前车辆状态
/// </param>
public delegate void CarYChangedHandler(Car currCar, Cars.CarEventState prevCar);
