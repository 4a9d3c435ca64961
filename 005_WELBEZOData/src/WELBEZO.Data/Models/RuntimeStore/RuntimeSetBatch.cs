/*
 * Carries one batch of runtime changes from the core to the store: cars, the RouteCarIds list, car
 * node and edge positions, diaries, alarms, instant actions, task instances, traffic entries, and
 * the ids of deleted task instances and instant actions. IsEmpty is true only when all eleven
 * lists are empty, so a batch holding a single deleted task id is not empty. CopyForStore builds a
 * new batch in which every list is new and every model is a fresh object, so the store can change
 * the copy without touching the core's instances. The id lists are copied element by element,
 * which is enough for immutable strings. Instant actions and task instances are copied deep
 * through their child lists; every other model is copied one level deep.
 */
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Record;

namespace WELBEZO.Data.Models.RuntimeStore
{
    /// <summary>
    /// 运行态写入批次（核心 → 存储）/ runtime write batch, core to store
    /// </summary>
    public record RuntimeSetBatch(
        List<Car> Cars,
        List<string> RouteCarIds,
        List<CarNode> CarNodes,
        List<CarEdge> CarEdges,
        List<Diary> CarDiarys,
        List<Alarm> CarAlarms,
        List<CarInstantAction> CarInstantActions,
        List<TaskInstance> TaskInstances,
        List<CarTraffic> CarTraffics)
    {
        /// <summary>
        /// 已删除的任务实例编号
        /// </summary>
        public List<string> DeletedTaskIds { get; init; } = [];

        /// <summary>
        /// 已删除的即时动作编号
        /// </summary>
        public List<string> DeletedInstantIds { get; init; } = [];

        /// <summary>
        /// 是否为空批次 / whether the batch holds nothing
        /// </summary>
        public bool IsEmpty => Cars.Count == 0 && RouteCarIds.Count == 0 && CarNodes.Count == 0 && CarEdges.Count == 0
            && CarDiarys.Count == 0 && CarAlarms.Count == 0 && CarInstantActions.Count == 0 && TaskInstances.Count == 0
            && CarTraffics.Count == 0 && DeletedTaskIds.Count == 0 && DeletedInstantIds.Count == 0;

        /// <summary>
        /// 复制一份供存储修改的批次（列表与模型均为副本）/ detached copy the store may change
        /// </summary>
        public RuntimeSetBatch CopyForStore() => new(
            Cars.ConvertAll(Copy), [.. RouteCarIds], CarNodes.ConvertAll(Copy), CarEdges.ConvertAll(Copy),
            CarDiarys.ConvertAll(Copy), CarAlarms.ConvertAll(Copy), CarInstantActions.ConvertAll(CopyInstant),
            TaskInstances.ConvertAll(CopyTask), CarTraffics.ConvertAll(Copy))
        {
            DeletedTaskIds = [.. DeletedTaskIds],
            DeletedInstantIds = [.. DeletedInstantIds]
        };

        #region Copy

        /// <summary>
        /// This delegate is bound to the protected object.MemberwiseClone through reflection, once
        /// per process. The open-instance Func takes the object to clone as its argument, so any
        /// class can be shallow-copied without a Clone method of its own.
        /// </summary>
        private static readonly Func<object, object> MemberwiseCloner = typeof(object)
            .GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .CreateDelegate<Func<object, object>>();

        /// <summary>
        /// This is a shallow copy: plain fields are duplicated, but any list or object the item
        /// references is still shared with the source. That is why CopyInstant and CopyTask replace
        /// the child lists after copying.
        /// </summary>
        private static T Copy<T>(T item) where T : class => (T)MemberwiseCloner(item);

        /// <summary>
        /// CarInstantParameters must be a list, not null, because ConvertAll is called on it.
        /// </summary>
        private static CarInstantAction CopyInstant(CarInstantAction item)
        {
            var action = Copy(item);
            action.CarInstantParameters = item.CarInstantParameters.ConvertAll(parameter =>
            {
                var copy = Copy(parameter);
                // Each cloned parameter is pointed at the cloned action, so walking up from a
                // copied parameter stays inside the copy. The action's own Car reference is still
                // shared with the source.
                copy.CarInstantAction = action;
                return copy;
            });
            return action;
        }

        /// <summary>
        /// TaskInstanceNodes, TaskInstanceEdges, TaskInstanceProcesses, and every process's actions
        /// and their parameters must be non-null lists, because ConvertAll is called on each.
        /// </summary>
        private static TaskInstance CopyTask(TaskInstance item)
        {
            var task = Copy(item);
            // Node and edge links are copied one level deep only. Each copy keeps whatever
            // TaskInstance reference the source link had, unlike the processes below, which are
            // re-pointed.
            task.TaskInstanceNodes = item.TaskInstanceNodes.ConvertAll(Copy);
            task.TaskInstanceEdges = item.TaskInstanceEdges.ConvertAll(Copy);
            task.TaskInstanceProcesses = item.TaskInstanceProcesses.ConvertAll(source =>
            {
                var process = Copy(source);
                // Each level gets its parent navigation set to the new parent: process to task,
                // action to process, parameter to action. The copied tree therefore never leads
                // back to the source task.
                process.TaskInstance = task;
                process.TaskInstanceActions = source.TaskInstanceActions.ConvertAll(sourceAction =>
                {
                    var action = Copy(sourceAction);
                    action.TaskInstanceProcess = process;
                    // Parameters are cloned last, so each one can point at the action copy that
                    // was just created.
                    action.TaskInstanceParameters = sourceAction.TaskInstanceParameters.ConvertAll(parameter =>
                    {
                        var copy = Copy(parameter);
                        copy.TaskInstanceAction = action;
                        return copy;
                    });
                    return action;
                });
                return process;
            });
            return task;
        }

        #endregion
    }
}
