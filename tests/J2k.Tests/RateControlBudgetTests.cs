/*
 * Pins RateControlBudget's arithmetic. Target bytes are rate times pixels over eight. Headroom is
 * two percent rounded up, with a floor. The writer limit is their sum, or int.MaxValue when there
 * is no usable cap.
 */
using CoreJ2K.j2k.entropy.encoder;
using Xunit;

namespace J2k.Tests
{
    public class RateControlBudgetTests
    {
        /// <summary>
        /// Zero, NaN, infinite and overflowing rates, and sums beyond int range, are all expected
        /// to mean no cap.
        /// </summary>
        [Theory]
        [InlineData(1.0f, 1000, 1000, 387144)]
        [InlineData(0f, 1000, 1000, int.MaxValue)]
        [InlineData(float.NaN, 1000, 1000, int.MaxValue)]
        [InlineData(float.PositiveInfinity, 1000, 1000, int.MaxValue)]
        [InlineData(float.MaxValue, 1000, 1000, int.MaxValue)]
        [InlineData(64f, 100000, 100000, int.MaxValue)]
        public void WriterLimitAddsHeadroomOrHasNoCap(float rate, int width, int height, int expected)
        {
            // For example, 1 bit per pixel on 1000 by 1000 gives 125,000 bytes, plus the 262,144
            // minimum headroom, 387,144.
            Assert.Equal(expected, RateControlBudget.GetWriterMaxBytes(rate, width, height));
        }

        [Fact]
        public void TargetBytesOfALargeImageDoNotOverflow()
        {
            // 2 × 100000 × 250000 / 8 is 6.25 billion bytes, beyond int range, so the result must
            // be a long.
            Assert.Equal(6_250_000_000L, RateControlBudget.GetTargetBytes(2f, 100000, 250000));
        }

        /// <summary>
        /// 13,107,201 × 0.02 is 262,144.02, which rounds up to 262,145; small or negative targets
        /// get the 262,144 floor.
        /// </summary>
        [Theory]
        [InlineData(20_000_000L, 400_000L)]
        [InlineData(13_107_201L, 262_145L)]
        [InlineData(1000L, 262_144L)]
        [InlineData(-5L, 262_144L)]
        public void HeadroomIsTwoPercentRoundedUpWithAMinimum(long target, long expected)
        {
            Assert.Equal(expected, RateControlBudget.GetHeadroomBytes(target));
        }
    }
}
