/*
 * Runs a console-only check of the fan stack. It confirms administrator rights, builds a
 * FanController, then prints the SMC key count, the overall manual-mode bitmask, each fan's
 * limits, current RPM and mode, and the CPU and GPU temperatures. It exits with 2 without admin
 * rights, and with 1 if constructing the controller throws WinRing0Exception or
 * FanControlException. Otherwise it returns 0, and individual read failures are only printed as
 * text.
 */
using System.Security.Principal;
using MacFan.Core;

namespace MacFan;

/// <summary>
/// 无头自检（--test）：在不进入 GUI 的情况下完成最关键的运行路径。
/// 流程：校验管理员 → 加载 WinRing0x64 → SMC 密钥数 → 整体手动模式位掩码 → 每个风扇的 Min/Max、当前转速、
/// 模式（优先 F*n*Md，老机型回落 F*n*Mn）→ 双路温度。
/// 驱动加载成功即返回 0；缺少管理员权限返回 2，驱动加载失败返回 1。
/// </summary>
internal static class SelfTest
{
    public static int Run()
    {
        try
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        catch
        {
            // 重定向输出环境下可能不可用，忽略
        }

        Console.WriteLine("MacFan 自检模式（--test）");
        Console.WriteLine(new string('=', 40));

        // Checked before the controller is created because loading the driver needs elevation; the
        // exit code 2 keeps this apart from the driver-failure code.
        if (!IsAdministrator())
        {
            Console.WriteLine("错误：请以管理员身份运行本自检（需要加载内核驱动）。");
            return 2;
        }

        FanController controller;
        try
        {
            controller = new FanController();
        }
        catch (Exception ex) when (ex is WinRing0Exception or FanControlException)
        {
            Console.WriteLine("失败：" + ex.Message);
            return 1;
        }

        using (controller)
        {
            Console.WriteLine("[驱动] WinRing0x64 加载成功。");

            int? keyCount = controller.TryGetKeyCount();
            Console.WriteLine($"[info] SMC 密钥总数(#KEY) = {keyCount?.ToString() ?? "读取失败"}");

            byte[]? manualFlags = controller.TryReadFansManualFlags();
            // Non-null flags are assumed to hold at least two bytes, printed byte 0 first as four
            // hex digits, e.g. {0x01, 0x02} gives 0x0102.
            Console.WriteLine($"[info] 整体手动模式位掩码(FS!) = {(manualFlags is not null ? $"0x{manualFlags[0]:X2}{manualFlags[1]:X2}" : "读取失败")}");

            foreach (Fan fan in controller.Fans)
            {
                Console.WriteLine(
                    $"[info] 风扇 #{fan.Index} 名称=\"{fan.Name}\" " +
                    $"Min={fan.MinRpm}rpm Max={fan.MaxRpm}rpm " +
                    $"模式key={(fan.SupportsMode ? "支持(F*n*Md)" : "不支持(将改写 F*n*Mn)")}");
            }

            // Current readings are refreshed once here; a negative CurrentRpm afterwards is shown
            // as a read failure.
            controller.RefreshAll();
            foreach (Fan fan in controller.Fans)
            {
                Console.WriteLine($"[rpm] 风扇 #{fan.Index} 当前 = {(fan.CurrentRpm >= 0 ? $"{fan.CurrentRpm}rpm" : "读取失败")}");
            }

            foreach (Fan fan in controller.Fans)
            {
                // A null mode is ambiguous, so the switch checks SupportsMode again to tell a
                // failed read from an older model without a mode key.
                byte? mode = fan.SupportsMode ? controller.TryReadFanMode(fan) : null;
                string modeText = mode switch
                {
                    0 => "0x00(自动)",
                    1 => "0x01(强制)",
                    null => fan.SupportsMode ? "读取失败" : "N/A(老机型改写Mn方案)",
                    byte other => $"0x{other:X2}(未知)",
                };
                Console.WriteLine($"[auto] 风扇 #{fan.Index} 模式 = {modeText}");
            }

            // 双路温度
            double? cpuTemp = controller.GetCpuTemperature();
            double? gpuTemp = controller.GetGpuTemperature();
            Console.WriteLine($"[温度] CPU = {cpuTemp?.ToString("0.0") ?? "不可用"} °C，GPU = {gpuTemp?.ToString("0.0") ?? "不可用"} °C");
        }

        Console.WriteLine(new string('=', 40));
        Console.WriteLine("自检完成。转速读数合理、模式均为自动即可运行 GUI。");
        return 0;
    }

    private static bool IsAdministrator()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
