// 替身 / stand-in for the vehicles: an MQTT broker on this machine plus the simulated AGVs of its settings.
using System.Net;
using MQTTnet.Server;

namespace AgvSimulation;

/// <summary>
/// 车辆模拟器 / vehicle simulator: runs an MQTT broker on Host:Port and the vehicles of <see cref="AgvSimulatorOptions.Vehicles"/>,
/// each a VDA5050 2.0 client on topics uagv/v2/{manufacturer}/{serialNumber}/{order|instantActions|state|connection}.
/// </summary>
public sealed class AgvSimulator(AgvSimulatorOptions options, Action<string>? log = null) : IAsyncDisposable
{
    #region 字段 / fields

    private readonly Action<string> _log = log ?? (_ => { });
    private MqttServer? _server;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    #endregion

    #region 属性 / properties

    public AgvSimulatorOptions Options { get; } = options;

    public IReadOnlyList<SimulatedVehicle> Vehicles { get; private set; } = [];

    #endregion

    #region 启停 / start and stop

    /// <summary>启动代理与车辆 / start the broker and the vehicles</summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        var serverOptions = new MqttServerOptionsBuilder()
            .WithDefaultEndpoint()
            .WithDefaultEndpointBoundIPAddress(IPAddress.Parse(Options.Host))
            .WithDefaultEndpointPort(Options.Port)
            .Build();
        _server = new MqttServerFactory().CreateMqttServer(serverOptions);
        await _server.StartAsync();
        _log($"broker listening on {Options.Host}:{Options.Port}");

        var vehicles = Options.Vehicles.Select(item => new SimulatedVehicle(item, Options, _log)).ToList();
        foreach (var vehicle in vehicles)
            await vehicle.ConnectAsync(cancellationToken);
        Vehicles = vehicles;

        _cts = new CancellationTokenSource();
        _loop = RunAsync(_cts.Token);
    }

    /// <summary>停止车辆与代理 / stop the vehicles and the broker</summary>
    public async Task StopAsync()
    {
        if (_cts is not null)
        {
            await _cts.CancelAsync();
            try { await _loop!; } catch (OperationCanceledException) { }
            _cts.Dispose();
            _cts = null;
        }
        foreach (var vehicle in Vehicles)
            await vehicle.DisconnectAsync();
        if (_server is not null)
        {
            await _server.StopAsync();
            _server.Dispose();
            _server = null;
            _log("broker stopped");
        }
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(Math.Max(Options.IntervalMilliseconds, 10)));
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            foreach (var vehicle in Vehicles)
            {
                try
                {
                    await vehicle.TickAsync(cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log($"{vehicle.SerialNumber}: {ex.Message}");
                }
            }
        }
    }

    #endregion
}
