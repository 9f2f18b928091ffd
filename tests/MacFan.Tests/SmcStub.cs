using System.Runtime.InteropServices;
using MacFan.Core;

// Every test drives the one emulated SMC in stubs/, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MacFan.Tests;

/// <summary>为 stubs/ 中的 WinRing0x64 替身提供 key 表，并绕过控制器直接读写 SMC。</summary>
internal static class SmcStub
{
    private static readonly string TablePath = Path.Combine(Path.GetTempPath(), $"macfan-tests-{Environment.ProcessId}.smc");

    /// <summary>两个风扇：风扇 0 走 Md/Tg，风扇 1 没有 Md，走 Mn。</summary>
    public const string TwoFans = """
        FNum ui8  02
        FS!  ui16 0003
        F0Id {fds 000000044C656674
        F0Ac fpe2 1F40
        F0Mn fpe2 12C0
        F0Mx fpe2 5DC0
        F0Md ui8  00
        F0Tg flt  00000000
        F1Ac flt  0000E144
        F1Mn fpe2 1450
        F1Mx fpe2 60E0
        TC0P sp78 3480
        TG0D fpe2 00F0
        """;

    // Environment.SetEnvironmentVariable does not reach the native environment that the stand-in reads.
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    [DllImport("libc", EntryPoint = "unsetenv")]
    private static extern int UnsetEnv(string name);

    /// <summary>写入 key 表，替身在下一次无句柄的 InitializeOls 时读取它。</summary>
    public static void Load(string table)
    {
        File.WriteAllText(TablePath, table);
        SetEnv("SMC_STUB_KEYS", TablePath, 1);
    }

    /// <summary>不提供 key 表，InitializeOls 因而失败。</summary>
    public static void Unload() => UnsetEnv("SMC_STUB_KEYS");

    /// <summary>打开一个独立的驱动，在控制器之外读写同一个 SMC。</summary>
    public static WinRing0Driver OpenDriver()
    {
        var driver = new WinRing0Driver();
        driver.Open();
        return driver;
    }

    public static byte[] Read(this Applesmc smc, string key, int length)
    {
        var buffer = new byte[length];
        Assert.True(smc.TryReadValue(key, buffer), $"读取 {key} 失败");
        return buffer;
    }
}
