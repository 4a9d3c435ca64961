using WELBEZO.Boot.Services.Cars.Interfaces;
using WELBEZO.Core.Runtime;
using WELBEZO.Data.Consts.Data;
using WELBEZO.Data.Models.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Boot.Services.Cars;

/// <summary>
/// 客户端服务：一辆车的运行时，按车辆服务名解析会话/请求/响应服务，并在调度器上运行请求与响应作业 /
/// Car service: one vehicle's runtime; resolves its session/request/response services by the car's service name
/// and runs a request job and a response job on the runtime scheduler.
/// </summary>
/// <remarks>
/// 会话/请求/响应服务按键注册：键为车辆 <see cref="Car.Type"/>，为空时为 <see cref="CarConst.Service.Default"/>；
/// 指定键未注册时回退到默认键 / The link services are keyed DI services: key = <see cref="Car.Type"/>,
/// <see cref="CarConst.Service.Default"/> when empty; an unregistered key falls back to the default key.
/// </remarks>
public sealed class CarService
{
    #region 属性

    /// <summary> 恢复等待日志的最小间隔 / Minimum interval between recovery-wait warnings </summary>
    private const long RecoveryWaitReportIntervalMilliseconds = 30_000;

    private int _isRunning;
    private long _nextRecoveryWaitReportAt;

    /// <summary> 启动服务 / Boot service </summary>
    public BootService BootService { get; }

    /// <summary> 车辆 / Car </summary>
    public Car Car { get; }

    /// <summary> 是否为未启动的分离实例 / Whether this is a detached (never started) instance </summary>
    public bool IsDetached { get; }

    /// <summary> 是否已启动 / Whether started </summary>
    public bool IsStarted => Volatile.Read(ref _isRunning) == 1;

    /// <summary> 服务名（键） / Service name (DI key) </summary>
    public string ServiceName => string.IsNullOrWhiteSpace(Car.Type) ? CarConst.Service.Default : Car.Type;

    /// <summary> 会话服务 / Session service </summary>
    public ICarSessionService? SessionService { get; private set; }

    /// <summary> 请求服务 / Request service </summary>
    public ICarRequestService? RequestService { get; private set; }

    /// <summary> 响应服务 / Response service </summary>
    public ICarResponseService? ResponseService { get; private set; }

    internal CarDataService CarDataService { get; }
    internal CarInstantService CarInstantService { get; }
    internal CarFlowService CarFlowService { get; }
    internal CarEventService CarEventService { get; }

    /// <summary> 请求作业标识 / Request job id </summary>
    internal string RequestJobId => $"car:{Car.Id}:request";

    /// <summary> 响应作业标识 / Response job id </summary>
    internal string ResponseJobId => $"car:{Car.Id}:response";

    #endregion

    /// <summary>
    /// 客户端服务实例.Car service instance.
    /// </summary>
    /// <param name="bootService">启动服务</param>
    /// <param name="car">车辆</param>
    /// <param name="detached">分离实例（不连接、不启动）</param>
    public CarService(BootService bootService, Car car, bool detached = false)
    {
        BootService = bootService;
        Car = car;
        IsDetached = detached;
        CarDataService = new CarDataService(this);
        CarInstantService = new CarInstantService(this);
        CarFlowService = new CarFlowService(this);
        CarEventService = new CarEventService(this);
    }

    #region 启动停止

    /// <summary>
    /// 启动：解析并初始化会话/请求/响应服务，登记索引，在调度器上加入请求与响应作业
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (IsDetached) throw new InvalidOperationException($"车辆[{Car.Code}]的分离服务实例不能启动。");
        cancellationToken.ThrowIfCancellationRequested();
        if (Interlocked.Exchange(ref _isRunning, 1) == 1) return Task.CompletedTask;

        try
        {
            BootService.OnCarServiceRequestStarting(this);
            BootService.OnCarServiceResponseStarting(this);

            var provider = BootService.ServiceProvider;
            SessionService = Resolve<ICarSessionService>(provider);
            RequestService = Resolve<ICarRequestService>(provider);
            ResponseService = Resolve<ICarResponseService>(provider);
            SessionService.Initialize(this);
            RequestService.Initialize(this);
            ResponseService.Initialize(this);

            BootService.RegisterCarService(this);

            BootService.OnCarServiceRequestStarted(this);
            BootService.OnCarServiceResponseStarted(this);
            return Task.CompletedTask;
        }
        catch
        {
            Interlocked.Exchange(ref _isRunning, 0);
            ReleaseLinkServices();
            throw;
        }
    }

    /// <summary>
    /// 停止：移除作业、解绑会话/请求/响应服务并撤销索引
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref _isRunning, 0) == 0) return;

        BootService.OnCarServiceRequestStopping(this);
        BootService.OnCarServiceResponseStopping(this);
        try
        {
            await BootService.UnregisterCarServiceAsync(this, cancellationToken).ConfigureAwait(false);

            BootService.OnCarServiceRequestEnding(this);
            BootService.OnCarServiceResponseEnding(this);
            ReleaseLinkServices();
            BootService.OnCarServiceRequestEnded(this);
            BootService.OnCarServiceResponseEnded(this);
        }
        finally
        {
            BootService.OnCarServiceRequestStopped(this);
            BootService.OnCarServiceResponseStopped(this);
        }
    }

    private T Resolve<T>(IServiceProvider provider) where T : notnull
    {
        return provider.GetKeyedService<T>(ServiceName)
            ?? provider.GetKeyedService<T>(CarConst.Service.Default)
            ?? throw new InvalidOperationException($"车辆[{Car.Code}]未注册服务[{typeof(T).Name}:{ServiceName}]。");
    }

    /// <summary> 释放会话/请求/响应服务 / Release the link services </summary>
    private void ReleaseLinkServices()
    {
        var services = new object?[] { ResponseService, RequestService, SessionService };
        SessionService = null;
        RequestService = null;
        ResponseService = null;

        List<Exception>? errors = null;
        foreach (var service in services.Distinct())
        {
            try
            {
                (service as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                (errors ??= []).Add(ex);
            }
        }

        if (errors != null)
        {
            BootService.ReportCarServiceStopFailure();
            BootService.Logger.LogError(new AggregateException(errors), "车辆[{CarCode}]解绑服务失败。", Car.Code);
        }
    }

    #endregion

    #region 作业

    /// <summary>
    /// 请求作业：每 CarRequestDueTime 由请求服务组织并发送请求
    /// </summary>
    internal RuntimePeriodicJob CreateRequestJob() => new()
    {
        Id = RequestJobId,
        Name = $"车辆[{Car.Code}]请求",
        Kind = RuntimeJobKind.Request,
        ShardKey = Car.Id,
        IsolationKey = Car.Id,
        DueMilliseconds = BootService.CarRequestDueTime,
        TimeoutMilliseconds = Math.Max(BootService.CarRequestDueTime * 10, 1000),
        ExecuteAsync = ExecuteRequestAsync,
    };

    /// <summary>
    /// 响应作业：每 CarResponseDueTime 由响应服务应用车辆状态，再依次执行事件、瞬时、流程、数据
    /// </summary>
    internal RuntimePeriodicJob CreateResponseJob() => new()
    {
        Id = ResponseJobId,
        Name = $"车辆[{Car.Code}]响应",
        Kind = RuntimeJobKind.Response,
        ShardKey = Car.Id,
        IsolationKey = Car.Id,
        DueMilliseconds = BootService.CarResponseDueTime,
        TimeoutMilliseconds = Math.Max(BootService.CarResponseDueTime * 10, 1000),
        ExecuteAsync = ExecuteResponseAsync,
    };

    internal Task ExecuteRequestAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested || !IsStarted || RequestService is not { } requestService) return Task.CompletedTask;

        BootService.OnCarServiceRequestElapsing(this);
        try
        {
            requestService.Execute(Car);
        }
        finally
        {
            BootService.OnCarServiceRequestElapsed(this);
        }

        return Task.CompletedTask;
    }

    internal Task ExecuteResponseAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested || !IsStarted || ResponseService is not { } responseService) return Task.CompletedTask;

        BootService.OnCarServiceResponseElapsing(this);
        try
        {
            // 响应服务应用车辆状态后经 CarEventService → CarInstantService → CarFlowService → CarDataService 执行各阶段
            // the response service applies the vehicle state, then runs the stages through the four adapters
            responseService.Execute(Car);
        }
        finally
        {
            BootService.OnCarServiceResponseElapsed(this);
        }

        return Task.CompletedTask;
    }

    #endregion

    /// <summary>
    /// 恢复等待日志限频：间隔内第一次返回 true / Rate-limits recovery-wait warnings: true once per interval
    /// </summary>
    internal bool TryReportRecoveryWait()
    {
        var now = Environment.TickCount64;
        var next = Interlocked.Read(ref _nextRecoveryWaitReportAt);
        return now >= next
            && Interlocked.CompareExchange(ref _nextRecoveryWaitReportAt, now + RecoveryWaitReportIntervalMilliseconds, next) == next;
    }
}
