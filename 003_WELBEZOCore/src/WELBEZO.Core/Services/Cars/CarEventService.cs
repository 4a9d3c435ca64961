/*
 * Reports per-car value changes. CarEventState copies a car's route, state and pose values into a
 * fixed snapshot. SetEvent compares a live Car with the snapshot the caller passes by ref, raises
 * one core-service callback for each differing value, then stores a fresh snapshot. A null
 * snapshot makes every change callback fire, as on the first call or after observers return.
 */
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Core.Services.Cars;

/// <summary>
/// Its get-only properties mean a snapshot keeps the values it copied, even as the live Car is
/// updated later.
/// </summary>
public sealed class CarEventState
{
    public CarEventState(Car car)
    {
        this.Id = car.Id;
        this.CarTypeId = car.CarTypeId;
        this.Code = car.Code;
        this.IpAddress = car.IpAddress;
        this.PrevNodeId = car.PrevNodeId;
        this.CurrNodeId = car.CurrNodeId;
        this.NextNodeId = car.NextNodeId;
        this.StartNodeId = car.StartNodeId;
        this.EndNodeId = car.EndNodeId;
        this.PrevEdgeId = car.PrevEdgeId;
        this.CurrEdgeId = car.CurrEdgeId;
        this.NextEdgeId = car.NextEdgeId;
        this.StartEdgeId = car.StartEdgeId;
        this.EndEdgeId = car.EndEdgeId;
        this.PrevState = car.PrevState;
        this.CurrState = car.CurrState;
        this.NextState = car.NextState;
        this.Battery = car.Battery;
        this.Speed = car.Speed;
        this.X = car.X;
        this.Y = car.Y;
        this.Theta = car.Theta;
    }
    public string Id { get; }
    public string CarTypeId { get; }
    public string Code { get; }
    public string IpAddress { get; }
    public string PrevNodeId { get; }
    public string CurrNodeId { get; }
    public string NextNodeId { get; }
    public string StartNodeId { get; }
    public string EndNodeId { get; }
    public string PrevEdgeId { get; }
    public string CurrEdgeId { get; }
    public string NextEdgeId { get; }
    public string StartEdgeId { get; }
    public string EndEdgeId { get; }
    public string PrevState { get; }
    public string CurrState { get; }
    public string NextState { get; }
    public double Battery { get; }
    public double Speed { get; }
    public double X { get; }
    public double Y { get; }
    public double Theta { get; }
}

internal sealed class CarEventService(CarService carService)
{
    // ------------------------------------------------------------
    // 초기화
    // ------------------------------------------------------------

    internal CarService CarService { get; } = carService;

    // ------------------------------------------------------------
    // 공개 메서드
    // ------------------------------------------------------------

    internal void SetEvent(Car car, ref CarEventState? prevCar)
    {
        var coreService = this.CarService.CoreService;

        // With no observers the snapshot is dropped. When observers return, the next call reports
        // all current values instead of only the later differences.
        if (!coreService.HasCarObservers)
        {
            prevCar = null;
            return;
        }

        // The tick callback is raised on each call that gets past the observer check, whether or
        // not any value changed, and before the change callbacks.
        coreService.OnCarTimerTick(car, prevCar);

        // Strings compare by value here, and null against null counts as equal. A car going from
        // no previous node to no previous node raises nothing.
        if (prevCar == null || car.PrevNodeId != prevCar.PrevNodeId)
        {
            coreService.OnCarPrevNodeChanged(car, prevCar);
        }

        if (prevCar == null || car.CurrNodeId != prevCar.CurrNodeId)
        {
            coreService.OnCarCurrNodeChanged(car, prevCar);
        }

        if (prevCar == null || car.NextNodeId != prevCar.NextNodeId)
        {
            coreService.OnCarNextNodeChanged(car, prevCar);
        }

        if (prevCar == null || car.StartNodeId != prevCar.StartNodeId)
        {
            coreService.OnCarStartNodeChanged(car, prevCar);
        }

        if (prevCar == null || car.EndNodeId != prevCar.EndNodeId)
        {
            coreService.OnCarEndNodeChanged(car, prevCar);
        }

        if (prevCar == null || car.PrevEdgeId != prevCar.PrevEdgeId)
        {
            coreService.OnCarPrevEdgeChanged(car, prevCar);
        }

        if (prevCar == null || car.CurrEdgeId != prevCar.CurrEdgeId)
        {
            coreService.OnCarCurrEdgeChanged(car, prevCar);
        }

        if (prevCar == null || car.NextEdgeId != prevCar.NextEdgeId)
        {
            coreService.OnCarNextEdgeChanged(car, prevCar);
        }

        if (prevCar == null || car.StartEdgeId != prevCar.StartEdgeId)
        {
            coreService.OnCarStartEdgeChanged(car, prevCar);
        }

        if (prevCar == null || car.EndEdgeId != prevCar.EndEdgeId)
        {
            coreService.OnCarEndEdgeChanged(car, prevCar);
        }

        if (prevCar == null || car.PrevState != prevCar.PrevState)
        {
            coreService.OnCarPrevStateChanged(car, prevCar);
        }

        if (prevCar == null || car.CurrState != prevCar.CurrState)
        {
            coreService.OnCarCurrStateChanged(car, prevCar);
        }

        if (prevCar == null || car.NextState != prevCar.NextState)
        {
            coreService.OnCarNextStateChanged(car, prevCar);
        }

        // Doubles use Equals rather than !=, so NaN against NaN counts as unchanged. Any other
        // difference raises the callback, with no tolerance: battery 80 to 79.999 fires it.
        if (prevCar == null || !car.Battery.Equals(prevCar.Battery))
        {
            coreService.OnCarBatteryChanged(car, prevCar);
        }

        if (prevCar == null || !car.Speed.Equals(prevCar.Speed))
        {
            coreService.OnCarSpeedChanged(car, prevCar);
        }

        if (prevCar == null || !car.X.Equals(prevCar.X))
        {
            coreService.OnCarXChanged(car, prevCar);
        }

        if (prevCar == null || !car.Y.Equals(prevCar.Y))
        {
            coreService.OnCarYChanged(car, prevCar);
        }

        if (prevCar == null || !car.Theta.Equals(prevCar.Theta))
        {
            coreService.OnCarThetaChanged(car, prevCar);
        }

        // The snapshot is replaced only after every callback has run, so each callback still sees
        // the earlier values in prevCar. If a callback throws, the old snapshot stays and the same
        // changes are reported again on the next call.
        prevCar = new(car);
    }
}
