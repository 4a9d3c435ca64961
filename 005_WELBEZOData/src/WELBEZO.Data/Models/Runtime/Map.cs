using System;

namespace WELBEZO.Data.Models.Runtime
{
    /// <summary>
    /// 地图配置
    /// </summary>
    public sealed class Map
    {
        /// <summary>
        /// 地图类型
        /// </summary>
        public string Type { get; init; }

        /// <summary>
        /// 是否包含路线信息
        /// </summary>
        public bool HasRouteTopology { get; init; }

        /// <summary>
        /// 路线签名
        /// </summary>
        public string RouteSignature { get; init; } = "0";

        /// <summary>
        /// 地图编号
        /// </summary>
        public Code Code { get; init; } = Code.Empty;

        /// <summary>
        /// 地图名称
        /// </summary>
        public Name Name { get; init; } = Name.Empty;

        /// <summary>
        /// 坐标、大小
        /// </summary>
        public Base Base { get; init; } = Base.Empty;

        /// <summary>
        /// 锁信息
        /// </summary>
        public Lock Lock { get; init; } = Lock.Empty;
    }
}
