/*
 * Stops a batch of car services in three phases. Each car's gate semaphore is taken one at a time
 * in ascending ordinal ID order, then the runtimes of the collected services are stopped together,
 * then each service's StopAsync runs in parallel, capped at MaxCarServiceLifecycleConcurrency. The
 * outer finally passes every collected entry to ReleaseCarGate, so gates are handed back when a
 * phase throws.
 */
using System.Collections.Concurrent;
using WELBEZO.Boot.Services.Cars;
using WELBEZO.Core.Services;
using WELBEZO.Data;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Boot.Services;

public partial class BootService : CoreService, IBootService
{
    private enum LifecycleState
    {
        Stopped = 0,
        Starting = 1,
        Started = 2,
        Stopping = 3,
        Disposing = 4,
        Disposed = 5,
    }

    /// <summary>
    /// 停止一批车辆服务。
    /// 按 ID 升序依次获取各车隔离锁并摘入等待队列，使多车停止的可观测顺序可重复；
    /// 摘入完成后的 StopAsync 分派改为受控并行执行。
    /// </summary>
    public async Task<int> StopCarServicesSerializedAsync(IReadOnlyList<string> carIds, CancellationToken cancellationToken)
    {
        // Cancellation is checked before any lookup or gate wait.
        cancellationToken.ThrowIfCancellationRequested();

        // 对请求范围做去重：Distinct(Ordinal) + OrderBy(Ordinal)。
        // OrderBy ensures deterministic ascending ID order for isolation lock acquisition.
        var requestedCarIds = carIds
            .Select(FindCarService)
            .Where(service => service != null)
            .Select(service => service!.Car.Id)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal);

        // Holds only cars whose semaphore was acquired and whose service still exists.
        var stoppingServices = new List<(string Id, CarGate Gate, CarService Service)>();
        try
        {
            // 第一段：按升序 ID 逐个摘入隔离等待队列。
            foreach (var carId in requestedCarIds)
            {
                var gate = GetCarRuntimeGate(carId);
                try
                {
                    // The sorted order means overlapping batches wait on shared gates in the same
                    // sequence.
                    await gate.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // The wait did not succeed, so the release passes false before rethrowing.
                    ReleaseCarGate(carId, gate, false);
                    throw;
                }

                // Looked up again because another path may have removed the service while this
                // call waited.
                var service = FindCarService(carId);
                if (service == null)
                {
                    // 服务在等待摘入期间已被其他路径摘出：释放刚持有的锁。
                    ReleaseCarGate(carId, gate, true);
                    continue;
                }

                stoppingServices.Add((carId, gate, service));
            }

            // Empty input, unknown IDs, or cars that were all removed return 0 without logging.
            if (stoppingServices.Count == 0)
            {
                return 0;
            }

            var stopped = await StopCarRuntimesAsync(stoppingServices.Select(item => item.Service), cancellationToken).ConfigureAwait(false);
            var success = 0;

            // Bounded parallelism: Parallel.ForEachAsync at MaxCarServiceLifecycleConcurrency.
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = MaxCarServiceLifecycleConcurrency,
                CancellationToken = cancellationToken
            };
            await Parallel.ForEachAsync(stoppingServices, options, async (item, ct) =>
            {
                var (id, gate, service) = item;
                try
                {
                    // When StopCarRuntimesAsync reports true, StopAsync gets
                    // CancellationToken.None, so the loop token cannot interrupt it.
                    await service.StopAsync(stopped ? CancellationToken.None : ct).ConfigureAwait(false);
                    // Interlocked is needed because loop bodies run concurrently; a throwing
                    // StopAsync is not counted.
                    Interlocked.Increment(ref success);
                }
                finally
                {
                    // 只释放本次请求 Semaphore.WaitAsync 成功获取的锁 owner。
                    ReleaseCarGate(id, gate, true);
                }
            }).ConfigureAwait(false);

            Logger.LogInformation("车辆服务批量停止：请求[{Requested}]，完成[{Completed}]。", stoppingServices.Count, success);

            return success;
        }
        finally
        {
            foreach (var (id, gate, _) in stoppingServices)
            {
                ReleaseCarGate(id, gate, true);
            }
        }
    }
}
