using System.Diagnostics;
using System.Text;
using System.Threading;

namespace MacFan.Core;

/// <summary>
/// 苹果 SMC（System Management Controller）协议实现。
/// 通信方式是固定端口 I/O：数据端口 0x300、命令端口 0x304。
/// 所有对硬件端口的访问都通过 <see cref="IPortIO"/> 代理，可用 mock 离线单测。
/// </summary>
public sealed class Applesmc
{
    /// <summary>SMC 数据端口（data port）。</summary>
    public const ushort DataPort = 0x300;

    /// <summary>SMC 命令 / 状态端口（cmd/status port）。</summary>
    public const ushort CmdPort = 0x304;

    /// <summary>读取 key 的值（data 返回在数据端口）。</summary>
    public const byte ReadCmd = 0x10;

    /// <summary>写入 key 的值（data 写入数据端口）。</summary>
    public const byte WriteCmd = 0x11;

    /// <summary>按下标读取 key 名称（data 返回在数据端口）。</summary>
    public const byte GetKeyByIndexCmd = 0x12;

    /// <summary>读取 key 的信息：长度 + 4 字节类型码（data 返回在数据端口）。</summary>
    public const byte GetKeyTypeCmd = 0x13;

    // 状态字节中需要判断的位。
    private const byte StatusAwaitingData = 0x01;
    private const byte StatusIbClosed = 0x02;
    private const byte StatusBusy = 0x04;

    // 轮询状态端口的退避参数（移植自原实现 while_wait）。
    private const int MinWaitUs = 8;
    private const int WaitLoops = 24;
    private const int BackoffAfterLoop = 9;

    /// <summary>SMC 单次读/写最大数据长度（约定常量）。</summary>
    public const int MaxDataLength = 32;

    /// <summary>
    /// Number of Stopwatch ticks in one microsecond, so that DelayUs can convert a microsecond
    /// delay into a timestamp deadline. On a 10 MHz Stopwatch this is 10.0.
    /// </summary>
    private static readonly double TicksPerUs = Stopwatch.Frequency / 1_000_000.0;

    private readonly IPortIO _io;
    private readonly object _gate = new();

    /// <summary>
    /// 创建 SMC 客户端。
    /// </summary>
    /// <param name="io">端口 I/O 代理，生产环境传 <see cref="WinRing0Driver"/>。</param>
    public Applesmc(IPortIO io)
    {
        // Every port access goes through this proxy, so it must be set before any other member is
        // used.
        _io = io ?? throw new ArgumentNullException(nameof(io));
    }

    /// <summary>
    /// 按 key 名称读取 SMC 值（对应原实现 smc_read_value）。
    /// </summary>
    /// <param name="key">4 字符 ASCII key，如 "FNum"、"TC0P"。</param>
    /// <param name="buffer">接收缓冲区，长度 = 期望读取字节数（1~<see cref="MaxDataLength"/>）。</param>
    /// <returns>硬件读取成功返回 true；端口访问失败或 SMC 校验失败返回 false。</returns>
    public bool TryReadValue(string key, byte[] buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // The SMC takes a single length byte, and this class caps a transfer at MaxDataLength.
        // Rejecting the length here means the cast to byte in ReadSmc and WriteSmc cannot wrap.
        if (buffer.Length is < 1 or > MaxDataLength)
            throw new ArgumentOutOfRangeException(nameof(buffer),
                $"读取长度必须在 1~{MaxDataLength} 之间。");

        return TryRead(ReadCmd, KeyToBytes(key), buffer);
    }

    /// <summary>
    /// 按 key 名称写入 SMC 值（对应原实现 smc_write_value）。
    /// </summary>
    /// <param name="key">4 字符 ASCII key。</param>
    /// <param name="data">写入数据，长度 = 写入字节数（1~<see cref="MaxDataLength"/>）。</param>
    /// <returns>硬件写入成功返回 true；端口访问失败或 SMC 校验失败返回 false。</returns>
    public bool TryWriteValue(string key, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length is < 1 or > MaxDataLength)
            throw new ArgumentOutOfRangeException(nameof(data),
                $"写入长度必须在 1~{MaxDataLength} 之间。");

        return TryWrite(WriteCmd, KeyToBytes(key), data);
    }

    /// <summary>
    /// 读取 key 的数据长度与类型码（对应原实现 smc_get_key_info，cmd 0x13）。
    /// </summary>
    /// <param name="key">目标 4 字符 key。</param>
    /// <param name="dataLength">返回该 key 的实际数据长度。</param>
    /// <param name="type">返回 4 字符类型码（如 "fpe2"、"sp78"、"flt "）。</param>
    /// <returns>成功返回 true；失败时两个输出参数为零值。</returns>
    public bool TryGetKeyInfo(string key, out byte dataLength, out string type)
    {
        // The reply is 6 bytes. Byte 0 is the data length, bytes 1 to 4 are the type code, and
        // byte 5 is not used here.
        var info = new byte[6];
        if (!TryRead(GetKeyTypeCmd, KeyToBytes(key), info))
        {
            dataLength = 0;
            type = string.Empty;
            return false;
        }
        dataLength = info[0];
        // Trailing NULs are trimmed, but trailing spaces are kept, so callers see "flt " with its
        // space and must trim it themselves.
        type = Encoding.ASCII.GetString(info, 1, 4).TrimEnd('\0');
        return true;
    }

    /// <summary>
    /// 按下标读取 key 名称（对应原实现 smc_get_key_by_index，cmd 0x12）。
    /// </summary>
    /// <param name="index">0 起始下标。</param>
    /// <param name="key">返回的 4 字符 key。</param>
    /// <returns>成功返回 true。</returns>
    public bool TryGetKeyByIndex(int index, out string key)
    {
        // The index is sent as a 4-byte big-endian argument in place of a key name. A negative
        // index wraps through uint, so -1 is sent as FF FF FF FF.
        var idx = (uint)index;
        var keyArg = new byte[] { (byte)(idx >> 24), (byte)(idx >> 16), (byte)(idx >> 8), (byte)idx };
        var buffer = new byte[4];
        // This takes the same lock as TryRead, because a read is a multi-step port sequence and
        // two sequences must never interleave.
        lock (_gate)
        {
            try
            {
                if (!ReadSmc(GetKeyByIndexCmd, keyArg, buffer))
                {
                    key = string.Empty;
                    return false;
                }
            }
            catch (WinRing0Exception)
            {
                key = string.Empty;
                return false;
            }
        }
        // This is decoded outside the lock, because the buffer is local to this call.
        key = Encoding.ASCII.GetString(buffer);
        return true;
    }

    /// <summary>
    /// 以原生类型（字节数组）执行一次 SMC 读取。
    /// </summary>
    public bool TryRead(byte cmd, byte[] keyArg, byte[] buffer)
    {
        ArgumentNullException.ThrowIfNull(keyArg);
        ArgumentNullException.ThrowIfNull(buffer);
        // A port failure is reported as false rather than thrown, so callers only ever need to
        // check the return value.
        lock (_gate)
        {
            try
            {
                return ReadSmc(cmd, keyArg, buffer);
            }
            catch (WinRing0Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// 以原生类型（字节数组）执行一次 SMC 写入。
    /// </summary>
    public bool TryWrite(byte cmd, byte[] keyArg, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(keyArg);
        ArgumentNullException.ThrowIfNull(data);
        lock (_gate)
        {
            try
            {
                return WriteSmc(cmd, keyArg, data);
            }
            catch (WinRing0Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// 4 字符 key 转 ASCII 字节（对应原实现 smc_key_to_long）。
    /// </summary>
    private static byte[] KeyToBytes(string key)
    {
        // The length is checked in chars, not bytes, so a non-ASCII character gets past this check
        // and is encoded as '?'. A null key throws NullReferenceException here.
        if (key.Length != 4)
            throw new ArgumentException($"SMC key 必须为 4 个字符，实际为“{key}”。", nameof(key));
        return Encoding.ASCII.GetBytes(key);
    }

    #region 协议低层（移植自 applesmc.h）

    /// <summary>
    /// 轮询状态端口，直到 status 与 expected 相等或退避超时（对应 while_wait）。
    /// </summary>
    private bool WaitStatus(byte value, byte mask)
    {
        // The sleep stays at 8 us for loops 0 to 10 and then doubles on every later loop. The
        // total wait across all 24 loops is therefore bounded, at roughly 0.1 s worst case.
        var sleepUs = MinWaitUs;
        for (var loop = 0; loop < WaitLoops; loop++)
        {
            // Success means the masked status bits equal value exactly. This lets the method wait
            // for bits to be set as well as for bits to be cleared.
            if ((_io.Inb(CmdPort) & mask) == value)
                return true;
            DelayUs(sleepUs);
            if (loop > BackoffAfterLoop)
                sleepUs <<= 1;
        }
        return false;
    }

    /// <summary>将一个字节写入指定端口（对应 send_byte）。</summary>
    private bool SendByte(byte b, ushort port)
    {
        // SMC 等待其缓冲区有空可写。
        if (!WaitStatus(0, StatusIbClosed))
            return false;
        // 确保串行化命令之间的约定。
        if (!WaitStatus(StatusBusy, StatusBusy))
            return false;
        _io.Outb(port, b);
        return true;
    }

    /// <summary>向命令端口发送命令字节（对应 send_command 的命令阶段）。</summary>
    private bool SendCommand(byte cmd)
    {
        if (!WaitStatus(0, StatusIbClosed))
            return false;
        _io.Outb(CmdPort, cmd);
        return true;
    }

    /// <summary>校验 SMC 状态，必要时重置命令（对应 smc_sane）。</summary>
    private bool SmcSane()
    {
        // A busy SMC is sent a fresh read command to resync it. After that it must become idle, or
        // the whole transaction is abandoned.
        if (WaitStatus(0, StatusBusy))
            return true;
        if (!SendCommand(ReadCmd))
            return false;
        return WaitStatus(0, StatusBusy);
    }

    /// <summary>发送 4 字节命令参数（对应 send_argument）。</summary>
    private bool SendArgument(byte[] key4)
    {
        for (var i = 0; i < 4; i++)
        {
            if (!SendByte(key4[i], DataPort))
                return false;
        }
        return true;
    }

    /// <summary>执行完整的读取协议（对应 smc_get_key_by_index / smc_get_key_type / smc_read_key）。</summary>
    private bool ReadSmc(byte cmd, byte[] keyArg, byte[] buffer)
    {
        if (!SmcSane())
            return false;
        // The order matters: command byte, then the 4-byte argument, then the length byte. The SMC
        // reads them positionally.
        if (!SendCommand(cmd) || !SendArgument(keyArg))
            return false;
        if (!SendByte((byte)buffer.Length, DataPort))
            return false;
        for (var i = 0; i < buffer.Length; i++)
        {
            // Each data byte is read only once both the data-ready bit and the busy bit are set.
            // Reading earlier would return stale port contents.
            if (!WaitStatus(StatusAwaitingData | StatusBusy, StatusAwaitingData | StatusBusy))
                return false;
            buffer[i] = _io.Inb(DataPort);
        }
        // 清空并确认 applesmc 返回值缓冲区。
        for (var loops = 0; loops < 16; loops++)
        {
            DelayUs(MinWaitUs);
            if ((_io.Inb(CmdPort) & StatusAwaitingData) == 0)
                break;
            _io.Inb(DataPort);
        }
        return WaitStatus(0, StatusBusy);
    }

    /// <summary>
    /// 执行完整的写入协议（移植自 smc_write_value：cmd + key + clen + data）。
    /// </summary>
    private bool WriteSmc(byte cmd, byte[] keyArg, byte[] data)
    {
        if (!SmcSane())
            return false;
        if (!SendCommand(cmd) || !SendArgument(keyArg))
            return false;
        if (!SendByte((byte)data.Length, DataPort))
            return false;
        for (var i = 0; i < data.Length; i++)
        {
            if (!SendByte(data[i], DataPort))
                return false;
        }
        // 等到 SMC 再次可写且不忙（写路径无返回数据）。
        return WaitStatus(0, StatusBusy);
    }

    /// <summary>按微秒忙等/短睡眠（对应 usec_spin）。</summary>
    private static void DelayUs(int us)
    {
        if (us <= 0)
            return;
        // Delays up to 1024 us are spun against Stopwatch. Anything longer sleeps for 1 ms,
        // because Thread.Sleep cannot go shorter, and that rounds the delay to timer granularity.
        if (us <= 1024)
        {
            var end = Stopwatch.GetTimestamp() + (long)(us * TicksPerUs);
            while (Stopwatch.GetTimestamp() < end)
                Thread.SpinWait(4);
            return;
        }
        // usleep 需要明显退避时使用短睡眠；ms 级延迟由 applesmc 状态轮询满足。
        Thread.Sleep(1);
    }

    #endregion

    #region 编解码辅助（供 FanController 使用）

    /// <summary>FPE2 编码：整数部分左移 2 位（对应 FpeToUint）。</summary>
    public static double DecodeFpe2(byte[] data) => ((data[0] << 8) | data[1]) / 4.0;

    /// <summary>FPE2 编码：转速整数 → 原始 2 字节（对应 UintToFpe）。</summary>
    public static byte[] EncodeFpe2(double value)
    {
        // The value is clamped to 0 to 65535 in quarter units, so anything above 16383.75
        // saturates instead of wrapping. For example, 2000 becomes 8000, which is 0x1F 0x40.
        var x = (uint)Math.Clamp(Math.Round(value * 4.0), 0, 0xFFFF);
        return [(byte)(x >> 8), (byte)(x & 0xFF)];
    }

    /// <summary>SP78 有符号小数解码（CPU/GPU 传感器常用）。</summary>
    public static double DecodeSp78(byte[] data) => ((sbyte)data[0] * 256 + data[1]) / 256.0;

    /// <summary>IEEE754 单精度（4 字节，小端）解码。</summary>
    public static double DecodeFlt(byte[] data) => BitConverter.ToSingle(data, 0);

    /// <summary>IEEE754 单精度（4 字节，小端）编码。</summary>
    public static byte[] EncodeFlt(double value) => BitConverter.GetBytes((float)value);

    /// <summary>UInt32 大端（4 字节，FPE2 等场景外的整型 key 解码，如 #KEY）。</summary>
    public static int DecodeUi32Be(byte[] data) =>
        (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];

    #endregion
}
