/*
 * Groups flow services around one CoreService: the constructor stores it, then builds a
 * FlowTaskInstanceService that gets this instance as its owner.
 */
namespace WELBEZO.Core.Services.Flows
{
    internal sealed class FlowService
    {
        internal CoreService CoreService { get; }
        internal FlowTaskInstanceService FlowTaskInstanceService { get; }
        internal FlowService(CoreService coreService)
        {
            CoreService = coreService;

            FlowTaskInstanceService = new FlowTaskInstanceService(this);
        }
    }
}
