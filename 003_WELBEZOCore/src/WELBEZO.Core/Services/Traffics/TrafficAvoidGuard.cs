/*
 * Static checks that decide whether a traffic conflict between two cars may start an avoid flow.
 * TryGetActiveCars checks the conflict record and returns both cars, and CanEnterAvoidFlow then
 * gates each car, using HasActiveAvoidTask to refuse a car that still has an avoid task running.
 */
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using System;

namespace WELBEZO.Core.Services.Traffics;

internal static class TrafficAvoidGuard
{
    /// <summary>
    /// Returns true only for an unfinished traffic whose two cars exist and have non-blank Ids. The
    /// out cars are still filled from the traffic when the result is false, and are null only when
    /// traffic is null.
    /// </summary>
    internal static bool TryGetActiveCars(CarTraffic traffic, out Car fromCar, out Car toCar)
    {
        fromCar = null;
        toCar = null;

        if (traffic is null)
        {
            return false;
        }

        fromCar = traffic.FromCar;
        toCar = traffic.ToCar;

        return !traffic.IsFinish &&
               fromCar is not null &&
               toCar is not null &&
               !string.IsNullOrWhiteSpace(fromCar.Id) &&
               !string.IsNullOrWhiteSpace(toCar.Id);
    }

    internal static bool CanEnterAvoidFlow(Car car)
    {
        if (CarStateHelper.GetMotionBlock(car, false) is not null ||
            HasActiveAvoidTask(car))
        {
            return false;
        }

        TaskInstance instance = car.CurrTaskInstance;
        // A car qualifies when it has no current task, or when that task is interruptible and is
        // not itself an avoid task.
        return instance is null ||
               (instance.Type != "Avoid" &&
                instance.CanBeInterrupted());
    }

    internal static bool HasActiveAvoidTask(Car car)
    {
        for (int index = 0; index < car.TaskInstances.Count; index++)
        {
            TaskInstance instance = car.TaskInstances[index];
            if (instance.Type == "Avoid" &&
                !instance.State.IsTaskInstanceStopState())
            {
                return true;
            }
        }

        return false;
    }
}
