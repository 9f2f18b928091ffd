/*
 * Drives FanController against the emulated SMC and checks its effects. A second driver opened
 * through SmcStub reads the same keys back, so writes made by the controller can be observed. The
 * tests cover fan detection, speed decoding by key type, temperature lookup, manual and automatic
 * control with failure rollback, diagnostics, and the driver being released on disposal or after a
 * failed construction. Each test loads its own key table before constructing the controller.
 */
using MacFan.Core;

namespace MacFan.Tests;

public sealed class FanControllerTests
{
    [Fact]
    public void DetectsFansWithNameLimitsAndMethod()
    {
        SmcStub.Load(SmcStub.TwoFans);
        using var controller = new FanController();

        Assert.True(controller.IsDriverReady);
        // Fan 0 has an F0Md key and so supports mode. Fan 1 has no F1Id, so its name falls back to
        // "风扇 2", which is its index plus one. The limits come from fpe2 values, for example
        // 0x12C0 = 4800 / 4 = 1200.
        Assert.Collection(controller.Fans,
            fan => Assert.Equal((0, "Left", 1200, 6000, true), (fan.Index, fan.Name, fan.MinRpm, fan.MaxRpm, fan.SupportsMode)),
            fan => Assert.Equal((1, "风扇 2", 1300, 6200, false), (fan.Index, fan.Name, fan.MinRpm, fan.MaxRpm, fan.SupportsMode)));
    }

    [Fact]
    public void RefreshAllDecodesCurrentSpeedByKeyType()
    {
        SmcStub.Load(SmcStub.TwoFans);
        using var controller = new FanController();
        using var driver = SmcStub.OpenDriver();
        var smc = new Applesmc(driver);
        // These writes go through a separate driver, and RefreshAll must see them through its own
        // reads.
        smc.TryWriteValue("F0Ac", [0x27, 0x10]);           // fpe2 2500
        smc.TryWriteValue("F1Ac", [0x00, 0x40, 0x03, 0x45]); // flt 2100

        controller.RefreshAll();

        Assert.Equal([2500, 2100], controller.Fans.Select(fan => fan.CurrentRpm));
    }

    [Fact]
    public void ReadsCpuAndGpuTemperatures()
    {
        SmcStub.Load(SmcStub.TwoFans);
        using var controller = new FanController();

        // TC0P holds sp78 0x3480, which is 52 + 128 / 256 = 52.5.
        Assert.Equal(52.5, controller.GetCpuTemperature());
        // TG0P is absent, so the GPU falls through to TG0D, an fpe2 key.
        Assert.Equal(60.0, controller.GetGpuTemperature());
    }

    [Fact]
    public void TemperatureSkipsOutOfRangeValuesAndIsNullWithoutSensor()
    {
        // TC0P becomes fpe2 0x0208 = 520 / 4 = 130, which is out of range, so TC0D's 0x2D00 = 45
        // is used. TG0D is removed, which leaves no GPU sensor.
        SmcStub.Load(SmcStub.TwoFans.Replace("TC0P sp78 3480", "TC0P fpe2 0208\nTC0D sp78 2D00").Replace("TG0D fpe2 00F0", ""));
        using var controller = new FanController();

        Assert.Equal(45.0, controller.GetCpuTemperature());
        Assert.Null(controller.GetGpuTemperature());
    }

    [Fact]
    public void SetManualRpmWritesMdAndTgOrMn()
    {
        SmcStub.Load(SmcStub.TwoFans);
        using var controller = new FanController();
        using var driver = SmcStub.OpenDriver();
        var smc = new Applesmc(driver);
        var (md, mn) = (controller.Fans[0], controller.Fans[1]);

        // Fan 0 is switched through F0Md = 1 and an flt target in F0Tg. Fan 1, which has no Md
        // key, gets its Mn overwritten instead.
        Assert.Equal(3000, controller.SetManualRpm(md, 3000));
        Assert.Equal(2000, controller.SetManualRpm(mn, 2000));

        Assert.Equal(new byte[] { 1 }, smc.Read("F0Md", 1));
        Assert.Equal(3000.0, Applesmc.DecodeFlt(smc.Read("F0Tg", 4)));
        // 2000 × 4 = 8000 = 0x1F40.
        Assert.Equal(new byte[] { 0x1F, 0x40 }, smc.Read("F1Mn", 2));
        Assert.True(md.IsManual && mn.IsManual);
        Assert.Equal((3000, 2000), (md.TargetRpm, mn.TargetRpm));
    }

    [Theory]
    [InlineData(100, 1200)]
    [InlineData(9000, 6000)]
    public void SetManualRpmClampsToFanLimits(int requested, int expected)
    {
        SmcStub.Load(SmcStub.TwoFans);
        using var controller = new FanController();

        // With F0Mn 0x12C0 = 1200 and F0Mx 0x5DC0 = 24000 / 4 = 6000, 100 is raised to 1200 and
        // 9000 is lowered to 6000.
        Assert.Equal(expected, controller.SetManualRpm(controller.Fans[0], requested));
    }

    [Theory]
    [InlineData("")]                // the Tg write fails, so Md is set back to 0
    [InlineData("F0Tg ui16 0000")]  // the type cannot be encoded, so nothing is written
    public void SetManualRpmFailureLeavesFanAutomatic(string tgLine)
    {
        SmcStub.Load(SmcStub.TwoFans.Replace("F0Tg flt  00000000", tgLine));
        using var controller = new FanController();
        using var driver = SmcStub.OpenDriver();
        var fan = controller.Fans[0];

        // Both cases must end the same way: an exception, F0Md read back as 0, and IsManual false.
        Assert.Throws<FanControlException>(() => controller.SetManualRpm(fan, 3000));

        Assert.Equal(new byte[] { 0 }, new Applesmc(driver).Read("F0Md", 1));
        Assert.False(fan.IsManual);
    }

    [Fact]
    public void SetAutoRestoreAllAutoAndDisposeReturnFansToAutomatic()
    {
        SmcStub.Load(SmcStub.TwoFans);
        var controller = new FanController();
        using var driver = SmcStub.OpenDriver();
        var smc = new Applesmc(driver);
        var (md, mn) = (controller.Fans[0], controller.Fans[1]);

        controller.SetManualRpm(md, 3000);
        controller.SetAuto(md);
        Assert.Equal(new byte[] { 0 }, smc.Read("F0Md", 1));
        Assert.False(md.IsManual);

        controller.SetManualRpm(mn, 2000);
        controller.RestoreAllAuto();
        // Restoring fan 1 writes its detected MinRpm back to Mn: 1300 × 4 = 5200 = 0x1450.
        Assert.Equal(new byte[] { 0x14, 0x50 }, smc.Read("F1Mn", 2));
        Assert.False(mn.IsManual);

        controller.SetManualRpm(md, 3000);
        controller.SetManualRpm(mn, 2000);
        // Dispose must return both manual fans to automatic before releasing its driver, which is
        // why the controller is not created with using.
        controller.Dispose();
        Assert.Equal(new byte[] { 0 }, smc.Read("F0Md", 1));
        Assert.Equal(new byte[] { 0x14, 0x50 }, smc.Read("F1Mn", 2));
        Assert.False(controller.IsDriverReady);
    }

    [Fact]
    public void DiagnosticsReadKeyCountFlagsModeAndKeyTable()
    {
        SmcStub.Load(SmcStub.TwoFans);
        using var controller = new FanController();

        // TwoFans has 13 keys, so the valid indices are 0 to 12 and index 13 below is rejected.
        Assert.Equal(13, controller.TryGetKeyCount());
        // These bytes are the raw value of FS! in TwoFans. Fan 0's mode is the stored F0Md, and
        // fan 1 has no Md key, so its mode is null.
        Assert.Equal(new byte[] { 0x00, 0x03 }, controller.TryReadFansManualFlags());
        Assert.Equal((byte)0, controller.TryReadFanMode(controller.Fans[0]));
        Assert.Null(controller.TryReadFanMode(controller.Fans[1]));
        Assert.True(controller.TryGetKeyByIndex(1, out var key));
        // Key names are four characters, so the three-letter FS! is padded with a space.
        Assert.Equal("FS! ", key);
        Assert.False(controller.TryGetKeyByIndex(13, out _));
        Assert.True(controller.TryGetKeyInfo("F0Tg", out var length, out var type));
        Assert.Equal((4, "flt "), (length, type));
        Assert.False(controller.TryGetKeyInfo("F9Tg", out _, out _));
    }

    [Fact]
    public void DriverLoadFailureThrowsWinRing0Exception()
    {
        SmcStub.Unload();
        var error = Assert.Throws<WinRing0Exception>(() => new FanController());
        // With no table, InitializeOls returns FALSE, and Open's message names that call.
        Assert.Contains("InitializeOls", error.Message);
    }

    [Theory]
    [InlineData("")]                                // no FNum
    [InlineData("FNum ui8  00")]                    // FNum=0
    [InlineData("FNum ui8  01\nF0Mx fpe2 5DC0")]    // no fan with a readable Mn
    public void ConstructorRejectsSmcWithoutUsableFansAndReleasesDriver(string table)
    {
        SmcStub.Load(table);
        Assert.Throws<FanControlException>(() => new FanController());
        // The failed constructor has released the driver, so with no key table it cannot open again.
        SmcStub.Unload();
        // If the controller still held its driver, the stub would not need a table and this Open
        // would succeed.
        Assert.Throws<WinRing0Exception>(() => SmcStub.OpenDriver());
    }

    [Fact]
    public void DetectionRoundsLimitsSkipsFansWithoutMnAndFallsBackOnNames()
    {
        SmcStub.Load("""
            FNum ui8  04
            F0Mx fpe2 5DC0
            F1Id {fds 000000094C6566742073696465
            F1Mn flt  00089644
            F1Mx flt  007EBB45
            F2Id {fds 0012000045786861757374
            F2Mn fpe2 1450
            F2Mx fpe2 0FA0
            F3Mn fpe2 1450
            F3Mx fpe2 60E0
            """);
        using var controller = new FanController();

        // F0 has no Mn and is skipped, so the indices begin at 1.
        Assert.Equal([1, 2, 3], controller.Fans.Select(fan => fan.Index));
        // 1200.25 rounds up and 5999.75 down; an Mx of 1000 below Mn 1300 collapses to Mn.
        Assert.Equal([(1201, 5999), (1300, 1300), (1300, 6200)], controller.Fans.Select(fan => (fan.MinRpm, fan.MaxRpm)));
        // F1Id is length-prefixed, F2Id has its name after a 4-byte header, F3Id is missing.
        Assert.Equal(["Left side", "Exhaust", "风扇 4"], controller.Fans.Select(fan => fan.Name));
    }
}
