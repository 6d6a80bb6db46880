/*
 * Turns a bits-per-pixel rate into byte budgets so the writer cap and later layer sizing use the
 * same numbers.
 */
using System;

namespace CoreJ2K.j2k.entropy.encoder
{
    /// <summary>
    /// Centralized rate-control byte budgeting so the writer limit and
    /// post-allocation layer sizing agree numerically.
    /// </summary>
    internal static class RateControlBudget
    {
        internal const double HeadroomFraction = 0.02;
        internal const int MinimumHeadroomBytes = 262144;

        internal static int GetWriterMaxBytes(float rate, int imageWidth, int imageHeight)
        {
            // Zero, negative, NaN, infinite or float.MaxValue rates mean no limit.
            if (!HasFiniteTargetBitrate(rate))
            {
                return int.MaxValue;
            }

            long target = GetTargetBytes(rate, imageWidth, imageHeight);
            // E.g. rate 1.0 on 1000×1000 gives target 125,000, headroom max(262,144, 2,500) =
            // 262,144, limit 387,144.
            long writerLimit = target + GetHeadroomBytes(target);
            // Clamps large images or rates into the int range.
            return (int)Math.Min(int.MaxValue, writerLimit);
        }

        internal static long GetTargetBytes(float rate, int imageWidth, int imageHeight)
        {
            double pixels = (double)imageWidth * imageHeight;
            // Any fractional byte is dropped by the cast.
            return (long)(rate / 8.0 * pixels);
        }

        internal static long GetHeadroomBytes(long targetBytes)
        {
            // Negative targets count as zero, so headroom never falls below the minimum.
            long safeTarget = Math.Max(0L, targetBytes);
            return Math.Max(MinimumHeadroomBytes, (long)Math.Ceiling(safeTarget * HeadroomFraction));
        }

        private static bool HasFiniteTargetBitrate(float rate)
        {
            return rate > 0.0f && rate < float.MaxValue && !float.IsNaN(rate) && !float.IsInfinity(rate);
        }
    }
}
