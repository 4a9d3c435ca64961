/*
 * Checks that RuntimeSetBatch.CopyForStore returns a copy the store can change freely. Changing
 * the copy's models, child models, nested parameters and lists must leave the original batch and
 * its objects untouched. Inside the copy, child back-references must point at the copied parents.
 */
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.RuntimeStore;

namespace WELBEZO.Data.Tests;

/// <summary>运行态批次：存储拿到的是副本 / the runtime batch: the store works on a copy</summary>
public class ModelRuntimeBatchTests
{
    [Fact]
    public void Copy_for_store_detaches_lists_and_models_from_the_core()
    {
        var car = new Car { CarTypeId = "t", Code = "C1", IpAddress = "127.0.0.1", CurrNodeId = "n1" };
        var task = new TaskInstance { Code = "I1", State = "Running" };
        var process = new TaskInstanceProcess { TaskInstanceId = task.Id!, TaskInstance = task, Code = "P1", State = "Running", NodeId = "n1" };
        process.TaskInstanceActions = [new TaskInstanceAction { TaskInstanceProcessId = process.Id!, TaskInstanceProcess = process, ActionType = "a", BlockingType = "b", State = "Running" }];
        task.TaskInstanceProcesses = [process];
        var instant = new CarInstantAction { CarId = car.Id!, ActionType = "a", BlockingType = "b", State = "Released", CarInstantParameters = [new CarInstantParameter { ActionId = "x", Key = "k" }] };
        // The constructor takes the batch's lists by position: cars first, car ids second, instant
        // actions seventh, task instances eighth. DeletedTaskIds is set separately as an init
        // property.
        var batch = new RuntimeSetBatch([car], [car.Id!], [], [], [], [], [instant], [task], []) { DeletedTaskIds = ["gone"] };

        var copy = batch.CopyForStore();
        copy.Cars[0].CurrNodeId = null;
        copy.TaskInstances[0].TaskInstanceProcesses[0].NodeId = null;
        copy.CarInstantActions[0].CarInstantParameters[0].Key = "changed";
        copy.DeletedTaskIds.Add("more");
        copy.TaskInstances.Clear();

        Assert.Equal(("n1", "n1", "k"), (car.CurrNodeId, process.NodeId, instant.CarInstantParameters[0].Key));
        Assert.Equal((1, 1), (batch.TaskInstances.Count, batch.DeletedTaskIds.Count));
        var copiedProcess = batch.CopyForStore().TaskInstances[0].TaskInstanceProcesses[0];
        Assert.NotSame(process, copiedProcess);
        // The copied action's TaskInstanceProcess points at the copied process rather than the
        // original one.
        Assert.Same(copiedProcess, copiedProcess.TaskInstanceActions[0].TaskInstanceProcess);
        Assert.False(batch.IsEmpty);
        // A batch built with all nine lists empty and no DeletedTaskIds counts as empty.
        Assert.True(new RuntimeSetBatch([], [], [], [], [], [], [], [], []).IsEmpty);
    }
}
