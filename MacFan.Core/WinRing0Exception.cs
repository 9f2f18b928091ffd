/*
 * Reports WinRing0Driver failures, and the two-argument form keeps the underlying load exception
 * as InnerException.
 */
namespace MacFan.Core;

/// <summary>
/// WinRing0 端口驱动错误（DLL 或驱动加载失败、端口读写失败）。
/// </summary>
public sealed class WinRing0Exception : Exception
{
    public WinRing0Exception(string message) : base(message)
    {
    }

    public WinRing0Exception(string message, Exception innerException) : base(message, innerException)
    {
    }
}
