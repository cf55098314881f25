using Xunit;

namespace Licensing.Tests
{
    public class GeneratorTests
    {
        [Fact]
        public void ScalesLieInUnitRangeAndVary()
        {
            LicenseHelper helper = new LicenseHelper();
            double first = helper.GetRandomScale();
            bool varied = false;
            for (int i = 0; i < 100; i++)
            {
                double scale = helper.GetRandomScale();
                // The upper bound sits just below 1, so a scale must never reach 1.
                Assert.InRange(scale, 0d, 0.9999999999d);
                // This stays false only if all 100 draws equal the first, which catches a constant
                // generator.
                varied |= scale != first;
                Assert.InRange(helper.GetCheckValue(10), 0, 9);
            }
            Assert.True(varied);
        }

        [Fact]
        public void OffsetShiftsAndMaskKeepsLowBits()
        {
            LicenseHelper helper = new LicenseHelper();
            // 5 shifted by 4 gives 0x50. Masking 0x7B to its low 4 bits gives 0x0B. A 32-bit mask
            // keeps every bit of -1.
            Assert.Equal(0x50, helper.ComputeOffset(5, 4));
            Assert.Equal(0x0B, helper.ComputeMask(0x7B, 4));
            Assert.Equal(-1, helper.ComputeMask(-1, 32));
        }
    }
}
