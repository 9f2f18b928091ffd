namespace MacFan.Core;

/// <summary>
/// 字节级 I/O 端口访问（SMC 的数据端口与命令端口均经由此接口）。
/// 失败时抛出 <see cref="WinRing0Exception"/>。
/// </summary>
public interface IPortIO
{
    /// <summary>从端口读取一个字节。</summary>
    byte Inb(ushort port);

    /// <summary>向端口写入一个字节。</summary>
    void Outb(ushort port, byte value);
}
