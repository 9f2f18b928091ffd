namespace MacFan.Core;

/// <summary>
/// 单个风扇的静态描述 + 运行时状态。
/// 各 key 的数据类型与长度按风扇读取，不再假设固定 fpe2/2 字节。
/// </summary>
public sealed class Fan
{
    /// <summary>风扇下标（0 起始）。</summary>
    public int Index { get; init; }

    /// <summary>风扇名（F{n}Id 的值，缺失时降级为“风扇 {n}”）。</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>最小安全转速（RPM，来自 F{n}Mn）。</summary>
    public int MinRpm { get; init; }

    /// <summary>最大安全转速（RPM，来自 F{n}Mx）。</summary>
    public int MaxRpm { get; init; }

    /// <summary>当前实际转速 key（F{n}Ac）的数据类型。</summary>
    public string AcType { get; init; } = "fpe2";

    /// <summary>当前实际转速 key（F{n}Ac）的数据长度。</summary>
    public byte AcLen { get; init; } = 2;

    /// <summary>最小安全转速 key（F{n}Mn）的数据类型。</summary>
    public string MnType { get; init; } = "fpe2";

    /// <summary>最小安全转速 key（F{n}Mn）的数据长度。</summary>
    public byte MnLen { get; init; } = 2;

    /// <summary>最大安全转速 key（F{n}Mx）的数据类型。</summary>
    public string MxType { get; init; } = "fpe2";

    /// <summary>最大安全转速 key（F{n}Mx）的数据长度。</summary>
    public byte MxLen { get; init; } = 2;

    /// <summary>目标转速 key（F{n}Tg）的数据类型。</summary>
    public string TgType { get; init; } = "flt ";

    /// <summary>目标转速 key（F{n}Tg）的数据长度。</summary>
    public byte TgLen { get; init; } = 4;

    /// <summary>该风扇是否支持 F{n}Md 模式（双模自动降级）。</summary>
    public bool SupportsMode { get; init; }

    /// <summary>启动时 F{n}Mn 的原始字节，供退出恢复等值回写。</summary>
    public byte[] OriginalMinRaw { get; init; } = [];

    /// <summary>当前实际转速（RPM）。-1 表示尚未读取。</summary>
    public int CurrentRpm { get; internal set; } = -1;

    /// <summary>该风扇是否处于手动模式。</summary>
    public bool IsManual { get; internal set; }

    /// <summary>最近一次设置的目标转速（RPM）。</summary>
    public int TargetRpm { get; internal set; }
}
