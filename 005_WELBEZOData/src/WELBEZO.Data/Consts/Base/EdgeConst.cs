namespace WELBEZO.Data.Consts.Base;

/// <summary>
/// 边常量.
/// </summary>
public class EdgeConst
{
    /// <summary>
    /// 类型.
    /// </summary>
    public class Type
    {
        /// <summary>
        /// 直线.
        /// </summary>
        public const string EdgeBeeline = "EdgeBeeline";

        /// <summary>
        /// 圆弧.
        /// </summary>
        public const string EdgeArc = "EdgeArc";

        /// <summary>
        /// 二次贝塞尔曲线.
        /// </summary>
        public const string EdgeQuadratic = "EdgeQuadratic";

        /// <summary>
        /// 三次贝塞尔曲线.
        /// </summary>
        public const string EdgeBezier = "EdgeBezier";
    }

    /// <summary>
    /// 方向类型.
    /// </summary>
    public class OrientationType
    {
        /// <summary>
        /// 切线方向.
        /// </summary>
        public const string TANGENTIAL = "TANGENTIAL";

        /// <summary>
        /// 全局方向.
        /// </summary>
        public const string GLOBAL = "GLOBAL";
    }

    /// <summary>
    /// 扩展.
    /// </summary>
    public class Extend
    {
        /// <summary>
        /// 起始速度.
        /// </summary>
        public const string StartSpeed = "StartSpeed";

        /// <summary>
        /// 结束速度.
        /// </summary>
        public const string StopSpeed = "StopSpeed";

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
