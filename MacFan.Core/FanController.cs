/*
 * Detects the fans the SMC reports, reads each fan's key types and safe speed range, and switches
 * fans between a fixed speed and automatic control. The constructor opens the port driver, reads
 * FNum and builds one Fan per index whose Mn and Mx can be read. Later calls share that list and
 * the Applesmc instance. A manual speed goes either through Md plus Tg or through a raised Mn, and
 * ApplyAuto reverses whichever path the fan uses. Dispose restores every fan before it closes the
 * driver.
 */
using System.Text;

namespace MacFan.Core;

/// <summary>
/// MacBook Pro 的高层风扇控制抽象。
///
/// 要点
/// - 风扇数 FNum 为运行时值（可支持 0~10 个）。
/// - 每个风扇的 key 数据类型与长度不再假设固定（F{n}Ac/Mn/Mx/Tg 按风扇读取）。
/// - 双模自动降级：F{n}Md 存在则写 Md=1 + F{n}Tg 目标转速；否则写 F{n}Mn 提升最小转速。
/// - 退出恢复：Md 模式写回 Md=0，否则恢复原始 F{n}Mn 字节。
/// - cpu_temp/gpu_temp 接入候选 key 缓存与失败退避。
/// </summary>
public sealed class FanController : IDisposable
{
    /// <summary>SMC 理论风扇数上限。</summary>
    private const int MaxFans = 10;

    /// <summary>
    /// TemperatureSensor tries these keys in this order and caches the first one that gives a valid
    /// reading.
    /// </summary>
    private static readonly string[] CpuTempKeys = ["TC0P", "TC0D", "TCAH"];
    private static readonly string[] GpuTempKeys = ["TG0P", "TG0D"];

    private readonly WinRing0Driver _driver;
    private readonly Applesmc _smc;
    private readonly TemperatureSensor _cpuTemp;
    private readonly TemperatureSensor _gpuTemp;
    private readonly List<Fan> _fans = [];
    private bool _disposed;

    /// <summary>检测到的风扇列表。</summary>
    public IReadOnlyList<Fan> Fans => _fans;

    /// <summary>WinRing0 端口驱动是否已成功初始化。</summary>
    public bool IsDriverReady => _driver.IsOpen;

    /// <summary>
    /// 初始化控制器：打开驱动，逐个读取每个风扇自己的 key 描述与当前转速。
    /// </summary>
    /// <exception cref="FanControlException">驱动/风扇检测失败。</exception>
    public FanController()
    {
        _driver = new WinRing0Driver();
        _driver.Open();
        try
        {
            _smc = new Applesmc(_driver);
            _cpuTemp = new(CpuTempKeys);
            _gpuTemp = new(GpuTempKeys);

            // 风扇数量读取（从 FNum 读真实值）。
            var numBuf = new byte[1];
            // FNum is the first SMC read, so a failure here is reported as the hardware being
            // unreachable rather than as a single key error.
            if (!_smc.TryReadValue("FNum", numBuf))
                throw new FanControlException(
                    $"SMC 无响应：无法通过 I/O 端口 0x{Applesmc.DataPort:X3}/0x{Applesmc.CmdPort:X3} 与苹果 SMC 通信。" +
                    "请确认本程序运行在 Intel MacBook 的 Boot Camp 原生 Windows 中（虚拟机、普通 PC 均无法访问该硬件）。");
            // The reported byte is capped at MaxFans: a reported 12 probes 10 fans, and a reported
            // 2 probes 2.
            var numFans = Math.Min((int)numBuf[0], MaxFans);
            if (numFans == 0)
                throw new FanControlException("SMC 报告风扇数为 0（FNum=0），无法进行风扇控制。");

            for (var i = 0; i < numFans; i++)
            {
                // A fan whose Mn or Mx cannot be read comes back null and is left out, so a
                // Fan.Index value need not match its position in the list.
                var fan = ReadFanInfo(i);
                if (fan is not null)
                    _fans.Add(fan);
            }

            // This only fails when every index was skipped; a partial set of fans is accepted.
            if (_fans.Count == 0)
                throw new FanControlException(
                    "未能读取到任何风扇的最小/最大转速（F{n}Mn/F{n}Mx），无法进行风扇控制。");

            // 初始化时刷新一次实际转速。
            foreach (var fan in _fans)
                RefreshFanRpm(fan);
        }
        catch
        {
            // The caller gets no object to dispose, so the opened driver is released here.
            _driver.Dispose();
            // A bare throw passes on the original exception, including the messages above, after
            // the driver has been released.
            throw;
        }
    }

    /// <summary>按固定 key 描述读取单个风扇的 label、类型、Mn/Mx 与 Md 是否存在。</summary>
    private Fan? ReadFanInfo(int index)
    {
        var n = index.ToString();

        // 当前转速 key 类型探测。失败则降级为 fpe2。
        ProbeKeyType($"F{n}Ac", "fpe2", 2, out var acType, out var acLen);
        ProbeKeyType($"F{n}Mn", "fpe2", 2, out var mnType, out var mnLen);
        ProbeKeyType($"F{n}Mx", "fpe2", 2, out var mxType, out var mxLen);
        // The type and length of each key are probed separately. A failed probe falls back to fpe2
        // with 2 bytes, or to a 4-byte flt for Tg, and that type later decides how SetManualRpm
        // encodes the target.
        ProbeKeyType($"F{n}Tg", "flt ", 4, out var tgType, out var tgLen);

        // 读取真实 Mn/Mx 以获得安全最小/最大值（以真实 Mn 为准）。
        var mnBuf = new byte[mnLen];
        var mxBuf = new byte[mxLen];
        // ProbeKeyType keeps the buffer lengths within 1..MaxDataLength, so TryReadValue does not
        // throw on their size. A failed read of either key drops the fan.
        if (!_smc.TryReadValue($"F{n}Mn", mnBuf) || !_smc.TryReadValue($"F{n}Mx", mxBuf))
            return null;

        // Ceiling and floor keep the range inside the SMC limits. An fpe2 Mn of 0x07 0xD1 decodes
        // to 2001/4 = 500.25 and becomes 501.
        var minRpm = (int)Math.Ceiling(DecodeRpm(mnType, mnBuf));
        var maxRpm = (int)Math.Floor(DecodeRpm(mxType, mxBuf));
        if (minRpm < 0) minRpm = 0;
        // This keeps MinRpm <= MaxRpm, which the Math.Clamp call in SetManualRpm requires.
        if (maxRpm < minRpm) maxRpm = minRpm;

        // 探测 Md 支持。Md 是 u8 类型（长度 1）。
        var supportsMode = false;
        var mdBuf = new byte[1];
        // Md is read at most twice, and one successful read is enough. Fans with Md are driven
        // through Md/Tg; all other fans are driven through Mn.
        for (var attempt = 0; attempt < 2 && !supportsMode; attempt++)
        {
            if (_smc.TryReadValue($"F{n}Md", mdBuf))
                supportsMode = true;
        }

        // OriginalMinRaw keeps the exact Mn bytes read at startup, so ApplyAuto can write them
        // back without decoding and re-encoding them.
        return new Fan
        {
            Index = index,
            Name = ReadFanName(index),
            MinRpm = minRpm,
            MaxRpm = maxRpm,
            AcType = acType, AcLen = acLen,
            MnType = mnType, MnLen = mnLen,
            MxType = mxType, MxLen = mxLen,
            TgType = tgType, TgLen = tgLen,
            SupportsMode = supportsMode,
            OriginalMinRaw = mnBuf,
        };
    }

    /// <summary>
    /// 探测 SMC key 的数据类型。使用 0x13 命令 get_key_info；失败则退回 (fallback, fallbackLen)。
    /// </summary>
    private void ProbeKeyType(string key, string fallbackType, int fallbackLen, out string type, out byte len)
    {
        // A length of 0 or above MaxDataLength counts as a failed query, because TryReadValue
        // throws for buffers outside 1..MaxDataLength.
        if (_smc.TryGetKeyInfo(key, out var dataLen, out var keyType) && dataLen > 0 && dataLen <= Applesmc.MaxDataLength)
        {
            type = keyType;
            len = dataLen;
            return;
        }
        type = fallbackType;
        len = (byte)fallbackLen;
    }

    /// <summary>
    /// 读取风扇人机友好名（F{n}Id）。
    /// 优先按 TLV 解码：前 4 字节为大端长度，其后为名称 ASCII。
    /// 其次降级为扫描头部之后内嵌的可打印 ASCII；都失败则使用默认名。
    /// </summary>
    private string ReadFanName(int index)
    {
        // Every failure path, including an exception thrown while decoding, ends in the default
        // name, so a bad F{n}Id never stops fan detection.
        try
        {
            var n = index.ToString();
            if (!_smc.TryGetKeyInfo($"F{n}Id", out var len, out _))
                return FallbackName(index);
            if (len == 0 || len > Applesmc.MaxDataLength)
                return FallbackName(index);

            var data = new byte[len];
            if (!_smc.TryReadValue($"F{n}Id", data))
                return FallbackName(index);

            // 优先 TLV：4 字节大端长度头 + 名称。
            if (data.Length >= 4)
            {
                // The header is big-endian, and a set top bit makes it negative, which nameLen > 0
                // rejects. For example, 00 00 00 04 followed by 'L','e','f','t' gives nameLen 4,
                // which fits in the data, and the name Left.
                var nameLen = (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
                if (nameLen > 0 && 4 + nameLen <= data.Length)
                {
                    var tlvName = Encoding.ASCII.GetString(data, 4, nameLen).Trim('\0', ' ');
                    if (tlvName.Length > 0)
                        return tlvName;
                }
            }

            // 非 TLV：降级为扫描整段内嵌 ASCII。
            var ascii = PrintableAscii(data, 4);
            return ascii.Length > 0 ? ascii : FallbackName(index);
        }
        catch
        {
            return FallbackName(index);
        }
    }

    /// <summary>默认风扇名（1 起始编号）。</summary>
    private static string FallbackName(int index) => $"风扇 {index + 1}";

    /// <summary>从 start 起提取可打印 ASCII 字符（不含空白）。</summary>
    private static string PrintableAscii(byte[] data, int start)
    {
        var sb = new StringBuilder();
        for (var i = start; i < data.Length; i++)
        {
            var c = (char)data[i];
            // Only 0x21 to 0x7E are kept, so spaces and control bytes are dropped and 'Left Side'
            // comes back as LeftSide.
            if (c > ' ' && c < 127)
                sb.Append(c);
        }
        return sb.ToString().Trim();
    }

    /// <summary>按 key 类型码解码转速：flt / ui16，其余按 fpe2。</summary>
    public static double DecodeRpm(string type, byte[] data) => type.TrimEnd() switch
    {
        "flt" => Applesmc.DecodeFlt(data),
        "ui16" => (data[0] << 8) | data[1],
        _ => Applesmc.DecodeFpe2(data),
    };

    /// <summary>按 key 类型码编码转速；仅支持 flt 与 fpe2。</summary>
    private static byte[] EncodeRpm(string keyDesc, string type, int rpm) => type.TrimEnd() switch
    {
        "flt" => Applesmc.EncodeFlt(rpm),
        "fpe2" => Applesmc.EncodeFpe2(rpm),
        _ => throw new FanControlException($"{keyDesc} 使用不支持的数据类型“{type.TrimEnd()}”，无法写入转速。"),
    };

    /// <summary>读取单个风扇的实际转速（F{n}Ac）。</summary>
    private void RefreshFanRpm(Fan fan)
    {
        var buf = new byte[fan.AcLen];
        // If the read fails, CurrentRpm keeps its previous value, which is -1 if the fan has never
        // been read.
        if (_smc.TryReadValue($"F{fan.Index}Ac", buf))
            fan.CurrentRpm = (int)Math.Round(DecodeRpm(fan.AcType, buf));
    }

    /// <summary>刷新所有风扇的实际转速。</summary>
    public void RefreshAll()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        foreach (var fan in _fans)
            RefreshFanRpm(fan);
    }

    /// <summary>CPU 温度（℃）；不可用返回 null。</summary>
    public double? GetCpuTemperature() => _cpuTemp.Read(_smc);

    /// <summary>GPU 温度（℃）；不可用返回 null。</summary>
    public double? GetGpuTemperature() => _gpuTemp.Read(_smc);

    /// <summary>读取 SMC key 总数（#KEY）；失败返回 null。</summary>
    public int? TryGetKeyCount()
    {
        var buf = new byte[4];
        if (!_smc.TryReadValue("#KEY", buf))
            return null;
        return Applesmc.DecodeUi32Be(buf);
    }

    /// <summary>读取风扇手动标志位（FS! ，2 字节）；失败返回 null。</summary>
    public byte[]? TryReadFansManualFlags()
    {
        var buf = new byte[2];
        // The trailing space is part of the key name, because keys must be exactly 4 characters.
        if (!_smc.TryReadValue("FS! ", buf))
            return null;
        return buf;
    }

    /// <summary>读取风扇模式字节（F{n}Md）；失败返回 null。</summary>
    public byte? TryReadFanMode(Fan fan)
    {
        var buf = new byte[1];
        if (!_smc.TryReadValue($"F{fan.Index}Md", buf))
            return null;
        return buf[0];
    }

    /// <summary>按下标读取 key 名称。</summary>
    public bool TryGetKeyByIndex(int index, out string key) => _smc.TryGetKeyByIndex(index, out key);

    /// <summary>读取 key 的数据长度与类型码。</summary>
    public bool TryGetKeyInfo(string key, out byte len, out string type) => _smc.TryGetKeyInfo(key, out len, out type);

    /// <summary>
    /// 将风扇切换为手动模式并设置转速（夹在 Mn~Mx 之间）。
    /// </summary>
    /// <returns>实际写入的转速。</returns>
    /// <exception cref="FanControlException">写入失败。</exception>
    public int SetManualRpm(Fan fan, int rpm)
    {
        ArgumentNullException.ThrowIfNull(fan);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // For example, rpm 9000 with MinRpm 2000 and MaxRpm 6000 writes 6000. The clamped value,
        // not the requested one, is stored and returned.
        var clamped = Math.Clamp(rpm, fan.MinRpm, fan.MaxRpm);
        var n = fan.Index.ToString();

        if (fan.SupportsMode)
        {
            // The target is encoded before Md is written, so an unsupported Tg type throws while
            // the fan is still untouched.
            var target = EncodeRpm($"F{n}Tg", fan.TgType, clamped);
            if (!_smc.TryWriteValue($"F{n}Md", [1]))
                throw new FanControlException($"写入风扇 {fan.Index} 的模式 key（F{n}Md=[0x01]）失败，风扇保持原状态。");
            if (!_smc.TryWriteValue($"F{n}Tg", target))
            {
                // This rollback is best-effort: its result is ignored, and the exception below is
                // thrown either way.
                _smc.TryWriteValue($"F{n}Md", [0]);
                throw new FanControlException($"写入风扇 {fan.Index} 的目标转速（F{n}Tg）失败，已尝试恢复自动模式。");
            }
        }
        else if (!_smc.TryWriteValue($"F{n}Mn", EncodeRpm($"F{n}Mn", fan.MnType, clamped)))
        {
            throw new FanControlException($"写入风扇 {fan.Index} 的最小转速（F{n}Mn）失败，风扇保持原状态。");
        }

        // State changes only after every write has succeeded, so a throw above leaves IsManual and
        // TargetRpm unchanged.
        fan.IsManual = true;
        fan.TargetRpm = clamped;
        return clamped;
    }

    /// <summary>将风扇恢复为自动模式。</summary>
    public void SetAuto(Fan fan)
    {
        ArgumentNullException.ThrowIfNull(fan);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // If ApplyAuto throws, the next line is skipped and IsManual stays true.
        ApplyAuto(fan);
        fan.IsManual = false;
    }

    /// <summary>尽力将所有风扇恢复为自动模式，单个失败不影响其余。</summary>
    public void RestoreAllAuto()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        foreach (var fan in _fans)
        {
            try
            {
                // Exceptions are swallowed per fan, so one failed restore does not stop the
                // others; a fan that fails keeps IsManual set.
                ApplyAuto(fan);
                fan.IsManual = false;
            }
            catch
            {
            }
        }
    }

    /// <summary>Md 模式写 Md=0；否则写回启动时的原始 F{n}Mn。</summary>
    private void ApplyAuto(Fan fan)
    {
        var n = fan.Index.ToString();
        // Each fan is restored through the same path that SetManualRpm used for it, chosen by
        // SupportsMode.
        var ok = fan.SupportsMode
            ? _smc.TryWriteValue($"F{n}Md", [0])
            : _smc.TryWriteValue($"F{n}Mn", fan.OriginalMinRaw);
        if (!ok)
            throw new FanControlException(fan.SupportsMode
                ? $"恢复风扇 {fan.Index} 自动模式（F{n}Md=[0x00]）失败。"
                : $"恢复风扇 {fan.Index} 原始最小转速（写回 F{n}Mn）失败。");
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        try
        {
            // This runs before _disposed is set, because RestoreAllAuto throws
            // ObjectDisposedException once the flag is true, and then no fan would be restored.
            RestoreAllAuto();
        }
        catch
        {
        }
        _disposed = true;
        // The driver is closed last, after the restore writes that still need it.
        _driver.Dispose();
    }
}
