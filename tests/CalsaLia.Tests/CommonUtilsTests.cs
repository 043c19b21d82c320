/*
 * Pins down CommonUtils' address checks. IsValidIP takes only four dot-separated decimal octets
 * from 0 to 255. IsValidSubnetMask takes only such a quad whose 32 bits are ones followed by
 * zeros, with at least one one.
 */
using CalsaLia.ViewModel;
using Xunit;

namespace CalsaLia.Tests
{
    public class CommonUtilsTests
    {
        [Fact]
        public void IsValidIPTakesExactlyFourDecimalOctetsUpTo255()
        {
            Assert.True(CommonUtils.IsValidIP("192.168.1.10"));
            Assert.True(CommonUtils.IsValidIP("0.0.0.0"));
            Assert.True(CommonUtils.IsValidIP("255.255.255.255"));

            Assert.False(CommonUtils.IsValidIP(null));
            Assert.False(CommonUtils.IsValidIP(""));
            Assert.False(CommonUtils.IsValidIP("1.2"));
            Assert.False(CommonUtils.IsValidIP("1.2.3"));
            Assert.False(CommonUtils.IsValidIP("1.2.3.4.5"));
            // A trailing dot leaves an empty fourth part, which counts as invalid.
            Assert.False(CommonUtils.IsValidIP("1.2.3."));
            Assert.False(CommonUtils.IsValidIP("256.1.1.1"));
            Assert.False(CommonUtils.IsValidIP("1.1.1.1000"));
            Assert.False(CommonUtils.IsValidIP("1.a.1.1"));
            // A leading space or minus sign is refused, so octets are neither trimmed nor read as
            // signed numbers.
            Assert.False(CommonUtils.IsValidIP(" 1.1.1.1"));
            Assert.False(CommonUtils.IsValidIP("-1.1.1.1"));
        }

        [Fact]
        public void IsValidSubnetMaskTakesADottedQuadWithContiguousOnes()
        {
            Assert.True(CommonUtils.IsValidSubnetMask("255.255.255.0"));
            Assert.True(CommonUtils.IsValidSubnetMask("255.255.128.0"));
            Assert.True(CommonUtils.IsValidSubnetMask("128.0.0.0"));
            Assert.True(CommonUtils.IsValidSubnetMask("255.255.255.255"));

            Assert.False(CommonUtils.IsValidSubnetMask("0.0.0.0"));
            Assert.False(CommonUtils.IsValidSubnetMask("255.0.255.0"));
            Assert.False(CommonUtils.IsValidSubnetMask("255.255.255.1"));
            Assert.False(CommonUtils.IsValidSubnetMask("0.255.255.255"));
            Assert.False(CommonUtils.IsValidSubnetMask("255.255.0"));
            Assert.False(CommonUtils.IsValidSubnetMask("255.255.256.0"));
            Assert.False(CommonUtils.IsValidSubnetMask(null));
        }
    }
}
