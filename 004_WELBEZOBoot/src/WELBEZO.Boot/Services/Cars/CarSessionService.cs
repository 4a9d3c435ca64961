using Common.Frame.Dtos.Frame;
using Common.Frame.Services.Trace.Interfaces;
using Common.NETCore.Extensions;
using Common.NETCore.Helpers;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Boot.Services.Cars.Interfaces;
using WELBEZO.Boot.Services.Traffics;
using WELBEZO.Core;
using WELBEZO.Core.Services;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Services.Data.Interfaces;
using WELBEZO.Data.Services.Instant.Interfaces;
using WELBEZO.Data.Services.Record.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MQTTnet;
using MQTTnet.Protocol;
using MqttClient = Common.Net.Mqtt.MqttClient;

namespace WELBEZO.Boot.Services.Cars;

/// <summary>
/// 客户端会话服务（默认 "Default"）：每台车一个 MQTT 客户端，连接车辆 IpAddress:Port 上的代理，
/// 主题 uagv/v2/{Manufacturer}/{SerialNumber}/{order|instantActions|state|connection}（VDA5050 2.0）。
/// 订阅 state 与 connection 并保留最新一条供响应服务读取；Request 发布请求服务准备好的消息；断线后重连。
/// Session service ("Default"): one MQTT client per car; keeps the latest state/connection, publishes what the request
/// service prepared, reconnects when the link drops.
/// </summary>
public sealed class CarSessionService(ILogger<CarSessionService>? logger = null) : ICarSessionService, IAsyncDisposable, IDisposable
{
    #region 常量

    /// <summary> 重连最小间隔（毫秒） / least time between two connect attempts </summary>
    private const int ReconnectIntervalMilliseconds = 1000;

    /// <summary> 连接超时（毫秒） / connect timeout </summary>
    private const int ConnectTimeoutMilliseconds = 5000;

    #endregion

    #region 字段

    /// <summary>
    /// VDA5050 报文的 JSON 设置：驼峰字段名；读入项目模型时不要求数据库必填字段（StateId 等不在报文中）。
    /// JSON of the VDA5050 messages: camelCase; reading into the project's models does not demand their database-required members.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                static info =>
                {
                    // Clears the required flag on every member, so messages without the models'
                    // required members still deserialize.
                    foreach (var property in info.Properties)
                        property.IsRequired = false;
                }
            }
        }
    };

    private readonly ILogger _logger = logger ?? NullLogger<CarSessionService>.Instance;
    /// <summary>
    /// Guards the outbox and the latest state and connection fields.
    /// </summary>
    private readonly object _sync = new();
    /// <summary> 待发布的消息（主题后缀, 内容），按准备顺序 / messages waiting to be published, in order </summary>
    private readonly List<(string Topic, string Payload)> _outbox = [];
    private MqttClient? _mqtt;
    private string _topic = "";
    private string? _state;
    private long _stateVersion;
    private long _stateAt;
    private string? _connection;
    private long _connectionVersion;
    private long _lastConnectAt;
    private int _connecting;
    private int _sending;
    private volatile bool _disposed;

    #endregion

    #region 属性

    /// <summary> 所属客户端服务 / the car service this session belongs to </summary>
    internal CarService CarService { get; private set; } = default!;

    /// <summary> 初始化时刻（Environment.TickCount64） / when the session started </summary>
    internal long StartedAt { get; private set; }

    /// <summary> 是否已连接代理 / connected to the broker </summary>
    public bool IsConnected => _mqtt?.IsConnected ?? false;

    #endregion

    #region 查找

    /// <summary> 客户端服务的会话（同一台车的请求/响应服务经此找到会话） / the session of a car service </summary>
    internal static CarSessionService? Find(CarService carService) => carService.SessionService as CarSessionService;

    #endregion

    #region 初始化

    /// <summary>
    /// 初始化：按车辆数据建立 MQTT 客户端并开始连接 / create the MQTT client from the car's data and start connecting
    /// </summary>
    public void Initialize(CarService carService)
    {
        CarService = carService;

        var car = carService.Car;
        _topic = $"uagv/v2/{car.Manufacturer}/{car.SerialNumber}";
        // A port of 0 or less is passed as null.
        _mqtt = new MqttClient { Host = car.IpAddress, Port = car.Port > 0 ? car.Port : null }.Initialize();
        // Handlers are attached before connecting, so no message received after the connect is
        // missed.
        _mqtt.Client.ApplicationMessageReceivedAsync += OnReceivedAsync;
        _mqtt.Client.DisconnectedAsync += OnDisconnectedAsync;
        // The offline timer counts from here until the first state arrives.
        StartedAt = Environment.TickCount64;
        Connect();
    }

    #endregion

    #region 请求

    /// <summary>
    /// 请求：发布请求服务准备好的 order / instantActions；未连接时先重连 / publish what the request service prepared
    /// </summary>
    public void Request(Car car)
    {
        if (_disposed || _mqtt is null)
            return;
        // While disconnected, only a connect attempt is made; queued messages wait.
        if (!IsConnected)
        {
            Connect();
            return;
        }
        lock (_sync)
        {
            if (_outbox.Count == 0)
                return;
        }
        // At most one send loop runs at a time; a running loop also drains messages added later.
        if (Interlocked.CompareExchange(ref _sending, 1, 0) == 0)
            _ = SendAsync();
    }

    /// <summary> 准备一条待发布消息（由请求服务调用） / queue a message for the next Request </summary>
    internal void Prepare(string topic, string payload)
    {
        lock (_sync)
            _outbox.Add((topic, payload));
    }

    private async Task SendAsync()
    {
        try
        {
            while (!_disposed && _mqtt is { } mqtt)
            {
                (string Topic, string Payload) item;
                lock (_sync)
                {
                    if (_outbox.Count == 0)
                        return;
                    // The head is read but removed only after a successful publish, so order is
                    // kept and a failed message stays first.
                    item = _outbox[0];
                }

                await mqtt.Client.PublishAsync(new MqttApplicationMessageBuilder()
                    .WithTopic($"{_topic}/{item.Topic}")
                    .WithPayload(item.Payload)
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                    .Build());

                lock (_sync)
                    _outbox.Remove(item);
                _logger.LogDebug("{Topic}/{Sub} 已发布 / published", _topic, item.Topic);
            }
        }
        catch (Exception ex)
        {
            // 留在待发队列，下次 Request 再发 / stays queued for the next Request
            _logger.LogWarning(ex, "{Topic} 发布失败 / publish failed", _topic);
        }
        finally
        {
            // A message queued after the loop found the queue empty waits for the next Request.
            Volatile.Write(ref _sending, 0);
        }
    }

    #endregion

    #region 接收

    /// <summary> 读取最新的 state 与 connection / the latest state and connection received </summary>
    internal CarSessionMessage Read()
    {
        // A snapshot is taken under the lock, so each version matches its payload.
        lock (_sync)
            return new CarSessionMessage(_state, _stateVersion, _stateAt, _connection, _connectionVersion);
    }

    private Task OnReceivedAsync(MqttApplicationMessageReceivedEventArgs e)
    {
        var topic = e.ApplicationMessage.Topic;
        var payload = e.ApplicationMessage.ConvertPayloadToString();
        lock (_sync)
        {
            // Only the state and connection topics are kept; each message bumps its counter, even
            // when the payload is the same.
            if (topic.EndsWith("/state", StringComparison.Ordinal))
            {
                _state = payload;
                _stateVersion++;
                _stateAt = Environment.TickCount64;
            }
            else if (topic.EndsWith("/connection", StringComparison.Ordinal))
            {
                _connection = payload;
                _connectionVersion++;
            }
        }
        return Task.CompletedTask;
    }

    #endregion

    #region 连接

    private void Connect()
    {
        // Only one connect attempt at a time.
        if (_disposed || _mqtt is null || Interlocked.CompareExchange(ref _connecting, 1, 0) != 0)
            return;
        var now = Environment.TickCount64;
        // Attempts are at least 1000 ms apart; the connecting flag is released when the attempt is
        // skipped.
        if (now - Interlocked.Read(ref _lastConnectAt) < ReconnectIntervalMilliseconds)
        {
            Volatile.Write(ref _connecting, 0);
            return;
        }
        Interlocked.Exchange(ref _lastConnectAt, now);
        _ = ConnectAsync(_mqtt);
    }

    private async Task ConnectAsync(MqttClient mqtt)
    {
        try
        {
            if (mqtt.IsConnected)
                return;
            // The 5000 ms budget covers both the connect and the subscribe.
            using var timeout = new CancellationTokenSource(ConnectTimeoutMilliseconds);
            await mqtt.Client.ConnectAsync(mqtt.Options, timeout.Token);
            await mqtt.Client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder()
                .WithTopicFilter($"{_topic}/state", MqttQualityOfServiceLevel.AtLeastOnce)
                .WithTopicFilter($"{_topic}/connection", MqttQualityOfServiceLevel.AtLeastOnce)
                .Build(), timeout.Token);
            _logger.LogInformation("{Topic} 已连接 {Host}:{Port} / connected", _topic, mqtt.Host, mqtt.Port);
        }
        catch (Exception ex)
        {
            // Failures are only logged; the next Request or disconnect tries again.
            _logger.LogDebug(ex, "{Topic} 连接失败 {Host}:{Port} / connect failed", _topic, mqtt.Host, mqtt.Port);
        }
        finally
        {
            Volatile.Write(ref _connecting, 0);
        }
    }

    private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs e)
    {
        // Only a link that was up reconnects here, so failed attempts do not loop through this
        // handler.
        if (!_disposed && e.ClientWasConnected)
        {
            _logger.LogWarning("{Topic} 连接断开，将重连 / link dropped, reconnecting", _topic);
            Connect();
        }
        return Task.CompletedTask;
    }

    #endregion

    #region 释放

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        // A second dispose returns at once; later Request and Connect calls do nothing.
        _disposed = true;
        if (_mqtt is { } mqtt)
        {
            try
            {
                if (mqtt.IsConnected)
                    await mqtt.Client.DisconnectAsync();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "{Topic} 断开失败 / disconnect failed", _topic);
            }
            mqtt.Dispose();
        }
    }

    /// <summary>
    /// Blocks the caller until DisposeAsync completes.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    #endregion
}

/// <summary>
/// 会话收到的最新消息 / the latest messages a session received
/// </summary>
/// <param name="State">最新 state 报文 / latest state JSON</param>
/// <param name="StateVersion">state 序号（每收一条加一） / counts the states received</param>
/// <param name="StateAt">收到最新 state 的时刻（Environment.TickCount64） / when it arrived</param>
/// <param name="Connection">最新 connection 报文 / latest connection JSON</param>
/// <param name="ConnectionVersion">connection 序号 / counts the connection messages received</param>
internal readonly record struct CarSessionMessage(string? State, long StateVersion, long StateAt, string? Connection, long ConnectionVersion);
