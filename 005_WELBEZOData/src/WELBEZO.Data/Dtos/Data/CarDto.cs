using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Data
{
    /// <summary>
    /// 车辆 数据传输对象 / car data transfer object
    /// </summary>
    public class CarDto : AuditDto
    {
        /// <summary>
        /// 车型Id
        /// </summary>
        public required string CarTypeId { get; set; }

        /// <summary>
        /// 上一节点ID
        /// </summary>
        public string PrevNodeId { get; set; }

        /// <summary>
        /// 当前节点ID
        /// </summary>
        public string CurrNodeId { get; set; }

        /// <summary>
        /// 下一节点ID
        /// </summary>
        public string NextNodeId { get; set; }

        /// <summary>
        /// 起始节点ID
        /// </summary>
        public string StartNodeId { get; set; }

        /// <summary>
        /// 结束节点ID
        /// </summary>
        public string EndNodeId { get; set; }

        /// <summary>
        /// 上一边ID
        /// </summary>
        public string PrevEdgeId { get; set; }

        /// <summary>
        /// 当前边ID
        /// </summary>
        public string CurrEdgeId { get; set; }

        /// <summary>
        /// 下一边ID
        /// </summary>
        public string NextEdgeId { get; set; }

        /// <summary>
        /// 起始边ID
        /// </summary>
        public string StartEdgeId { get; set; }

        /// <summary>
        /// 结束边ID
        /// </summary>
        public string EndEdgeId { get; set; }

        /// <summary>
        /// 小车编号。
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// IP 地址
        /// </summary>
        public required string IpAddress { get; set; }

        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// AGV制造商抽象名称
        /// </summary>
        public string Manufacturer { get; set; }

        /// <summary>
        /// AGV序列号，在制造商范围内唯一
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// 负载尺寸--长度！
        /// </summary>
        public double Length { get; set; }

        /// <summary>
        /// 负载尺寸--宽度！
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// 负载尺寸--高度！
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// 控制类型
        /// </summary>
        public string ControlType { get; set; }

        /// <summary>
        /// 避让类型
        /// </summary>
        public string AvoidType { get; set; }

        /// <summary>
        /// 上一状态
        /// </summary>
        public string PrevState { get; set; }

        /// <summary>
        /// 小车当前状态。
        /// </summary>
        public string CurrState { get; set; }

        /// <summary>
        /// 下一状态
        /// </summary>
        public string NextState { get; set; }

        /// <summary>
        /// 电池电量或电池状态标识。
        /// </summary>
        public double Battery { get; set; }

        /// <summary>
        /// 最小电量
        /// </summary>
        public double MinBattery { get; set; }

        /// <summary>
        /// 最大电量
        /// </summary>
        public double MaxBattery { get; set; }

        /// <summary>
        /// X坐标
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Y坐标
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// 边界框引用 theta 值
        /// </summary>
        public double Theta { get; set; }

        /// <summary>
        /// 速度
        /// </summary>
        public double Speed { get; set; }

        /// <summary>
        /// 是否锁定
        /// </summary>
        public bool IsLock { get; set; }

        /// <summary>
        /// 小车是否在线。
        /// </summary>
        public bool IsOnline { get; set; }

        /// <summary>
        /// 小车是否处于正常状态。
        /// </summary>
        public bool IsNormal { get; set; }

        /// <summary>
        /// 车辆订单
        /// </summary>
        public string CarOrder { get; set; }

        /// <summary>
        /// 车辆状态
        /// </summary>
        public string CarState { get; set; }

        /// <summary>
        /// 区域规则
        /// </summary>
        public string Rule { get; set; }

        /// <summary>
        /// 车型编号
        /// </summary>
        public string? CarTypeCode { get; set; }

        /// <summary>
        /// 车型名称
        /// </summary>
        public string? CarTypeName { get; set; }

        /// <summary>
        /// 上一节点编码
        /// </summary>
        public string? PrevNodeCode { get; set; }

        /// <summary>
        /// 小车当前所处或最近到达的节点编号。
        /// </summary>
        public string? CurrNodeCode { get; set; }

        /// <summary>
        /// 下一节点编码
        /// </summary>
        public string? NextNodeCode { get; set; }

        /// <summary>
        /// 起始节点编码
        /// </summary>
        public string? StartNodeCode { get; set; }

        /// <summary>
        /// 结束节点编码
        /// </summary>
        public string? EndNodeCode { get; set; }

        /// <summary>
        /// 上一边编码
        /// </summary>
        public string? PrevEdgeCode { get; set; }

        /// <summary>
        /// 当前边编码
        /// </summary>
        public string? CurrEdgeCode { get; set; }

        /// <summary>
        /// 下一边编码
        /// </summary>
        public string? NextEdgeCode { get; set; }

        /// <summary>
        /// 起始边编码
        /// </summary>
        public string? StartEdgeCode { get; set; }

        /// <summary>
        /// 结束边编码
        /// </summary>
        public string? EndEdgeCode { get; set; }
    }
}
