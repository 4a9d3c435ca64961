/*
 * Three Enumerate extension overloads turn flat seed lists of permissions, dictionary entries and
 * car types into trees. Each one finds entries by Code and sets a child's ParentId to its parent's
 * Id. Each overload copies the input into a list once, edits the objects inside that list, and
 * returns that same list. Every code it looks up must be present, or First throws
 * InvalidOperationException. Entries the method never names keep their ParentId. Ids must already
 * be set before the call, because each child copies its parent's Id at that moment.
 */
using Common.Frame.Dtos.Account;
using Common.Frame.Dtos.Frame;
using Common.NETCore.Extensions;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Dtos.Instant;

namespace WELBEZO.Data.Extensions;

/// <summary>
/// 服务扩展
/// </summary>
public static partial class ServiceExtension
{
    #region 方法

    /// <summary>
    /// Builds the permission menu tree. Location, Scheduling and Exception go under Monitor, Map
    /// under Setting, Car, Warehouse, Node and Edge under Base, and Diary, Alarm and Message under
    /// Data. CarInstantAction goes under Instant, the task entries under Flow, and the record
    /// entries under Record. The group entries' own ParentId is not touched.
    /// </summary>
    public static IEnumerable<PermissionDto> Enumerate(this IEnumerable<PermissionDto> dtos)
    {
        // Enumerates the input once, so every assignment below lands on objects held by the
        // returned list. A lazily projected sequence would build fresh objects on a second pass,
        // and the edits would be lost.
        var dtoList = dtos.ToList();
        // Parent lookups only read Id. A parent whose Id is still at its default would hand that
        // default value to its children.
        var setting = dtoList.First(e => e.Code == "Setting");
        var monitor = dtoList.First(e => e.Code == "Monitor");
        dtoList.First(e => e.Code == "Location").ParentId = monitor.Id;
        dtoList.First(e => e.Code == "Scheduling").ParentId = monitor.Id;
        dtoList.First(e => e.Code == "Exception").ParentId = monitor.Id;
        dtoList.First(e => e.Code == "Map").ParentId = setting.Id;
        var basic = dtoList.First(e => e.Code == "Base");
        dtoList.First(e => e.Code == "Car").ParentId = basic.Id;
        dtoList.First(e => e.Code == "Warehouse").ParentId = basic.Id;
        dtoList.First(e => e.Code == "Node").ParentId = basic.Id;
        dtoList.First(e => e.Code == "Edge").ParentId = basic.Id;
        var data = dtoList.First(e => e.Code == "Data");
        dtoList.First(e => e.Code == "Diary").ParentId = data.Id;
        dtoList.First(e => e.Code == "Alarm").ParentId = data.Id;
        dtoList.First(e => e.Code == "Message").ParentId = data.Id;
        // The Instant parent is looked up inline because it has only this one child.
        dtoList.First(e => e.Code == "CarInstantAction").ParentId = dtoList.First(e => e.Code == "Instant").Id;
        var flow = dtoList.First(e => e.Code == "Flow");
        dtoList.First(e => e.Code == "TaskTemplate").ParentId = flow.Id;
        dtoList.First(e => e.Code == "TaskInstance").ParentId = flow.Id;
        var record = dtoList.First(e => e.Code == "Record");
        dtoList.First(e => e.Code == "StockControl").ParentId = record.Id;
        dtoList.First(e => e.Code == "EquipmentRecord").ParentId = record.Id;
        dtoList.First(e => e.Code == "UserRecord").ParentId = record.Id;
        // Returns the same list instance that was edited, not a new copy.
        return dtoList;
    }

    /// <summary>
    /// Builds the dictionary tree, where the same code can appear under several parents. The first
    /// group to claim a code uses a plain First, which takes the earliest entry with that code.
    /// Later groups add ParentId == default, which takes the earliest entry not yet claimed. The
    /// order of these statements therefore decides which duplicate ends up under which parent.
    /// </summary>
    public static IEnumerable<DictDto> Enumerate(this IEnumerable<DictDto> dtos)
    {
        var dtoList = dtos.ToList();
        var edgeOrientationType = dtoList.First(e => e.Code == "EdgeOrientationType");
        dtoList.First(e => e.Code == "Up").ParentId = edgeOrientationType.Id;
        dtoList.First(e => e.Code == "Right").ParentId = edgeOrientationType.Id;
        var actionBlockingType = dtoList.First(e => e.Code == "ActionBlockingType");
        dtoList.First(e => e.Code == "Impossible").ParentId = actionBlockingType.Id;
        dtoList.First(e => e.Code == "Wait").ParentId = actionBlockingType.Id;
        dtoList.First(e => e.Code == "Ignore").ParentId = actionBlockingType.Id;
        var standbyState = dtoList.First(e => e.Code == "StandbyState");
        dtoList.First(e => e.Code == "WaitTask").ParentId = standbyState.Id;
        dtoList.First(e => e.Code == "WaitCharge").ParentId = standbyState.Id;
        dtoList.First(e => e.Code == "WaitNextNode").ParentId = standbyState.Id;
        var chargeState = dtoList.First(e => e.Code == "ChargeState");
        dtoList.First(e => e.Code == "NearCharger").ParentId = chargeState.Id;
        dtoList.First(e => e.Code == "ChargerInAutomatic").ParentId = chargeState.Id;
        dtoList.First(e => e.Code == "LeaveChargerInAutomatic").ParentId = chargeState.Id;
        var avoidState = dtoList.First(e => e.Code == "AvoidState");
        dtoList.First(e => e.Code == "Stop").ParentId = avoidState.Id;
        dtoList.First(e => e.Code == "Slowdown").ParentId = avoidState.Id;
        dtoList.First(e => e.Code == "Weaken").ParentId = avoidState.Id;
        var carControlType = dtoList.First(e => e.Code == "CarControlType");
        dtoList.First(e => e.Code == "Control").ParentId = carControlType.Id;
        dtoList.First(e => e.Code == "Monitor").ParentId = carControlType.Id;
        dtoList.First(e => e.Code == "PauseAutomatic").ParentId = carControlType.Id;
        var carAvoidType = dtoList.First(e => e.Code == "CarAvoidType");
        dtoList.First(e => e.Code == "SafetyAvoidance").ParentId = carAvoidType.Id;
        dtoList.First(e => e.Code == "ProactiveAvoidance").ParentId = carAvoidType.Id;
        var carNodeType = dtoList.First(e => e.Code == "CarNodeType");
        dtoList.First(e => e.Code == "Cross").ParentId = carNodeType.Id;
        dtoList.First(e => e.Code == "Corner").ParentId = carNodeType.Id;
        dtoList.First(e => e.Code == "Turn").ParentId = carNodeType.Id;
        var carEdgeType = dtoList.First(e => e.Code == "CarEdgeType");
        dtoList.First(e => e.Code == "Straight").ParentId = carEdgeType.Id;
        dtoList.First(e => e.Code == "Bend").ParentId = carEdgeType.Id;
        dtoList.First(e => e.Code == "Curve").ParentId = carEdgeType.Id;
        var alarmLevel = dtoList.First(e => e.Code == "AlarmLevel");
        dtoList.First(e => e.Code == "Low").ParentId = alarmLevel.Id;
        // Unfiltered, so it takes the first Middle in the list for AlarmLevel, whatever its
        // current ParentId.
        dtoList.First(e => e.Code == "Middle").ParentId = alarmLevel.Id;
        dtoList.First(e => e.Code == "Height").ParentId = alarmLevel.Id;
        dtoList.First(e => e.Code == "Serious").ParentId = alarmLevel.Id;
        var alarmType = dtoList.First(e => e.Code == "AlarmType");
        dtoList.First(e => e.Code == "Information").ParentId = alarmType.Id;
        dtoList.First(e => e.Code == "General").ParentId = alarmType.Id;
        var diaryLevel = dtoList.First(e => e.Code == "DiaryLevel");
        dtoList.First(e => e.Code == "Primary").ParentId = diaryLevel.Id;
        dtoList.First(e => e.Code == "Junior").ParentId = diaryLevel.Id;
        // Example: with two Middle entries in the list, the AlarmLevel line above took the first
        // one. The first one's ParentId is no longer default, so this filter skips it and the
        // second goes under DiaryLevel. If only one Middle exists, this First throws.
        dtoList.First(e => e.Code == "Middle" && e.ParentId == default).ParentId = diaryLevel.Id;
        dtoList.First(e => e.Code == "Senior").ParentId = diaryLevel.Id;
        var diaryType = dtoList.First(e => e.Code == "DiaryType");
        dtoList.First(e => e.Code == "AutomaticLog").ParentId = diaryType.Id;
        dtoList.First(e => e.Code == "OperationLog").ParentId = diaryType.Id;
        var messageType = dtoList.First(e => e.Code == "MessageType");
        dtoList.First(e => e.Code == "Warning").ParentId = messageType.Id;
        dtoList.First(e => e.Code == "Notice").ParentId = messageType.Id;
        var carInstantActionState = dtoList.First(e => e.Code == "CarInstantActionState");
        dtoList.First(e => e.Code == "Running").ParentId = carInstantActionState.Id;
        dtoList.First(e => e.Code == "Waiting").ParentId = carInstantActionState.Id;
        dtoList.First(e => e.Code == "Blocking").ParentId = carInstantActionState.Id;
        dtoList.First(e => e.Code == "Received").ParentId = carInstantActionState.Id;
        dtoList.First(e => e.Code == "Initializing").ParentId = carInstantActionState.Id;
        dtoList.First(e => e.Code == "Ignored").ParentId = carInstantActionState.Id;
        dtoList.First(e => e.Code == "Logouting").ParentId = carInstantActionState.Id;
        dtoList.First(e => e.Code == "Success").ParentId = carInstantActionState.Id;
        dtoList.First(e => e.Code == "Fail").ParentId = carInstantActionState.Id;
        var carInstantActionBlockingType = dtoList.First(e => e.Code == "CarInstantActionBlockingType");
        // Impossible, Wait and Ignore were first claimed by ActionBlockingType, so this group
        // needs a second entry of each code.
        dtoList.First(e => e.Code == "Impossible" && e.ParentId == default).ParentId = carInstantActionBlockingType.Id;
        dtoList.First(e => e.Code == "Wait" && e.ParentId == default).ParentId = carInstantActionBlockingType.Id;
        dtoList.First(e => e.Code == "Ignore" && e.ParentId == default).ParentId = carInstantActionBlockingType.Id;
        var taskTemplateType = dtoList.First(e => e.Code == "TaskTemplateType");
        dtoList.First(e => e.Code == "Patrol").ParentId = taskTemplateType.Id;
        dtoList.First(e => e.Code == "Standby").ParentId = taskTemplateType.Id;
        // Charge is claimed three times: here unfiltered for TaskTemplateType, then with the
        // default filter for TaskTemplateProcessType, then for TaskInstanceType. The list
        // therefore needs three Charge entries, used in list order.
        dtoList.First(e => e.Code == "Charge").ParentId = taskTemplateType.Id;
        var taskTemplateProcessType = dtoList.First(e => e.Code == "TaskTemplateProcessType");
        dtoList.First(e => e.Code == "Finish").ParentId = taskTemplateProcessType.Id;
        dtoList.First(e => e.Code == "Transport").ParentId = taskTemplateProcessType.Id;
        dtoList.First(e => e.Code == "Charge" && e.ParentId == default).ParentId = taskTemplateProcessType.Id;
        var taskTemplateActionBlockingType = dtoList.First(e => e.Code == "TaskTemplateActionBlockingType");
        dtoList.First(e => e.Code == "WaitEqpt").ParentId = taskTemplateActionBlockingType.Id;
        dtoList.First(e => e.Code == "WaitSensor").ParentId = taskTemplateActionBlockingType.Id;
        dtoList.First(e => e.Code == "WaitTime").ParentId = taskTemplateActionBlockingType.Id;
        var taskInstanceType = dtoList.First(e => e.Code == "TaskInstanceType");
        dtoList.First(e => e.Code == "Patrol" && e.ParentId == default).ParentId = taskInstanceType.Id;
        dtoList.First(e => e.Code == "Standby" && e.ParentId == default).ParentId = taskInstanceType.Id;
        dtoList.First(e => e.Code == "Charge" && e.ParentId == default).ParentId = taskInstanceType.Id;
        dtoList.First(e => e.Code == "Inbound").ParentId = taskInstanceType.Id;
        dtoList.First(e => e.Code == "Outbound").ParentId = taskInstanceType.Id;
        var taskInstanceState = dtoList.First(e => e.Code == "TaskInstanceState");
        // Executable is claimed here for TaskInstanceState, then by the process-state and
        // action-state groups below. That requires three entries, and so do Pending, LoadFinish,
        // TransportFinish, ChargeFinish, Cancelling and Cancelled.
        dtoList.First(e => e.Code == "Executable").ParentId = taskInstanceState.Id;
        // Waiting was already claimed once, unfiltered, by CarInstantActionState. Counting the
        // three filtered claims for the task groups, four Waiting entries are needed. Blocking and
        // Running follow the same pattern.
        dtoList.First(e => e.Code == "Waiting" && e.ParentId == default).ParentId = taskInstanceState.Id;
        dtoList.First(e => e.Code == "Blocking" && e.ParentId == default).ParentId = taskInstanceState.Id;
        dtoList.First(e => e.Code == "Pending").ParentId = taskInstanceState.Id;
        dtoList.First(e => e.Code == "Running" && e.ParentId == default).ParentId = taskInstanceState.Id;
        dtoList.First(e => e.Code == "LoadFinish").ParentId = taskInstanceState.Id;
        dtoList.First(e => e.Code == "TransportFinish").ParentId = taskInstanceState.Id;
        dtoList.First(e => e.Code == "ChargeFinish").ParentId = taskInstanceState.Id;
        dtoList.First(e => e.Code == "Finished").ParentId = taskInstanceState.Id;
        dtoList.First(e => e.Code == "Cancelling").ParentId = taskInstanceState.Id;
        dtoList.First(e => e.Code == "Cancelled").ParentId = taskInstanceState.Id;
        var taskInstanceProcessType = dtoList.First(e => e.Code == "TaskInstanceProcessType");
        var taskInstanceProcessState = dtoList.First(e => e.Code == "TaskInstanceProcessState");
        dtoList.First(e => e.Code == "Executable" && e.ParentId == default).ParentId = taskInstanceProcessState.Id;
        dtoList.First(e => e.Code == "Waiting" && e.ParentId == default).ParentId = taskInstanceProcessState.Id;
        dtoList.First(e => e.Code == "Blocking" && e.ParentId == default).ParentId = taskInstanceProcessState.Id;
        dtoList.First(e => e.Code == "Pending" && e.ParentId == default).ParentId = taskInstanceProcessState.Id;
        dtoList.First(e => e.Code == "Running" && e.ParentId == default).ParentId = taskInstanceProcessState.Id;
        dtoList.First(e => e.Code == "LoadFinish" && e.ParentId == default).ParentId = taskInstanceProcessState.Id;
        dtoList.First(e => e.Code == "TransportFinish" && e.ParentId == default).ParentId = taskInstanceProcessState.Id;
        dtoList.First(e => e.Code == "ChargeFinish" && e.ParentId == default).ParentId = taskInstanceProcessState.Id;
        dtoList.First(e => e.Code == "Cancelling" && e.ParentId == default).ParentId = taskInstanceProcessState.Id;
        dtoList.First(e => e.Code == "Cancelled" && e.ParentId == default).ParentId = taskInstanceProcessState.Id;
        var taskInstanceActionState = dtoList.First(e => e.Code == "TaskInstanceActionState");
        dtoList.First(e => e.Code == "Executable" && e.ParentId == default).ParentId = taskInstanceActionState.Id;
        dtoList.First(e => e.Code == "Waiting" && e.ParentId == default).ParentId = taskInstanceActionState.Id;
        dtoList.First(e => e.Code == "Blocking" && e.ParentId == default).ParentId = taskInstanceActionState.Id;
        dtoList.First(e => e.Code == "Pending" && e.ParentId == default).ParentId = taskInstanceActionState.Id;
        dtoList.First(e => e.Code == "Running" && e.ParentId == default).ParentId = taskInstanceActionState.Id;
        dtoList.First(e => e.Code == "LoadFinish" && e.ParentId == default).ParentId = taskInstanceActionState.Id;
        dtoList.First(e => e.Code == "TransportFinish" && e.ParentId == default).ParentId = taskInstanceActionState.Id;
        dtoList.First(e => e.Code == "ChargeFinish" && e.ParentId == default).ParentId = taskInstanceActionState.Id;
        dtoList.First(e => e.Code == "Cancelling" && e.ParentId == default).ParentId = taskInstanceActionState.Id;
        dtoList.First(e => e.Code == "Cancelled" && e.ParentId == default).ParentId = taskInstanceActionState.Id;
        var taskInstanceActionBlockingType = dtoList.First(e => e.Code == "TaskInstanceActionBlockingType");
        // WaitEqpt, WaitSensor and WaitTime were first taken by TaskTemplateActionBlockingType, so
        // the instance group gets the second entry of each.
        dtoList.First(e => e.Code == "WaitEqpt" && e.ParentId == default).ParentId = taskInstanceActionBlockingType.Id;
        dtoList.First(e => e.Code == "WaitSensor" && e.ParentId == default).ParentId = taskInstanceActionBlockingType.Id;
        dtoList.First(e => e.Code == "WaitTime" && e.ParentId == default).ParentId = taskInstanceActionBlockingType.Id;
        return dtoList;
    }

    /// <summary>
    /// Builds a two-level car type tree with Car as the root and the forklift, conveyor, tugger and
    /// carrier types as its children.
    /// </summary>
    public static IEnumerable<CarTypeDto> Enumerate(this IEnumerable<CarTypeDto> dtos)
    {
        var dtoList = dtos.ToList();
        // Forces the root's ParentId to 0 whatever value it arrived with.
        dtoList.First(e => e.Code == "Car").ParentId = 0;
        // Car is looked up again for every child. With duplicate Car codes, First always returns
        // the earliest one, so all four children share one parent.
        dtoList.First(e => e.Code == "CarForklift").ParentId = dtoList.First(e => e.Code == "Car").Id;
        dtoList.First(e => e.Code == "CarConveyor").ParentId = dtoList.First(e => e.Code == "Car").Id;
        dtoList.First(e => e.Code == "CarTugger").ParentId = dtoList.First(e => e.Code == "Car").Id;
        dtoList.First(e => e.Code == "CarCarrier").ParentId = dtoList.First(e => e.Code == "Car").Id;
        return dtoList;
    }
    #endregion
}
