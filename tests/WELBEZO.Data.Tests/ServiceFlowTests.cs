/*
 * Covers the task template and task instance services. RuntimeTask builds an in-memory
 * TaskInstance model with one process, one action and one parameter keyed "load", all stamped with
 * the given time; the runtime store tests use it as well. The tests check that a template's tree
 * loads as a model and selects cars of its type, and that deleting the template with Id "Standby"
 * is refused. They also check that instances change state only from an allowed state, that a
 * deleted id cannot be added or stored again, and that clean-up by age removes only old, finished
 * tasks with their children.
 */
using Common.Service.Pager;
using Common.Service.Pager.Models;
using FluentValidation;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Services.Data.Interfaces;
using WELBEZO.Data.Services.Flow.Interfaces;

namespace WELBEZO.Data.Tests;

/// <summary>任务模板与任务实例服务 / task template and task instance services</summary>
[Collection("services")]
public class ServiceFlowTests(ServiceDatabase db)
{
    /// <summary>运行态任务实例：一道工序、一个动作、一个参数 / a runtime task with one process, action and parameter</summary>
    internal static TaskInstance RuntimeTask(string code, string state, DateTime at)
    {
        var task = new TaskInstance { Code = code, State = state, Type = "Normal", CreateAt = at, UpdateAt = at };
        // Children link to their parents only through the parents' Ids; no back navigations are
        // set.
        var process = new TaskInstanceProcess { TaskInstanceId = task.Id!, Code = code + "P", State = state, CreateAt = at, UpdateAt = at };
        var action = new TaskInstanceAction { TaskInstanceProcessId = process.Id!, ActionType = "pick", BlockingType = "HARD", State = state, CreateAt = at, UpdateAt = at };
        action.TaskInstanceParameters = [new TaskInstanceParameter { ActionId = action.Id!, Key = "load", Value = "1", CreateAt = at, UpdateAt = at }];
        process.TaskInstanceActions = [action];
        task.TaskInstanceProcesses = [process];
        return task;
    }

    [Fact]
    public async Task Task_templates_hold_processes_actions_and_parameters_and_select_cars_of_their_type()
    {
        var car = ServiceDataTests.AddCar(db, "F1");
        var template = new TaskTemplateDto { Code = "F1", Name = "move", CarTypeId = car.CarTypeId };
        var process = new TaskTemplateProcessDto { TaskTemplateId = template.Id!, Code = "F1P" };
        var action = new TaskTemplateActionDto { TaskTemplateProcessId = process.Id!, ActionType = "pick", BlockingType = "HARD" };
        // Four Adds, each writing one row, give 4.
        Assert.Equal(4, db.Use<ITaskTemplateService, int>(s => s.Add(template)) + db.Use<ITaskTemplateProcessService, int>(s => s.Add(process))
            + db.Use<ITaskTemplateActionService, int>(s => s.Add(action)) + db.Use<ITaskTemplateParameterService, int>(s => s.Add(new TaskTemplateParameterDto { ActionId = action.Id!, Key = "height", Value = "2" })));

        var model = db.Use<ITaskTemplateService, TaskTemplate>(s => s.GetModel(e => e.Id == template.Id));
        Assert.Equal("height", model.TaskTemplateProcesses.Single().TaskTemplateActions.Single().TaskTemplateParameters.Single().Key);
        var processes = await db.UseAsync<ITaskTemplateProcessService, IPage<TaskTemplateProcessDto>>(s => s.ToPageAsync(template.Id!, new Page { Number = 1, Size = 10 }));
        Assert.Equal(["F1P"], processes.Data.Select(e => e.Code));
        // Only the F1 car has the template's car type, so it is the one car offered for selection.
        Assert.Equal([car.Id], db.Use<ICarService, List<CarDto>>(s => s.GetListToSelectByTaskTemplateId(template.Id!)).Select(e => e.Id));
    }

    [Fact]
    public void A_built_in_template_is_refused_on_delete()
    {
        var template = new TaskTemplateDto { Id = "Standby", Code = "Standby", Name = "standby" };
        db.Use<ITaskTemplateService, int>(s => s.Add(template));

        Assert.Throws<ValidationException>(() => db.Use<ITaskTemplateService, int>(s => s.Delete(template)));
        Assert.True(db.Use<ITaskTemplateService, bool>(s => s.Any(e => e.Id == "Standby")));
    }

    [Fact]
    public async Task Task_instances_are_added_moved_through_states_and_deleted_by_age()
    {
        var task = new TaskInstanceDto { Code = "F3", State = "Created", Type = "Normal" };
        Assert.Equal(1, await db.UseAsync<ITaskInstanceService, int>(s => s.AddAsync(task)));

        // 只有处于允许状态的任务会变更 / only tasks in an allowed state move
        Assert.Equal(1, await db.UseAsync<ITaskInstanceService, int>(s => s.ReleaseAsync([task])));
        // Release moved the task from Created to Released. A second release returns 0 because
        // Released is not a state it releases from.
        Assert.Equal(0, await db.UseAsync<ITaskInstanceService, int>(s => s.ReleaseAsync([task])));
        Assert.Equal("Released", db.Use<ITaskInstanceService, string>(s => s.FirstOrDefault(task.Id!).State));

        // 已删除的任务标识不能再用，也不会被运行态写回 / a deleted task id can't be reused nor be written back by the runtime
        Assert.Equal(1, await db.UseAsync<ITaskInstanceService, int>(s => s.DeleteByIdsAsync([task.Id!])));
        // Adding again with the deleted id throws InvalidOperationException instead of recreating
        // the task.
        await Assert.ThrowsAsync<InvalidOperationException>(() => db.UseAsync<ITaskInstanceService, int>(s => s.AddAsync(task)));
        var revived = RuntimeTask("F3", "Running", DateTime.Now);
        revived.Id = task.Id;
        // Storing a runtime task with that deleted id writes nothing, which is why 0 is returned.
        Assert.Equal(0, await db.UseAsync<ITaskInstanceService, int>(s => s.StoreRuntimeAsync([revived])));

        // 按时间清理：只删旧的且已结束的任务及其子记录 / clean-up by age: only old, finished tasks go, with their tree
        var old = RuntimeTask("F3old", "Completed", DateTime.Now.AddDays(-40));
        var oldRunning = RuntimeTask("F3run", "Running", DateTime.Now.AddDays(-40));
        var recent = RuntimeTask("F3new", "Completed", DateTime.Now);
        // Three tasks with four-row trees report 3, so this count is per task, not per row
        // written.
        Assert.Equal(3, await db.UseAsync<ITaskInstanceService, int>(s => s.StoreRuntimeAsync([old, oldRunning, recent])));
        Assert.Equal("load", db.Use<ITaskInstanceService, TaskInstance>(s => s.GetModel(e => e.Id == old.Id)).TaskInstanceProcesses.Single().TaskInstanceActions.Single().TaskInstanceParameters.Single().Key);

        // With 30 days, only F3old goes: F3run is just as old but still Running, and F3new is
        // recent.
        Assert.Equal(1, await db.UseAsync<ITaskInstanceService, int>(s => s.DeleteDayAsync(null, 30)));
        var left = await db.UseAsync<ITaskInstanceService, List<string>>(s => s.GetIdsAsync(e => e.Code.StartsWith("F3")));
        // Both lists are sorted ordinally so the check does not depend on the order GetIdsAsync
        // returns.
        Assert.Equal(new[] { oldRunning.Id!, recent.Id! }.Order(StringComparer.Ordinal), left.Order(StringComparer.Ordinal));
        // No processes of the deleted task remain, so the clean-up removes its child rows too.
        Assert.Equal(0, db.Use<ITaskInstanceProcessService, int>(s => s.ToList(e => e.TaskInstanceId == old.Id).Count));
    }
}
