/*
 * Reads one temperature from a list of candidate SMC keys and remembers the first key that gave a
 * value in (0, 129), so later calls read only that key. After ten consecutive failures of the
 * cached key, the cache is dropped and the candidates are probed again in the same call. A probe
 * that finds nothing suppresses further probes for 60 seconds.
 */
using System.Diagnostics;

namespace MacFan.Core;

/// <summary>
/// 温度传感器，按候选 key 列表依序探测并将命中的 key 缓存；
/// 缓存的 key 持续失败 10 次后清空重新探测；探测失败则退避 60 秒再试。
/// </summary>
internal sealed class TemperatureSensor
{
    /// <summary>探测失败后两次探测之间的退避时长</summary>
    private static readonly long RetryBackoffTicks = 60L * Stopwatch.Frequency;

    private readonly string[] _candidates;
    private string? _cachedKey;
    private string _cachedType = string.Empty;
    private byte _cachedLen;
    private int _consecutiveFailures;
    private long _skipUntilTicks;

    public TemperatureSensor(string[] candidates)
    {
        _candidates = candidates;
    }

    /// <summary>读取温度（℃）；传感器不可用返回 null</summary>
    public double? Read(Applesmc smc)
    {
        var now = Stopwatch.GetTimestamp();
        // The backoff applies only while no key is cached; a cached key is read on every call.
        if (_cachedKey is null && now < _skipUntilTicks)
            return null;

        if (_cachedKey is not null)
        {
            var buf = new byte[_cachedLen];
            var ok = smc.TryReadValue(_cachedKey, buf);
            var value = ok ? Decode(_cachedType, buf) : 0;
            if (ok && IsValid(value))
            {
                _consecutiveFailures = 0;
                return value;
            }
            // Failures 1 to 9 return null and keep the key; the 10th clears it and falls through
            // to probing.
            if (++_consecutiveFailures < 10)
                return null; // 缓存 key 暂时失败，本次跳过显示 --
            // 缓存 key 持续失败：清空缓存，下次重新探测候选集
            _cachedKey = null;
            _consecutiveFailures = 0;
        }

        var probed = Probe(smc);
        if (probed is null)
            _skipUntilTicks = now + RetryBackoffTicks;
        return probed;
    }

    /// <summary>按候选 key 依序探测，命中有效温度则缓存该 key</summary>
    /// <returns>命中的温度；全部失败返回 null</returns>
    private double? Probe(Applesmc smc)
    {
        foreach (var key in _candidates)
        {
            var hasInfo = smc.TryGetKeyInfo(key, out var len, out var typeName);
            // A failed info query leaves len at 0, so that key is skipped before any read.
            if (len == 0 || len > Applesmc.MaxDataLength)
                continue;

            var buf = new byte[len];
            if (!smc.TryReadValue(key, buf))
                continue;
            // Types other than fpe2 decode as SP78. For example, the bytes 0x2A 0x80 give
            // (42*256+128)/256 = 42.5.
            var value = Decode(hasInfo ? typeName : string.Empty, buf);
            if (!IsValid(value))
                continue;
            _cachedKey = key;
            _cachedType = hasInfo ? typeName : string.Empty;
            _cachedLen = len;
            return value;
        }
        return null;
    }

    /// <summary>按类型码解码温度：fpe2 → FPE2；否则按 SP78（苹果最常见）降级</summary>
    private static double Decode(string type, byte[] data) =>
        type == "fpe2" ? Applesmc.DecodeFpe2(data) : Applesmc.DecodeSp78(data);

    /// <summary>有效温度范围：(0, 129) 且排除 129 哨兵</summary>
    private static bool IsValid(double v) => v > 0 && v < 129 && (int)v != 129;
}
