/*
 * Single-message exception raised when detecting or controlling fans fails.
 */
namespace MacFan.Core;

/// <summary>
/// 风扇控制相关的业务异常（如驱动初始化失败、风扇数为 0、写入失败）。
/// </summary>
public sealed class FanControlException : Exception
{
    public FanControlException(string message) : base(message)
    {
    }
}
