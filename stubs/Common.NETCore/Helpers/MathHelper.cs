// 替身: 代替制造商的 Common.NETCore 库中的 Helpers.MathHelper / stand-in for the maker's Common.NETCore library: Helpers.MathHelper
namespace Common.NETCore.Helpers;

/// <summary>
/// 路段几何 / geometry of map edges: straight lines, circular arcs, quadratic and cubic Bézier curves.
/// 角度均为弧度 / all angles are in radians; t runs from 0 (start) to 1 (end).
/// </summary>
public static class MathHelper
{
    #region Beeline 直线

    /// <summary>直线上的点 / point at t on the line from (x1,y1) to (x2,y2)</summary>
    public static (double x, double y) GetBeelinePoint(double x1, double y1, double x2, double y2, double t)
    {
        return (x1 + (x2 - x1) * t, y1 + (y2 - y1) * t);
    }

    /// <summary>直线方向角 / heading of the line from (x1,y1) to (x2,y2)</summary>
    public static double GetBeelineAngle(double x1, double y1, double x2, double y2)
    {
        return Math.Atan2(y2 - y1, x2 - x1);
    }

    #endregion

    #region Arc 圆弧

    /// <summary>
    /// 圆弧参数 / the circle of the arc that starts at (x1,y1), ends at (x2,y2) and passes through the control point (x3,y3).
    /// 三点共线时半径为无穷大 / when the three points lie on one line the radius is infinite and the centre NaN.
    /// </summary>
    public static (double xc, double yc, double r, double startAngle, double endAngle, bool clockwise) GetArcParam(
        double x1, double y1, double x2, double y2, double x3, double y3)
    {
        // 起点→控制点→终点的转向 / turn of start → control → end: > 0 counter-clockwise
        var turn = (x3 - x1) * (y2 - y1) - (y3 - y1) * (x2 - x1);
        var clockwise = turn < 0;
        var d = 2 * (x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2));
        if (Math.Abs(d) < 1e-12)
        {
            return (double.NaN, double.NaN, double.PositiveInfinity, GetBeelineAngle(x1, y1, x2, y2), GetBeelineAngle(x1, y1, x2, y2), false);
        }

        var s1 = x1 * x1 + y1 * y1;
        var s2 = x2 * x2 + y2 * y2;
        var s3 = x3 * x3 + y3 * y3;
        var xc = (s1 * (y2 - y3) + s2 * (y3 - y1) + s3 * (y1 - y2)) / d;
        var yc = (s1 * (x3 - x2) + s2 * (x1 - x3) + s3 * (x2 - x1)) / d;
        var r = Math.Sqrt((x1 - xc) * (x1 - xc) + (y1 - yc) * (y1 - yc));
        var startAngle = Math.Atan2(y1 - yc, x1 - xc);
        var endAngle = Math.Atan2(y2 - yc, x2 - xc);
        return (xc, yc, r, startAngle, endAngle, clockwise);
    }

    /// <summary>圆弧上的点 / point at t on the arc</summary>
    public static (double x, double y) GetArcPoint(double xc, double yc, double r, double startAngle, double endAngle, bool clockwise, double t)
    {
        var angle = startAngle + GetArcSweep(startAngle, endAngle, clockwise) * t;
        return (xc + r * Math.Cos(angle), yc + r * Math.Sin(angle));
    }

    /// <summary>圆弧切线方向角 / heading of the tangent at t, in the direction of travel</summary>
    public static double GetArcAngle(double startAngle, double endAngle, bool clockwise, double t)
    {
        var angle = startAngle + GetArcSweep(startAngle, endAngle, clockwise) * t;
        return NormalizeRadian(clockwise ? angle - Math.PI / 2 : angle + Math.PI / 2);
    }

    /// <summary>从起始角到终止角按方向转过的角度 / signed sweep from start to end angle in the given direction</summary>
    private static double GetArcSweep(double startAngle, double endAngle, bool clockwise)
    {
        var sweep = endAngle - startAngle;
        if (clockwise)
        {
            while (sweep > 0) sweep -= 2 * Math.PI;
        }
        else
        {
            while (sweep < 0) sweep += 2 * Math.PI;
        }

        return sweep;
    }

    #endregion

    #region Bezier 贝塞尔

    /// <summary>二次贝塞尔曲线上的点 / point at t on the quadratic Bézier (x0,y0) (x1,y1) (x2,y2)</summary>
    public static (double x, double y) GetQuadraticPoint(double x0, double y0, double x1, double y1, double x2, double y2, double t)
    {
        var u = 1 - t;
        return (u * u * x0 + 2 * u * t * x1 + t * t * x2, u * u * y0 + 2 * u * t * y1 + t * t * y2);
    }

    /// <summary>二次贝塞尔曲线切线方向角 / heading of the tangent at t on the quadratic Bézier</summary>
    public static double GetQuadraticAngle(double x0, double y0, double x1, double y1, double x2, double y2, double t)
    {
        var u = 1 - t;
        var dx = 2 * u * (x1 - x0) + 2 * t * (x2 - x1);
        var dy = 2 * u * (y1 - y0) + 2 * t * (y2 - y1);
        return dx == 0 && dy == 0 ? GetBeelineAngle(x0, y0, x2, y2) : Math.Atan2(dy, dx);
    }

    /// <summary>三次贝塞尔曲线上的点 / point at t on the cubic Bézier (x0,y0) (x1,y1) (x2,y2) (x3,y3)</summary>
    public static (double x, double y) GetBezierPoint(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3, double t)
    {
        var u = 1 - t;
        var a = u * u * u;
        var b = 3 * u * u * t;
        var c = 3 * u * t * t;
        var d = t * t * t;
        return (a * x0 + b * x1 + c * x2 + d * x3, a * y0 + b * y1 + c * y2 + d * y3);
    }

    /// <summary>三次贝塞尔曲线切线方向角 / heading of the tangent at t on the cubic Bézier</summary>
    public static double GetBezierAngle(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3, double t)
    {
        var u = 1 - t;
        var dx = 3 * u * u * (x1 - x0) + 6 * u * t * (x2 - x1) + 3 * t * t * (x3 - x2);
        var dy = 3 * u * u * (y1 - y0) + 6 * u * t * (y2 - y1) + 3 * t * t * (y3 - y2);
        return dx == 0 && dy == 0 ? GetBeelineAngle(x0, y0, x3, y3) : Math.Atan2(dy, dx);
    }

    #endregion

    #region Angle 角度

    /// <summary>弧度转角度 / radians to degrees</summary>
    public static double RadianToDegree(double radian) => radian * 180.0 / Math.PI;

    /// <summary>角度转弧度 / degrees to radians</summary>
    public static double DegreeToRadian(double degree) => degree * Math.PI / 180.0;

    /// <summary>弧度归一化到 (-π, π] / normalizes an angle to (-π, π]</summary>
    public static double NormalizeRadian(double radian)
    {
        if (!double.IsFinite(radian)) return radian;

        var result = Math.IEEERemainder(radian, 2 * Math.PI);
        return result <= -Math.PI ? result + 2 * Math.PI : result;
    }

    #endregion
}
