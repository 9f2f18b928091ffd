/*
 * Exposes the native WinRing0 library as an IPortIO. Open initialises the library and checks the
 * driver status, and only after that do Inb and Outb pass single-byte port reads and writes
 * through. IsOpen is the only state. It becomes true only at the end of a successful Open, every
 * port call checks it first, and Dispose clears it before releasing the library. Every failure,
 * whether from loading, initialising or a port access, reaches the caller as a WinRing0Exception.
 */
using System.Runtime.InteropServices;

namespace MacFan.Core;

/// <summary>
/// 基于 WinRing0x64.dll（OpenLibSys）的端口 I/O 驱动。
/// 需以管理员身份运行，且 WinRing0x64.dll 与 WinRing0x64.sys 位于程序目录。
/// </summary>
public sealed class WinRing0Driver : IPortIO, IDisposable
{
    private const string DllName = "WinRing0x64.dll";

    /// <summary>驱动是否已成功打开（Open 成功之后、Dispose 之前）。</summary>
    public bool IsOpen { get; private set; }

    /// <summary>
    /// 加载 WinRing0x64.dll 并初始化内核驱动。
    /// </summary>
    /// <exception cref="WinRing0Exception">DLL、入口点或驱动加载失败。</exception>
    public void Open()
    {
        // P/Invoke resolves the DLL and its entry point on the first call, so the two load
        // failures appear here as exceptions and are turned into WinRing0Exception.
        bool initialized;
        try
        {
            initialized = InitializeOls();
        }
        catch (DllNotFoundException ex)
        {
            throw new WinRing0Exception($"无法加载 {DllName}：请确认它与 WinRing0x64.sys 位于程序目录。", ex);
        }
        catch (EntryPointNotFoundException ex)
        {
            throw new WinRing0Exception($"{DllName} 缺少所需的入口点，版本不匹配：{ex.Message}", ex);
        }
        // A FALSE return without an exception means the DLL was found but its initialisation
        // failed.
        if (!initialized)
            throw new WinRing0Exception("WinRing0 初始化失败（InitializeOls 返回 FALSE），请以管理员身份运行。");

        // A nonzero status is mapped by DescribeStatus. For example, 3 becomes "找不到驱动文件", and any
        // value outside 1 to 5 becomes "未知错误".
        var status = GetDllStatus();
        if (status != 0)
        {
            // InitializeOls succeeded, so its handle is released even though the driver is unusable.
            DeinitializeOls();
            throw new WinRing0Exception($"WinRing0 驱动不可用：{DescribeStatus(status)}（GetDllStatus={status}）。");
        }
        // This is set last, so every failure path leaves IsOpen false and later port calls are
        // rejected by EnsureOpen.
        IsOpen = true;
    }

    /// <summary>GetDllStatus 状态码的中文说明。</summary>
    private static string DescribeStatus(uint status) => status switch
    {
        1 => "不支持的平台",
        2 => "驱动未加载",
        3 => "找不到驱动文件",
        4 => "驱动已被卸载",
        5 => "无法从网络位置加载驱动",
        _ => "未知错误",
    };

    public byte Inb(ushort port)
    {
        EnsureOpen();
        // The port appears in three hex digits in the error message, for example 0x300.
        if (!ReadIoPortByteEx(port, out var value))
            throw new WinRing0Exception($"读取 I/O 端口 0x{port:X3} 失败。");
        return value;
    }

    public void Outb(ushort port, byte value)
    {
        EnsureOpen();
        if (!WriteIoPortByteEx(port, value))
            throw new WinRing0Exception($"写入 I/O 端口 0x{port:X3} 失败。");
    }

    private void EnsureOpen()
    {
        if (!IsOpen)
            throw new WinRing0Exception("WinRing0 驱动未打开。");
    }

    public void Dispose()
    {
        if (!IsOpen)
            return;
        // IsOpen is cleared before the library is released, so a port call made afterwards fails
        // in EnsureOpen instead of reaching the native code, and a second Dispose returns early.
        IsOpen = false;
        DeinitializeOls();
    }

    /// <summary>
    /// The default marshalling treats these bool results as the 4-byte Win32 BOOL.
    /// </summary>
    [DllImport(DllName)]
    private static extern bool InitializeOls();

    [DllImport(DllName)]
    private static extern uint GetDllStatus();

    [DllImport(DllName)]
    private static extern void DeinitializeOls();

    [DllImport(DllName)]
    private static extern bool ReadIoPortByteEx(ushort port, out byte value);

    [DllImport(DllName)]
    private static extern bool WriteIoPortByteEx(ushort port, byte value);
}
