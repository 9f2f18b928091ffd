/*
 * Tests Applesmc directly on a WinRing0Driver that is opened against the emulated SMC. The tests
 * cover raw key reads and writes, argument checks made before any port access, and the fpe2 and
 * sp78 codecs.
 */
using MacFan.Core;

namespace MacFan.Tests;

public sealed class ApplesmcTests
{
    [Fact]
    public void ReadsAndWritesRawKeysOverWinRing0()
    {
        // The table must be loaded before the driver opens, because the stub reads it during
        // InitializeOls.
        SmcStub.Load(SmcStub.TwoFans);
        using var driver = SmcStub.OpenDriver();
        var smc = new Applesmc(driver);

        Assert.Equal(new byte[] { 0x12, 0xC0 }, smc.Read("F0Mn", 2));
        // In fpe2, 0x1388 = 5000 encodes 5000 / 4 = 1250.
        Assert.True(smc.TryWriteValue("F0Mn", [0x13, 0x88]));
        Assert.Equal(new byte[] { 0x13, 0x88 }, smc.Read("F0Mn", 2));
        // An unknown key and a length other than the key's size are refused by the SMC.
        Assert.False(smc.TryReadValue("F9Mn", new byte[2]));
        Assert.False(smc.TryReadValue("F0Mn", new byte[4]));
        Assert.False(smc.TryWriteValue("F0Mn", [0x01]));
        Assert.Equal(new byte[] { 0x13, 0x88 }, smc.Read("F0Mn", 2));
    }

    [Theory]
    [InlineData("FNu", 1)]
    [InlineData("FNum", 0)]
    [InlineData("FNum", 33)]
    public void RejectsBadKeyOrLengthBeforeTouchingPorts(string key, int length)
    {
        // This driver is never opened, so any port access would throw WinRing0Exception. An
        // ArgumentException therefore shows that key and length are checked first.
        var smc = new Applesmc(new WinRing0Driver());
        Assert.ThrowsAny<ArgumentException>(() => smc.TryReadValue(key, new byte[length]));
        Assert.ThrowsAny<ArgumentException>(() => smc.TryWriteValue(key, new byte[length]));
    }

    [Fact]
    public void CodecSaturatesFpe2AndReadsNegativeSp78()
    {
        // Since fpe2 stores rpm times 4, 20000 becomes 80000, which exceeds 0xFFFF and saturates,
        // while -5 clamps to 0.
        Assert.Equal(new byte[] { 0xFF, 0xFF }, Applesmc.EncodeFpe2(20000));
        Assert.Equal(new byte[] { 0x00, 0x00 }, Applesmc.EncodeFpe2(-5));
        // Read as a signed 8.8 value, 0xFF80 is -128 / 256 = -0.5.
        Assert.Equal(-0.5, Applesmc.DecodeSp78([0xFF, 0x80]));
    }
}
