using WELBEZO.Data.Consts.Base;

namespace WELBEZO.Data.Consts.Base;

/// <summary>
/// 节点常量.
/// </summary>
public class NodeConst
{
    /// <summary>
    /// 类型.
    /// </summary>
    public class Type
    {
        /// <summary>
        /// 矩形.
        /// </summary>
        public const string NodeRect = "NodeRect";

        /// <summary>
        /// 椭圆.
        /// </summary>
        public const string NodeEllipse = "NodeEllipse";
    }

    /// <summary>
    /// 扩展.
    /// </summary>
    public class Extend
    {
        /// <summary>
        /// 车辆锁定方向.
        /// </summary>
        public const string CarLock = "CarLock";

        /// <summary>
        /// 车辆朝向方向.
        /// </summary>
        public const string CarOrientation = "CarOrientation";

        /// <summary>
        /// 车辆行驶方向.
        /// </summary>
        public const string CarDirection = "CarDirection";
    }
}
