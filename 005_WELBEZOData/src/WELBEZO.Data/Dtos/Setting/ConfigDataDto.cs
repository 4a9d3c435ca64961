/*
 * Holds every system setting as a string property with a default value. Validate rejects bad
 * input: it collects all failures and throws one FluentValidation exception. Normalize repairs a
 * copy instead of rejecting it. Both walk the same reflected property list and share the range,
 * mode and parsing helpers, so they enforce the same rules.
 */
using FluentValidation.Results;
using System.Globalization;
using System.Reflection;

#nullable enable

namespace WELBEZO.Data.Dtos.Setting;

/// <summary>系统配置参数载体；配置键全集由属性固定展开。</summary>
public sealed record ConfigDataDto
{
    /// <summary>
    /// Lists exactly the 28 public string settings, since the two fields are not properties. A new
    /// public property joins both checks automatically and must be a string.
    /// </summary>
    internal static readonly PropertyInfo[] Properties = typeof(ConfigDataDto).GetProperties();
    /// <summary>
    /// Normalize reads its fallback values from this instance, so each default must parse or be an
    /// accepted mode.
    /// </summary>
    private static readonly ConfigDataDto Defaults = new();
    public string UserLogDayLimit { get; init; } = "10";
    public string AuditLogDayLimit { get; init; } = "10";
    public string AlarmDayLimit { get; init; } = "10";
    public string DiaryDayLimit { get; init; } = "10";
    public string MessageDayLimit { get; init; } = "10";
    public string CarInstantActionDayLimit { get; init; } = "10";
    public string TaskInstanceDayLimit { get; init; } = "10";
    public string CarTrafficDayLimit { get; init; } = "10";
    public string WorkDayLimit { get; init; } = "10";
    public string CarMinBattery { get; init; } = "30";
    public string CarMaxBattery { get; init; } = "70";
    public string CarIdleSecond { get; init; } = "15";
    public string DiaryWindowSeconds { get; init; } = "60";
    public string AlarmWindowSeconds { get; init; } = "60";
    public string TrafficWindowSeconds { get; init; } = "30";
    public string TrafficAvoidMode { get; init; } = "WindowOnly";
    public string PredictLookaheadMilliseconds { get; init; } = "6000";
    public string PredictMinOverlapMilliseconds { get; init; } = "2000";
    public string UnilateralAvoidWaitMilliseconds { get; init; } = "3000";
    public string UnilateralAvoidRepeatCount { get; init; } = "3";
    public string TrafficAvoidMaxTasksPerRound { get; init; } = "4";
    public string TrafficAvoidCarCooldownMilliseconds { get; init; } = "5000";
    public string TrafficAvoidPairRetryMilliseconds { get; init; } = "3000";
    public string PreemptMode { get; init; } = "CurrAndAction";
    public string PreemptHoldMilliseconds { get; init; } = "1000";
    public string ResumeCooldownMilliseconds { get; init; } = "1500";
    public string ContinuousPreemptLimit { get; init; } = "0";
    public string ResourceWaitPriorityStepMilliseconds { get; init; } = "0";

    /// <summary>
    /// Gives inclusive bounds for each key. Unlisted keys, such as the day limits, CarIdleSecond
    /// and ContinuousPreemptLimit, get 0–65535. Mode keys also reach this default arm, but their
    /// range is never applied.
    /// </summary>
    private static (int Min, int Max) Range(string key) => key switch
    {
        nameof(CarMinBattery) or nameof(CarMaxBattery) => (0, 100),
        nameof(DiaryWindowSeconds) or nameof(AlarmWindowSeconds) => (1, 3600),
        nameof(TrafficWindowSeconds) => (1, 600),
        nameof(PredictLookaheadMilliseconds) => (1, 600000),
        nameof(TrafficAvoidMaxTasksPerRound) => (1, 1024),
        nameof(PredictMinOverlapMilliseconds) or nameof(UnilateralAvoidWaitMilliseconds) or
            nameof(TrafficAvoidCarCooldownMilliseconds) or nameof(TrafficAvoidPairRetryMilliseconds) or nameof(PreemptHoldMilliseconds) or
                nameof(ResumeCooldownMilliseconds) or nameof(ResourceWaitPriorityStepMilliseconds) => (0, 600000),
        _ => (0, 65535)
    };
    private static bool IsMode(string key) => key is nameof(TrafficAvoidMode) or nameof(PreemptMode);
    /// <summary>
    /// Uses an exact, case-sensitive match. Any key other than TrafficAvoidMode is checked against
    /// the PreemptionMode member names.
    /// </summary>
    private static bool ValidMode(string key, string value)
        => key == nameof(TrafficAvoidMode) ? value is "WindowOnly" or "HybridPredict"
            : value is nameof(PreemptionMode.None) or nameof(PreemptionMode.Action) or nameof(PreemptionMode.CurrNodeAndAction) or nameof(PreemptionMode.CurrEdgeAndAction) or nameof(PreemptionMode.CurrAndAction) or nameof(PreemptionMode.ProcessNodeAndAction) or nameof(PreemptionMode.ProcessEdgeAndAction) or nameof(PreemptionMode.ProcessAndAction);
    /// <summary>
    /// Accepts a sign and surrounding whitespace. Empty, null, decimal or out-of-int text returns
    /// false.
    /// </summary>
    private static bool TryNumber(string value, out int number) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);

    /// <summary>统一校验模式、数值范围以及电量和预测参数关系。</summary>
    public void Validate()
    {
        var failures = new List<ValidationFailure>();
        foreach (var property in Properties)
        {
            var value = (string)property.GetValue(this)!;
            var (min, max) = Range(property.Name);
            var valid = IsMode(property.Name) ? ValidMode(property.Name, value) : TryNumber(value, out var number) && number >= min && number <= max;
            if (!valid)
            {
                failures.Add(new(property.Name, IsMode(property.Name) ? "配置模式无效。" : $"请输入 {min}–{max} 之间的整数。"));
            }
        }
        // The relation checks run only when both values parse, so a key can fail twice. For
        // example, min 150 with max 70 adds a range failure and this one.
        if (TryNumber(CarMinBattery, out var minBattery) && TryNumber(CarMaxBattery, out var maxBattery) && minBattery > maxBattery)
        {
            failures.Add(new(nameof(CarMaxBattery), "最大电量不能小于最小电量。"));
        }
        if (TryNumber(PredictLookaheadMilliseconds, out var lookahead) && TryNumber(PredictMinOverlapMilliseconds, out var overlap) && overlap > lookahead)
        {
            failures.Add(new(nameof(PredictMinOverlapMilliseconds), "重叠阈值不能大于预测窗口。"));
        }
        if (failures.Count != 0)
        {
            throw new FluentValidation.ValidationException(failures);
        }
    }

    /// <summary>无效模式回退默认值；数字按范围钳位。</summary>
    public ConfigDataDto Normalize()
    {
        // Takes a shallow copy and writes into it through reflection, since init setters accept
        // this; the current instance is left unchanged.
        var result = this with { };
        foreach (var property in Properties)
        {
            var value = (string)property.GetValue(this)!;
            var fallback = (string)property.GetValue(Defaults)!;
            if (IsMode(property.Name))
            {
                property.SetValue(result, ValidMode(property.Name, value) ? value : fallback);
                continue;
            }
            // Unparsable values take the default. Negatives for PreemptHoldMilliseconds,
            // ResumeCooldownMilliseconds and ContinuousPreemptLimit also revert to their defaults
            // (1000, 1500, 0). Other negatives clamp instead, so UserLogDayLimit "-5" becomes "0".
            var number = TryNumber(value, out var parsed) && (parsed >= 0 || property.Name is not (nameof(PreemptHoldMilliseconds) or nameof(ResumeCooldownMilliseconds) or nameof(ContinuousPreemptLimit))) ? parsed : int.Parse(fallback, CultureInfo.InvariantCulture);
            var (min, max) = Range(property.Name);
            // For example, PredictLookaheadMilliseconds "700000" becomes "600000", and " 42"
            // becomes "42".
            property.SetValue(result, Math.Clamp(number, min, max).ToString(CultureInfo.InvariantCulture));
        }
        // Every value is now plain digits, so these parses cannot fail. Min 80 with max 70 becomes
        // 80/80, and overlap 2000 with lookahead 1000 becomes 1000, so the result meets every rule
        // Validate checks.
        return result with
        {
            CarMaxBattery = Math.Max(int.Parse(result.CarMinBattery, CultureInfo.InvariantCulture), int.Parse(result.CarMaxBattery, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture),
            PredictMinOverlapMilliseconds = Math.Min(int.Parse(result.PredictLookaheadMilliseconds, CultureInfo.InvariantCulture), int.Parse(result.PredictMinOverlapMilliseconds, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture)
        };
    }
}
