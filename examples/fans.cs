/*
 * Lists each fan, holds the first one at a manual 3000 rpm, returns it to automatic and prints the
 * CPU temperature, using one FanController that is disposed at the end.
 */
#:project ../MacFan.Core/MacFan.Core.csproj

using MacFan.Core;

// 列出风扇，将第一个风扇设为手动转速后恢复自动，最后读取 CPU 温度。
using var controller = new FanController();
foreach (var fan in controller.Fans)
    Console.WriteLine($"风扇 #{fan.Index} “{fan.Name}”：{fan.MinRpm}~{fan.MaxRpm} rpm，当前 {fan.CurrentRpm} rpm");

var first = controller.Fans[0];
// SetManualRpm returns the speed it actually set, which may be the requested 3000 clamped to the
// fan's limits.
var rpm = controller.SetManualRpm(first, 3000);
Console.WriteLine($"风扇 #{first.Index} 手动转速 {rpm} rpm，模式 {controller.TryReadFanMode(first)}");
controller.SetAuto(first);
Console.WriteLine($"风扇 #{first.Index} 已恢复自动，模式 {controller.TryReadFanMode(first)}");
Console.WriteLine($"CPU 温度 {controller.GetCpuTemperature()?.ToString("0.0") ?? "不可用"} °C");
