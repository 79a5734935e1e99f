/*
 * Runs the diagnostics synchronously, with no window, and writes a UTF-8 text report. The report
 * holds the privilege state, system paths, each check result, the default repair plan and the
 * formatted diagnostics report. The output path comes from --selftest=path, or falls back to a
 * fixed file in the temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NetRescue.Network;
using NetRescue.Services;

namespace NetRescue;

internal static class SelfTest
{
    public static void Run(string[] args)
    {
        var arg = args.FirstOrDefault(a => a.StartsWith("--selftest=", StringComparison.OrdinalIgnoreCase));
        // A bare --selftest finds no "--selftest=" argument, so arg is null and the report goes to
        // the temp-folder file.
        var outputPath = arg is null
            ? Path.Combine(Path.GetTempPath(), "NetRescue-selftest.txt")
            : arg.Substring("--selftest=".Length).Trim();

        try
        {
            var engine = new DiagnosticsEngine();
            // Blocks until every check finishes, because the report is assembled in one pass
            // afterwards.
            var report = engine.RunAsync().GetAwaiter().GetResult();
            var builder = new StringBuilder();
            builder.AppendLine("断网急救工具箱 · 自检报告");
            builder.AppendLine("管理员权限：" + (AdminHelper.IsElevated ? "是" : "否") +
                               "（完整性：" + AdminHelper.IntegrityText + "，系统写入：" +
                               (AdminHelper.CanWriteSystem ? "可用" : "受限") + "）");
            builder.AppendLine("系统目录：" + Environment.SystemDirectory);
            builder.AppendLine("程序路径：" + AppInfo.ExecutablePath);
            builder.AppendLine();
            builder.AppendLine("检测结果：" + report.Headline);
            builder.AppendLine($"正常 {report.OkCount} · 异常 {report.ErrorCount} · 提示 {report.WarningCount}");
            builder.AppendLine();
            foreach (var item in report.Items)
            {
                builder.AppendLine($"[{item.Status}] {item.Id} {item.Title}: {item.Detail}");
            }

            builder.AppendLine();
            builder.AppendLine("Repair plan:");
            foreach (var step in RepairCatalog.Create(RepairOptions.Default))
            {
                builder.AppendLine($"  [{step.Status}] {step.Id} {step.Title}");
            }
            builder.AppendLine();
            builder.Append(ReportFormatter.Build(report));

            // UTF8Encoding(true) writes a byte order mark ahead of the text.
            File.WriteAllText(outputPath, builder.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            // Any failure replaces the report with the exception text at the same path. If even
            // that write throws, nothing is reported.
            try
            {
                File.WriteAllText(outputPath, "SELFTEST FAILED: " + ex, new UTF8Encoding(true));
            }
            catch
            {
            }
        }
    }
}
