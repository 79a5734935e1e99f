/*
 * Builds the plain-text diagnosis report: a header, one line per check, then the adapter and
 * system details. Build always appends BuildSnapshot for every adapter with the system sections.
 * The network-info page calls BuildSnapshot alone for a single adapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NetRescue.Services;

namespace NetRescue.Network
{
    /// <summary>Plain-text reports for the network-info page and the exported diagnosis.</summary>
    internal static class ReportFormatter
    {
        public static string Build(DiagnosticReport report)
        {
            var builder = new StringBuilder();
            builder.AppendLine("断网急救工具箱 · 网络诊断报告");
            builder.AppendLine("检测时间：" + report.CheckedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            builder.AppendLine("检测结果：" + report.Headline);
            builder.AppendLine(report.SummaryText);
            builder.AppendLine();
            foreach (var item in report.Items)
            {
                // The line form is "[label] Title：Detail". The export test searches for Title +
                // "：" + Detail, so the full-width colon has to stay.
                builder.AppendLine(string.Format("[{0}] {1}：{2}", StatusLabel(item.Status), item.Title, item.Detail));
            }
            builder.AppendLine();
            // A null adapter with includeSystem true lists every adapter and then the hosts, proxy
            // and services sections.
            builder.Append(BuildSnapshot(report.Snapshot, null, true));
            return builder.ToString();
        }

        /// <summary>One adapter's details, or every adapter's when adapter is null.</summary>
        public static string BuildSnapshot(NetworkSnapshot snapshot, AdapterInfo adapter, bool includeSystem)
        {
            var builder = new StringBuilder();
            // A single adapter is wrapped in a list so one loop serves both cases. The "未检测到网卡"
            // line can therefore appear only when the snapshot has no adapters.
            var adapters = adapter != null ? new List<AdapterInfo> { adapter } : snapshot.Adapters;
            builder.AppendLine("【网络适配器】");
            if (adapters.Count == 0)
            {
                builder.AppendLine("未检测到网卡。");
            }
            foreach (var item in adapters)
            {
                builder.AppendLine("名称：" + item.Title);
                builder.AppendLine("描述：" + item.Description);
                builder.AppendLine("状态：" + item.StatusText);
                builder.AppendLine("速率：" + item.SpeedText);
                builder.AppendLine("IPv4 地址：" + item.ShortAddress);
                // A null mask, a blank gateway and an empty DNS array all print "无". DnsServers is
                // read without a null check, so it must be an array, even if empty.
                builder.AppendLine("子网掩码：" + (item.Mask ?? "无"));
                builder.AppendLine("默认网关：" + (string.IsNullOrWhiteSpace(item.Gateway) ? "无" : item.Gateway));
                builder.AppendLine("DNS 服务器：" + (item.DnsServers.Length == 0 ? "无" : string.Join("，", item.DnsServers)));
                builder.AppendLine("获取方式：" + (item.Dhcp ? "自动获取（DHCP）" : "手动设置（静态）"));
                builder.AppendLine();
            }
            // Without the system sections the text ends after the last adapter's blank line.
            if (!includeSystem)
            {
                return builder.ToString();
            }

            var hosts = snapshot.Hosts;
            builder.AppendLine("【hosts 文件】");
            // There are three outcomes. An existing file gives the valid and suspicious counts. A
            // missing file with no Error prints "不存在". A file with an Error set prints "无法读取：" and
            // the error.
            builder.AppendLine(!hosts.Exists
                ? (hosts.Error == null ? "不存在" : "无法读取：" + hosts.Error)
                : string.Format("{0} 条有效记录，{1} 条可疑记录", hosts.EntryCount, hosts.Suspicious.Count));
            foreach (var entry in hosts.Suspicious)
            {
                builder.AppendLine("  " + entry);
            }
            builder.AppendLine();
            builder.AppendLine("【系统代理】");
            builder.AppendLine("代理：" + (snapshot.Proxy.Configured ? snapshot.Proxy.Summary : "未启用"));
            builder.AppendLine("WinHTTP：" + snapshot.Proxy.WinHttp);
            builder.AppendLine();
            builder.AppendLine("【网络服务】");
            foreach (var service in snapshot.Services)
            {
                builder.AppendLine(string.Format("{0}（{1}）：{2}", service.DisplayName, service.Name, service.StatusText));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Ok, Error, Warning and Skipped each get their own label. Every other status, such as
        /// Pending or Running, prints "待检测".
        /// </summary>
        private static string StatusLabel(CheckStatus status)
        {
            return status == CheckStatus.Ok ? "正常"
                : status == CheckStatus.Error ? "异常"
                : status == CheckStatus.Warning ? "注意"
                : status == CheckStatus.Skipped ? "跳过"
                : "待检测";
        }
    }
}
