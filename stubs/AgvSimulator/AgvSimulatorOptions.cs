// 替身 / stand-in for the vehicles: the settings of the simulated broker and AGVs (not part of the rebuilt product).
namespace AgvSimulation;

/// <summary>模拟器设置 / settings of the broker and the simulated vehicles</summary>
public sealed class AgvSimulatorOptions
{
    /// <summary>代理监听地址 / address the broker listens on (loopback)</summary>
    public string Host { get; set; } = "127.0.0.1";

    /// <summary>代理端口 / broker port</summary>
    public int Port { get; set; } = 1883;

    /// <summary>节拍(毫秒): 每拍发布一次 state, 行驶一步 / tick: one state and one step per interval</summary>
    public int IntervalMilliseconds { get; set; } = 500;

    /// <summary>模拟车辆 / simulated vehicles</summary>
    public List<VehicleOptions> Vehicles { get; set; } = [];
}

/// <summary>单台模拟车辆 / one simulated vehicle</summary>
public sealed class VehicleOptions
{
    public string Manufacturer { get; set; } = "WELBEZO";
    public string SerialNumber { get; set; } = "SIM-001";

    /// <summary>起始节点(VDA5050 nodeId) / start node</summary>
    public string NodeId { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Theta { get; set; }
    public string MapId { get; set; } = "";
    public double Battery { get; set; } = 80;
}
