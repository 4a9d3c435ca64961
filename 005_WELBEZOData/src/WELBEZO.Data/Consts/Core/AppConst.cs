/*
 * Holds app, CORS and rate-limit policy names plus a fleet sizing table. Resolve maps a car count
 * to one Baseline row, and that row's derived properties turn its Cars tier into queue sizes,
 * drain counts and timing values.
 */
using System.Collections.Generic;

namespace WELBEZO.Data.Consts.Core;

/// <summary>
/// 应用常量.
/// </summary>
public class AppConst
{
    /// <summary>
    /// 应用名.
    /// </summary>
    public class App
    {
        /// <summary>
        /// 应用名.
        /// </summary>
        public const string Name = "WELBEZO";
    }
    
    public static class Fleet
    {
        public static IReadOnlyList<Baseline> Baselines { get; } =
        [
            new(10, 2, 2, 4, 4, 8),
            new(20, 2, 2, 4, 4, 8),
            new(50, 4, 4, 8, 8, 16),
            new(100, 8, 4, 8, 8, 16),
            new(200, 8, 8, 16, 12, 32),
            new(500, 8, 12, 24, 16, 32),
            new(1000, 16, 16, 32, 24, 64),
            new(2000, 32, 24, 64, 32, 96)
        ];

        /// <summary>
        /// Scans in list order, so it depends on Baselines staying sorted by ascending Cars; 150
        /// cars skips the 10, 20, 50 and 100 rows and returns the 200 row, while zero or negative
        /// counts return the 10 row.
        /// </summary>
        public static Baseline Resolve(int carCount)
        {
            foreach (var item in Baselines)
            {
                if (carCount <= item.Cars) return item;
            }

            // Counts above every row, such as 5000, fall back to the largest (2000) row.
            return Baselines[^1];
        }

        public sealed record Baseline(
            int Cars,
            int MaxShards,
            int MinimumCpu,
            int MinimumMemoryGiB,
            int RecommendedCpu,
            int RecommendedMemoryGiB)
        {
            /// <summary>
            /// Each value depends only on Cars; for the 500 row, RecoverDrain is 24, PendingAgeMs
            /// 2500, CaptureLimit 2 and HeartbeatSamples 2.
            /// </summary>
            public int ShardQueue => Cars >= 1_000 ? 2048 : 1024;
            public int BatchQueue => Cars >= 2_000 ? 512 : 256;
            public int RecoverDrain => Cars switch { < 500 => 16, < 1_000 => 24, < 2_000 => 32, _ => 64 };
            public int PendingAgeMs => Cars switch { < 500 => 2_000, < 2_000 => 2_500, _ => 3_000 };
            public int CaptureLimit => Cars is >= 100 and < 1_000 ? 2 : 1;
            public int LagHistogramMs => Cars >= 1_000 ? 4_000 : 2_000;
            public int HeartbeatSamples => Cars is > 200 and <= 1_000 ? 2 : Cars > 1_000 ? 3 : 1;
            public int DiagnosticIntervalMs => Cars < 1_000 ? 500 : 1_000;
        }
    }

    /// <summary>
    /// 跨域相关.
    /// </summary>
    public class Cors
    {
        /// <summary>
        /// 跨域名.
        /// </summary>
        public const string Name = "Default";
    }

    /// <summary>
    /// 限流相关.
    /// </summary>
    public class Rate
    {
        /// <summary>
        /// 限流名.
        /// </summary>
        public const string Name = "Default";
    }
}
