/*
 * Checks whether a server version counts as newer for each product type, and the ability-level
 * minimum check.
 */
using CalsaLia.Device;
using Xunit;

namespace CalsaLia.Tests
{
    public class VersionUtilTests
    {
        [Fact]
        public void ServerVersionIsNewerOnlyWhenItsNumbersAreHigher()
        {
            // The device's raw BCD revision and its dotted form compare alike.
            Assert.Equal("1.2", VersionUtil.GetNormalizedVersion("0102"));
            // Server 1.3.0 is compared with BCD "0102", read as 1.2, so it is newer.
            Assert.True(VersionUtil.IsNewerVersion(ProductType.Slash, "1.3.0", "0102"));
            // Components compare as numbers, so 10 beats 9 and 1.10 is newer than 1.9.5.
            Assert.True(VersionUtil.IsNewerVersion(ProductType.White, "1.10", "1.9.5"));
            Assert.True(VersionUtil.IsNewerVersion(ProductType.Utopia, "2.0.0.17", "2.0"));

            Assert.False(VersionUtil.IsNewerVersion(ProductType.Slash, "1.2.0", "0102"));
            Assert.False(VersionUtil.IsNewerVersion(ProductType.White, "1.2.9", "1.10"));
            Assert.False(VersionUtil.IsNewerVersion(ProductType.Utopia, "2.0", "2.0.0.17"));
            // An empty server version is never newer.
            Assert.False(VersionUtil.IsNewerVersion(ProductType.Utopia, "", "1.0"));
        }

        [Fact]
        public void AbilityLevelPassesFromTheMinimumUp()
        {
            // The first argument passes when it is at or above the second; 1.10 passes because 10
            // is greater than 3 as a number.
            Assert.True(VersionUtil.CheckVersionAbilityLevel("1.3", "1.3"));
            Assert.True(VersionUtil.CheckVersionAbilityLevel("1.10", "1.3"));
            Assert.True(VersionUtil.CheckVersionAbilityLevel("2.0", "1.3"));

            Assert.False(VersionUtil.CheckVersionAbilityLevel("1.2", "1.3"));
            Assert.False(VersionUtil.CheckVersionAbilityLevel("0.9", "1.3"));
            // An empty level fails.
            Assert.False(VersionUtil.CheckVersionAbilityLevel("", "1.3"));
        }
    }
}
