/*
 * Runs a fixed sequence of network checks and records a status and a readable detail on each
 * DiagnosticItem. RunAsync collects one NetworkSnapshot up front, and the local checks read that
 * same data, while the gateway, resolve, internet and web checks make live probes through
 * ConnectivityProbe. Items run in the order CreateItems lists them, and that order matters: the
 * internet check sets a flag that the web check reads to decide whether to run at all. Progress is
 * reported before and after each item, and cancellation is the only exception that escapes a
 * single check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using NetRescue.Services;

namespace NetRescue.Network
{
    /// <summary>
    /// 诊断引擎：按照 “网卡 → IP → 网关 → DNS → 外网 → 网页” 的顺序逐项检测，
    /// 每项给出具体的故障原因以及对应的修复入口。
    /// </summary>
    internal sealed class DiagnosticsEngine
    {
        /// <summary>
        /// List order is run order in RunAsync, and each Id must match a case there; an Id with no
        /// case would stay in the Running state with the placeholder detail. Several items share a
        /// FixId, so one repair action serves more than one failed check.
        /// </summary>
        internal static List<DiagnosticItem> CreateItems()
        {
            return new List<DiagnosticItem>
            {
                new DiagnosticItem { Id = "nic", Title = "网卡与连接", Hint = "检查网卡是否启用，网线或无线是否已连接", FixId = "restart-adapter", FixText = "重启网卡" },
                new DiagnosticItem { Id = "ip", Title = "IP 地址配置", Hint = "检查 IP 地址、子网掩码与地址获取方式", FixId = "renew-ip", FixText = "重新获取" },
                new DiagnosticItem { Id = "gateway", Title = "默认网关", Hint = "检查网关是否配置并且可以连通", FixId = "restart-adapter", FixText = "修复网关" },
                new DiagnosticItem { Id = "dns", Title = "DNS 服务器", Hint = "检查是否配置了可用的 DNS 服务器", FixId = "dns-auto", FixText = "修复 DNS" },
                new DiagnosticItem { Id = "resolve", Title = "域名解析", Hint = "尝试解析常见域名，验证 DNS 是否真的可用", FixId = "flush-dns", FixText = "刷新缓存" },
                new DiagnosticItem { Id = "internet", Title = "外网连通", Hint = "通过 TCP 连接公共 DNS，判断能否访问互联网", FixId = "quick-fix", FixText = "一键急救" },
                new DiagnosticItem { Id = "http", Title = "网页访问", Hint = "实际发起 HTTP 请求，验证网页能否打开", FixId = "quick-fix", FixText = "一键急救" },
                new DiagnosticItem { Id = "hosts", Title = "hosts 文件", Hint = "检查 hosts 是否被篡改，导致部分网站无法访问", FixId = "fix-hosts", FixText = "修复 hosts" },
                new DiagnosticItem { Id = "proxy", Title = "系统代理", Hint = "检查 IE/WinHTTP 代理设置是否有效", FixId = "reset-proxy", FixText = "重置代理" },
                new DiagnosticItem { Id = "services", Title = "网络服务", Hint = "检查 DNS、DHCP、网络位置等系统服务", FixId = "fix-services", FixText = "修复服务" }
            };
        }

        /// <summary>
        /// NETRESCUE_PROBE_HOST, when set, replaces the public servers and sites that the resolve,
        /// internet and web checks reach.
        /// </summary>
        private static string ProbeHost
        {
            // Read from the environment on every access rather than cached; it is null when the
            // variable is unset, which selects the built-in targets.
            get { return Environment.GetEnvironmentVariable("NETRESCUE_PROBE_HOST"); }
        }

        public async Task<DiagnosticReport> RunAsync(IProgress<DiagnosticItem> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Collected once before any item runs; every local check reads this same snapshot, so
            // network changes made during the run do not show up in those checks.
            var snapshot = await NetworkInspector.CollectAsync(cancellationToken);
            var items = CreateItems();
            // Set only by the internet check and read by the web check, which is why internet must
            // come before http in CreateItems.
            var internetOk = false;

            foreach (var item in items)
            {
                cancellationToken.ThrowIfCancellationRequested();
                item.Status = CheckStatus.Running;
                item.Detail = "正在检测…";
                // The same item object is reported twice, once here as Running and once after
                // evaluation.
                progress?.Report(item);

                try
                {
                    switch (item.Id)
                    {
                        case "nic":
                            EvaluateNic(item, snapshot);
                            break;
                        case "ip":
                            EvaluateIp(item, snapshot);
                            break;
                        case "gateway":
                            await EvaluateGatewayAsync(item, snapshot, cancellationToken);
                            break;
                        case "dns":
                            EvaluateDnsConfig(item, snapshot);
                            break;
                        case "resolve":
                            await EvaluateResolveAsync(item, snapshot, cancellationToken);
                            break;
                        case "internet":
                            internetOk = await EvaluateInternetAsync(item, cancellationToken);
                            break;
                        case "http":
                            await EvaluateHttpAsync(item, internetOk, cancellationToken);
                            break;
                        case "hosts":
                            EvaluateHosts(item, snapshot);
                            break;
                        case "proxy":
                            EvaluateProxy(item, snapshot);
                            break;
                        case "services":
                            EvaluateServices(item, snapshot);
                            break;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Any failure other than cancellation marks only this item as Error, and the
                    // loop continues with the next item.
                    item.Status = CheckStatus.Error;
                    item.Detail = "检测失败：" + ex.Message;
                }

                progress?.Report(item);
            }

            return new DiagnosticReport { Items = items, Snapshot = snapshot, CheckedAt = DateTime.Now };
        }

        /// <summary>
        /// Separates the case of no adapters at all from the case of adapters present but none
        /// active. On success the detail describes the first active adapter and counts the others.
        /// </summary>
        private static void EvaluateNic(DiagnosticItem item, NetworkSnapshot snapshot)
        {
            if (snapshot.Adapters.Count == 0)
            {
                item.Status = CheckStatus.Error;
                item.Detail = "未检测到任何网卡，请检查网卡驱动或硬件是否正常。";
                return;
            }
            var active = snapshot.Active.ToList();
            if (active.Count == 0)
            {
                item.Status = CheckStatus.Error;
                item.Detail = "网卡均未连接：请插好网线，或连接可用的 Wi-Fi。";
                return;
            }
            var primary = active[0];
            item.Status = CheckStatus.Ok;
            item.Detail = primary.Title + " · " + primary.SpeedText + " · " + (primary.Address ?? "无 IPv4 地址");
            if (active.Count > 1)
            {
                item.Detail += string.Format("（共 {0} 个已连接适配器）", active.Count);
            }
        }

        private static void EvaluateIp(DiagnosticItem item, NetworkSnapshot snapshot)
        {
            if (snapshot.Active.Count() == 0)
            {
                item.Status = CheckStatus.Skipped;
                item.Detail = "没有已连接的网卡，跳过 IP 配置检测。";
                return;
            }
            // An APIPA address on any active adapter is reported before the primary adapter is
            // examined, so it gives an Error even when another adapter has a normal address.
            var apipa = snapshot.Active.FirstOrDefault(a => a.Apipa);
            if (apipa != null)
            {
                item.Status = CheckStatus.Error;
                item.Detail = apipa.Title + " 获取到 " + apipa.Address + "（169.254 自动地址），说明 DHCP 没有响应。";
                return;
            }
            var primary = snapshot.Primary;
            if (primary?.Address == null)
            {
                item.Status = CheckStatus.Error;
                item.Detail = "网卡没有获取到 IPv4 地址，可能是 DHCP 故障或 IP 配置错误。";
                return;
            }
            if (!string.IsNullOrWhiteSpace(primary.Gateway) && !string.IsNullOrWhiteSpace(primary.Mask) && !IsSameSubnet(primary.Address, primary.Mask, primary.Gateway))
            {
                item.Status = CheckStatus.Warning;
                item.Detail = "IP " + primary.Address + "/" + primary.Mask + " 与网关 " + primary.Gateway + " 不在同一网段。";
                return;
            }
            item.Status = CheckStatus.Ok;
            item.Detail = primary.Address + " / " + primary.Mask + " · " + (primary.Dhcp ? "自动获取（DHCP）" : "手动设置");
        }

        private static async Task EvaluateGatewayAsync(DiagnosticItem item, NetworkSnapshot snapshot, CancellationToken cancellationToken)
        {
            if (snapshot.Active.Count() == 0)
            {
                item.Status = CheckStatus.Skipped;
                item.Detail = "没有已连接的网卡，跳过网关检测。";
                return;
            }
            var primary = snapshot.Primary;
            if (string.IsNullOrWhiteSpace(primary?.Gateway))
            {
                item.Status = CheckStatus.Error;
                item.Detail = "未配置默认网关，只能访问本机所在网段，无法上网。";
                return;
            }
            // PingAsync takes no token, so cancellation is checked here before a ping that can
            // wait up to its 1500 ms default.
            cancellationToken.ThrowIfCancellationRequested();
            var result = await ConnectivityProbe.PingAsync(primary.Gateway);
            if (result.Success)
            {
                item.Status = CheckStatus.Ok;
                item.Detail = string.Format("网关 {0} 响应正常（{1} ms）。", primary.Gateway, result.RoundtripMs);
                return;
            }
            // 有些路由器禁用了 ICMP，此时 ping 不通不代表网关坏了。
            if (await GatewayTcpProbeAsync(primary.Gateway, cancellationToken))
            {
                item.Status = CheckStatus.Ok;
                item.Detail = "网关 " + primary.Gateway + " 可达（系统禁止了 ICMP，已通过 TCP 端口探测确认）。";
                return;
            }
            // Reached only when the ping and all TCP fallback ports fail; the result stays a
            // Warning, not an Error, and shows the ping's error text.
            item.Status = CheckStatus.Warning;
            item.Detail = "网关 " + primary.Gateway + " 未响应（" + result.Error + "），可能是网关故障或禁用了 ICMP。";
        }

        private static async Task<bool> GatewayTcpProbeAsync(string host, CancellationToken cancellationToken)
        {
            // Ports 80, 443 and 53 are tried in parallel with 900 ms each, so the fallback takes
            // about one timeout rather than three, and one open port is enough.
            var probes = new[] { 80, 443, 53 }.Select(port => ConnectivityProbe.TcpAsync(host, port, 900, cancellationToken)).ToArray();
            try
            {
                var results = await Task.WhenAll(probes);
                return results.Any(r => r.Success);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // TcpAsync already turns ordinary failures into outcomes, so this only catches
                // anything else, which is treated as unreachable.
                return false;
            }
        }

        private static void EvaluateDnsConfig(DiagnosticItem item, NetworkSnapshot snapshot)
        {
            // A missing primary adapter and a list of only blank entries both end as an empty
            // array and an Error.
            var servers = (snapshot.Primary?.DnsServers ?? new string[0]).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
            if (servers.Length == 0)
            {
                item.Status = CheckStatus.Error;
                item.Detail = "没有配置 DNS 服务器，域名将无法解析。";
                return;
            }
            // One loopback entry is enough for a Warning, even when other servers are listed with
            // it.
            if (servers.Any(s => s.StartsWith("127.", StringComparison.Ordinal)))
            {
                item.Status = CheckStatus.Warning;
                item.Detail = "DNS 指向本机（" + string.Join("，", servers) + "），若本机没有运行 DNS 服务将无法上网。";
                return;
            }
            item.Status = CheckStatus.Ok;
            item.Detail = "当前 DNS：" + string.Join("，", servers);
        }

        private static async Task EvaluateResolveAsync(DiagnosticItem item, NetworkSnapshot snapshot, CancellationToken cancellationToken)
        {
            string target = ProbeHost ?? "www.baidu.com";
            var result = await ConnectivityProbe.ResolveAsync(target, cancellationToken: cancellationToken);
            // Success alone is not enough because ResolveAsync keeps only IPv4 addresses; a name
            // with only IPv6 records therefore lands in the Error branch with an empty error text.
            if (result.Success && result.Addresses.Count > 0)
            {
                item.Status = CheckStatus.Ok;
                item.Detail = string.Format("{0} → {1}（{2} ms）", target, result.Addresses[0], result.ElapsedMs);
                return;
            }
            item.Status = CheckStatus.Error;
            item.Detail = "域名解析失败（" + result.Error + "），DNS 服务器可能不可用或被拦截。";
        }

        private static async Task<bool> EvaluateInternetAsync(DiagnosticItem item, CancellationToken cancellationToken)
        {
            // 依次尝试多个公共 DNS，任意一个通了就认为外网可达。
            var targets = new[] { "223.5.5.5", "119.29.29.29", "114.114.114.114" };
            if (ProbeHost != null)
            {
                targets = new[] { ProbeHost };
            }
            var errors = new List<string>();
            // Targets are tried one after another on TCP port 53 with the 3000 ms default each, so
            // three failures can take about nine seconds; the first success returns at once and
            // skips the remaining targets.
            foreach (var host in targets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var outcome = await ConnectivityProbe.TcpAsync(host, 53, cancellationToken: cancellationToken);
                if (outcome.Success)
                {
                    item.Status = CheckStatus.Ok;
                    item.Detail = string.Format("可访问公网（{0}:{1} 连接成功，{2} ms）。", host, 53, outcome.ElapsedMs);
                    return true;
                }
                // Each failure is kept with its host so that the final detail lists every attempt.
                errors.Add(host + "：" + outcome.Error);
            }
            item.Status = CheckStatus.Error;
            item.Detail = "无法连接公网（" + string.Join("；", errors) + "），请检查宽带线路、路由器或上网账号。";
            return false;
        }

        private static async Task EvaluateHttpAsync(DiagnosticItem item, bool internetOk, CancellationToken cancellationToken)
        {
            // When the internet check failed, the HTTP probe and its 7000 ms default timeout are
            // not run.
            if (!internetOk)
            {
                item.Status = CheckStatus.Skipped;
                item.Detail = "外网不通，未执行网页访问测试。";
                return;
            }
            var result = await ConnectivityProbe.HttpAsync(ProbeHost != null ? "http://" + ProbeHost + "/" : "http://www.baidu.com/", cancellationToken: cancellationToken);
            // Statuses 200 to 399 count as working, and the shared client follows redirects first.
            // Any other status, such as 404 or 502, means a server answered and gives a Warning,
            // while a transport failure or timeout gives an Error.
            if (result.Success && result.StatusCode >= 200 && result.StatusCode < 400)
            {
                item.Status = CheckStatus.Ok;
                item.Detail = string.Format("网页访问正常（HTTP {0}，{1} ms）。", result.StatusCode, result.ElapsedMs);
                return;
            }
            if (result.Success)
            {
                item.Status = CheckStatus.Warning;
                item.Detail = string.Format("网页返回 HTTP {0}，请检查网络策略或路由器。", result.StatusCode);
                return;
            }
            item.Status = CheckStatus.Error;
            item.Detail = "可以连接公网，但网页打不开（" + result.Error + "），可能是 DNS、hosts 或代理设置异常。";
        }

        private static void EvaluateHosts(DiagnosticItem item, NetworkSnapshot snapshot)
        {
            var hosts = snapshot.Hosts;
            // When the file is not usable, a non-null Error selects the unreadable message;
            // otherwise the file is reported as missing.
            if (!hosts.Exists)
            {
                item.Status = CheckStatus.Error;
                item.Detail = hosts.Error == null ? "hosts 文件不存在，部分网站可能无法访问。" : "hosts 文件无法读取：" + hosts.Error;
                return;
            }
            if (hosts.Suspicious.Count > 0)
            {
                item.Status = CheckStatus.Warning;
                // Only the count and the first suspicious entry appear in the detail.
                item.Detail = string.Format("hosts 中有 {0} 条可疑记录（如 {1}），可能导致部分网站打不开。", hosts.Suspicious.Count, hosts.Suspicious[0]);
                return;
            }
            item.Status = CheckStatus.Ok;
            item.Detail = string.Format("hosts 文件正常（{0} 条有效记录）。", hosts.EntryCount);
        }

        private static void EvaluateProxy(DiagnosticItem item, NetworkSnapshot snapshot)
        {
            var proxy = snapshot.Proxy;
            // Any configured proxy gives a Warning; whether the proxy actually works is not tested
            // here.
            if (proxy.Configured)
            {
                item.Status = CheckStatus.Warning;
                item.Detail = "检测到系统代理：" + proxy.Summary + "。代理不可用会导致网页打不开。";
                return;
            }
            item.Status = CheckStatus.Ok;
            item.Detail = "未启用系统代理（WinHTTP：" + proxy.WinHttp + "）。";
        }

        private static void EvaluateServices(DiagnosticItem item, NetworkSnapshot snapshot)
        {
            // A service is flagged when it does not exist, when its StartType is 4, or when it is
            // stopped with StartType 2; a stopped service with any other start type passes.
            var problems = snapshot.Services.Where(s => !s.Exists || s.StartType == 4 || (!s.Running && s.StartType == 2)).ToList();
            if (problems.Count > 0)
            {
                item.Status = CheckStatus.Error;
                item.Detail = "网络服务未正常运行：" + string.Join("、", problems.Select(s => s.DisplayName + "（" + s.StatusText + "）"));
                return;
            }
            item.Status = CheckStatus.Ok;
            item.Detail = "DNS、DHCP、网络位置等服务运行正常。";
        }

        /// <summary>
        /// Returns false only when all three values parse as IPv4 and some masked byte differs.
        /// Parse failures and IPv6 values return true, so the caller raises a Warning only for a
        /// definite mismatch.
        /// </summary>
        private static bool IsSameSubnet(string address, string mask, string gateway)
        {
            try
            {
                var ipBytes = IPAddress.Parse(address).GetAddressBytes();
                var gwBytes = IPAddress.Parse(gateway).GetAddressBytes();
                var mkBytes = IPAddress.Parse(mask).GetAddressBytes();
                if (ipBytes.Length != 4 || gwBytes.Length != 4 || mkBytes.Length != 4)
                {
                    return true;
                }
                for (var i = 0; i < 4; i++)
                {
                    if ((ipBytes[i] & mkBytes[i]) != (gwBytes[i] & mkBytes[i]))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return true;
            }
        }
    }
}
