namespace WELBEZO.Data.Consts.Data;

/// <summary>
/// 交通避让算法常量.
/// </summary>
public class TrafficAvoidConst
{
    /// <summary>仅窗口占用.</summary>
    public const string WindowOnly = "WindowOnly";

    /// <summary>混合预测.</summary>
    public const string HybridPredict = "HybridPredict";
}
