/*
 * Builds the ordered list of network repair steps and implements each step, mostly by running the
 * system's netsh, ipconfig and PowerShell through ShellRunner and turning their results into
 * StepOutcome values. RepairCatalog.Create decides which steps are live, based on RepairOptions.
 * Steps switched off are pre-marked Skipped with a null Execute. Each live step receives the
 * shared RepairContext, whose Snapshot was taken before any step ran. Steps that change adapters
 * re-read live interface state through RefreshAdapter instead of trusting that snapshot. Ok, Fail
 * and Skip are the only shapes of outcome besides the two restart-flagged returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NetRescue.Services;

namespace NetRescue.Network
{
    /// <summary>
    /// 急救动作目录：定义每一项修复的标题、说明与执行逻辑。
    /// 深度操作类（Winsock、TCP/IP 重置、防火墙重置）仅在开启深度修复时执行。
    /// </summary>
    internal static class RepairCatalog
    {
        /// <summary>
        /// Always builds the same eleven base steps in a fixed order. Option-gated steps get no
        /// delegate and start as Skipped with a reason message, so the engine counts them without
        /// running them. The optional DHCP step is inserted afterwards.
        /// </summary>
        public static List<RepairStep> Create(RepairOptions options)
        {
            var steps = new List<RepairStep>
            {
                new RepairStep
                {
                    Id = "reset-proxy",
                    Title = "重置系统代理",
                    Description = "关闭 IE/WinHTTP 代理，恢复直连网络",
                    Execute = RepairActions.ResetProxyAsync
                },
                new RepairStep
                {
                    Id = "flush-dns",
                    Title = "刷新 DNS 缓存",
                    Description = "清空并重新注册本机 DNS 解析记录",
                    Execute = RepairActions.FlushDnsAsync
                },
                new RepairStep
                {
                    Id = "fix-hosts",
                    Title = "修复 hosts 文件",
                    Description = "备份原文件，恢复 hosts 为系统默认内容",
                    Execute = RepairActions.FixHostsAsync
                },
                new RepairStep
                {
                    Id = "dns-auto",
                    Title = "修复 DNS 设置",
                    Description = "将自动获取 IP 的网卡 DNS 恢复为自动获取",
                    Execute = options.FixDns ? RepairActions.DnsAutoAsync : null,
                    Status = options.FixDns ? CheckStatus.Pending : CheckStatus.Skipped,
                    Message = options.FixDns ? "待处理" : "未勾选"
                },
                new RepairStep
                {
                    Id = "renew-ip",
                    Title = "重新获取 IP 地址",
                    Description = "向 DHCP 服务器重新申请 IP 地址与租约",
                    Execute = RepairActions.RenewIpAsync
                },
                new RepairStep
                {
                    Id = "clear-arp",
                    Title = "清理 ARP 缓存",
                    Description = "清除错误的网关 MAC 映射，解决同网段冲突",
                    Execute = RepairActions.ClearArpAsync
                },
                new RepairStep
                {
                    Id = "fix-services",
                    Title = "修复网络服务",
                    Description = "启动 DNS、DHCP、网络位置等系统网络服务",
                    Execute = RepairActions.FixServicesAsync
                },
                new RepairStep
                {
                    Id = "restart-adapter",
                    Title = "重启网卡",
                    Description = "禁用并重新启用主网卡，重新进行链路协商",
                    Execute = options.RestartAdapter ? RepairActions.RestartAdapterAsync : null,
                    Status = options.RestartAdapter ? CheckStatus.Pending : CheckStatus.Skipped,
                    Message = options.RestartAdapter ? "待处理" : "未勾选（会短暂断网）"
                },
                new RepairStep
                {
                    Id = "reset-winsock",
                    Title = "重置 Winsock 协议栈",
                    Description = "清理异常的 LSP/分层服务提供程序",
                    Execute = options.Deep ? RepairActions.ResetWinsockAsync : null,
                    Deep = true,
                    NeedsRestart = true,
                    Status = options.Deep ? CheckStatus.Pending : CheckStatus.Skipped,
                    Message = options.Deep ? "待处理" : "未开启深度修复"
                },
                new RepairStep
                {
                    Id = "reset-tcpip",
                    Title = "重置 TCP/IP 协议栈",
                    Description = "将 IPv4/IPv6 协议栈恢复为系统初始状态",
                    Execute = options.Deep ? RepairActions.ResetTcpipAsync : null,
                    Deep = true,
                    NeedsRestart = true,
                    Status = options.Deep ? CheckStatus.Pending : CheckStatus.Skipped,
                    Message = options.Deep ? "待处理" : "未开启深度修复"
                },
                new RepairStep
                {
                    Id = "reset-firewall",
                    Title = "重置防火墙规则",
                    Description = "将 Windows 防火墙恢复为默认策略",
                    Execute = options.Deep ? RepairActions.ResetFirewallAsync : null,
                    Deep = true,
                    Status = options.Deep ? CheckStatus.Pending : CheckStatus.Skipped,
                    Message = options.Deep ? "待处理" : "未开启深度修复"
                }
            };

            // The list always holds eleven entries at this point, so Count - 3 is 8, the index of
            // reset-winsock. The DHCP step therefore lands after restart-adapter and before the
            // three deep resets, whether or not deep repair is on.
            if (options.ResetIpToDhcp)
            {
                // IP 恢复放在其他修复之后、重置类操作之前
                steps.Insert(steps.Count - 3, new RepairStep
                {
                    Id = "ip-dhcp",
                    Title = "恢复 IP 为自动获取",
                    Description = "将手动设置的 IP 改为 DHCP 自动获取",
                    Execute = RepairActions.SetIpDhcpAsync
                });
            }
            return steps;
        }
    }

    /// <summary>具体的修复动作实现。</summary>
    internal static class RepairActions
    {
        #region Win32 (WinINET)

        /// <summary>
        /// Named WinINet option codes passed to InternetSetOption by NotifyProxyChanged. Their
        /// order of use there is settings-changed, then refresh.
        /// </summary>
        private const int InternetOptionSettingsChanged = 39;
        private const int InternetOptionRefresh = 37;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr internet, int option, IntPtr buffer, int bufferLength);

        #endregion

        /// <summary>
        /// Tool paths are built from Environment.SystemDirectory, so the system copies are run
        /// rather than whatever a PATH lookup would find.
        /// </summary>
        private static string Netsh
        {
            get { return Path.Combine(Environment.SystemDirectory, "netsh.exe"); }
        }

        private static string IpConfig
        {
            get { return Path.Combine(Environment.SystemDirectory, "ipconfig.exe"); }
        }

        private static string PowerShell
        {
            get { return Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"); }
        }

        #region 各修复动作

        /// <summary>关闭系统代理（IE 注册表 + WinHTTP）。</summary>
        public static async Task<StepOutcome> ResetProxyAsync(RepairContext context, CancellationToken cancellationToken)
        {
            // This admin check comes before both the registry write and netsh, so without
            // elevation neither part runs.
            if (!AdminHelper.IsElevated)
            {
                return Fail("需要管理员权限，请以管理员身份重新运行。");
            }

            // A registry failure is recorded instead of returned, so the WinHTTP reset below still
            // runs and the two results can be combined.
            string registryError = null;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings"))
                {
                    // DeleteValue is passed false, so a value that is already absent does not
                    // throw. Only a failure to open or write the key reaches the catch.
                    key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                    key.DeleteValue("ProxyServer", false);
                    key.DeleteValue("ProxyOverride", false);
                    key.DeleteValue("AutoConfigURL", false);
                    // Called only after the values are written, so running WinINet clients are
                    // told about the final registry state.
                    NotifyProxyChanged();
                }
            }
            catch (Exception ex)
            {
                registryError = ex.Message;
            }

            ShellResult reset = await RunAsync(Netsh, "winhttp reset proxy", 15000, cancellationToken);
            // Both parts succeeded gives full success. Exactly one succeeded gives a success with
            // a partial-reset message. Only both failing returns Fail, and then the registry error
            // text is preferred over netsh output.
            if (registryError == null && reset.Success)
            {
                return Ok("已关闭系统代理并重置 WinHTTP 代理。");
            }
            if (registryError == null || reset.Success)
            {
                return Ok("代理设置已部分重置，建议重启浏览器后重试。");
            }
            return Fail("重置代理失败：" + (registryError ?? FirstLine(reset.Output)));
        }

        /// <summary>刷新 DNS 缓存。</summary>
        public static async Task<StepOutcome> FlushDnsAsync(RepairContext context, CancellationToken cancellationToken)
        {
            // Both commands always run. Only the flush result decides success; the register result
            // only changes the wording of the success message.
            ShellResult flush = await RunAsync(IpConfig, "/flushdns", 15000, cancellationToken);
            ShellResult register = await RunAsync(IpConfig, "/registerdns", 25000, cancellationToken);
            if (!flush.Success)
            {
                return Fail("刷新 DNS 缓存失败：" + FirstLine(flush.Output));
            }
            return Ok(register.Success
                ? "DNS 缓存已清空，并重新注册了本机 DNS 记录。"
                : "DNS 缓存已清空。");
        }

        /// <summary>修复 hosts 文件：备份原文件并写入系统默认内容。</summary>
        public static Task<StepOutcome> FixHostsAsync(RepairContext context, CancellationToken cancellationToken)
        {
            // Skips only when the file exists, Inspect reported no suspicious lines and no error.
            // A missing hosts file, or one that could not be inspected, falls through to be
            // rewritten.
            HostsState state = HostsFile.Inspect();
            if (state.Exists && state.Suspicious.Count == 0 && state.Error == null)
            {
                return Task.FromResult(new StepOutcome { Success = true, Skipped = true, Message = "hosts 文件正常，无需修复。" });
            }
            if (!AdminHelper.IsElevated)
            {
                return Task.FromResult(Fail("写入 hosts 需要管理员权限，请以管理员身份重新运行。"));
            }
            // The work is synchronous and wrapped in Task.FromResult; the cancellation token is
            // not consulted here.
            try
            {
                string backup = null;
                if (File.Exists(HostsFile.DefaultPath))
                {
                    // Attributes are reset to Normal before backup and overwrite, so a read-only
                    // flag on the existing file does not block the write.
                    File.SetAttributes(HostsFile.DefaultPath, FileAttributes.Normal);
                    backup = HostsFile.Backup();
                }
                // UTF8Encoding(false) writes the default content without a byte-order mark.
                File.WriteAllText(HostsFile.DefaultPath, HostsFile.DefaultContent, new UTF8Encoding(false));
                // backup stays null when no file existed, which selects the rebuilt message rather
                // than the restored-and-backed-up one.
                return Task.FromResult(Ok(backup == null
                    ? "hosts 文件已重建为系统默认内容。"
                    : "hosts 已恢复默认内容，原文件已备份。"));
            }
            catch (UnauthorizedAccessException)
            {
                return Task.FromResult(Fail("写入 hosts 需要管理员权限，操作被系统拒绝。"));
            }
            catch (Exception ex)
            {
                return Task.FromResult(Fail("修复 hosts 失败：" + ex.Message));
            }
        }

        /// <summary>将自动获取 IP 的网卡 DNS 恢复为自动获取。</summary>
        public static async Task<StepOutcome> DnsAutoAsync(RepairContext context, CancellationToken cancellationToken)
        {
            if (!AdminHelper.IsElevated)
            {
                return Fail("修改 DNS 需要管理员权限，请以管理员身份重新运行。");
            }

            // Only adapters that the snapshot shows as DHCP are touched, so statically configured
            // adapters keep their DNS servers.
            List<AdapterInfo> adapters = context.Snapshot.Active.Where(a => a.Dhcp).ToList();
            if (adapters.Count == 0)
            {
                return Skip("当前 IP 为手动设置，跳过 DNS 自动获取，避免破坏现有配置。");
            }

            var failures = new List<string>();
            // Each adapter is attempted even after an earlier one fails. Cancellation is checked
            // between adapters, not in the middle of a netsh call.
            foreach (AdapterInfo adapter in adapters)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ShellResult result = await RunAsync(Netsh,
                    "interface ipv4 set dnsservers " + QuoteName(adapter.Title) + " source=dhcp",
                    15000, cancellationToken);
                if (!result.Success)
                {
                    failures.Add(adapter.Title + "：" + FirstLine(result.Output));
                }
            }
            // The flush result is ignored; success is decided only by the per-adapter netsh
            // results.
            await RunAsync(IpConfig, "/flushdns", 10000, cancellationToken);

            if (failures.Count == 0)
            {
                return Ok(string.Format("已将 {0} 个网卡的 DNS 恢复为自动获取。", adapters.Count));
            }
            // Failures read as "adapter：first output line" and are joined with "；". For example,
            // two failing adapters yield two such entries in one message.
            return Fail("部分网卡 DNS 设置失败：" + string.Join("；", failures));
        }

        /// <summary>重新获取 IP 地址（DHCP 续订）。</summary>
        public static async Task<StepOutcome> RenewIpAsync(RepairContext context, CancellationToken cancellationToken)
        {
            // The DHCP adapter list only gates the step and picks which adapter to verify
            // afterwards.
            List<AdapterInfo> adapters = context.Snapshot.Active.Where(a => a.Dhcp).ToList();
            if (adapters.Count == 0)
            {
                return Skip("当前 IP 为手动设置，跳过 DHCP 续订。");
            }

            // /renew is run without an adapter name, under a 90-second limit. TimedOut is checked
            // separately so that a timeout gets its own message.
            ShellResult result = await RunAsync(IpConfig, "/renew", 90000, cancellationToken);
            if (!result.Success || result.TimedOut)
            {
                return Fail("重新获取 IP 失败：" + (result.TimedOut ? "执行超时" : FirstLine(result.Output)));
            }

            // Waits briefly after the renew, then verifies only the first DHCP adapter by
            // re-reading its live state.
            await Task.Delay(800, cancellationToken);
            AdapterInfo refreshed = RefreshAdapter(adapters[0].Id);
            // A null refreshed adapter, meaning the interface was not found or reading it threw,
            // is treated the same as having no address.
            if (refreshed?.Address == null)
            {
                return Fail("网卡仍未获取到 IP 地址，DHCP 服务器可能不可用。");
            }
            // An address of 169.254.x.x means the adapter has an address but no DHCP lease, so
            // this still counts as failure.
            if (refreshed.Apipa)
            {
                return Fail("DHCP 服务器未响应，网卡仍使用 169.254 自动地址。");
            }
            return Ok("已重新获取 IP 地址：" + refreshed.Address);
        }

        /// <summary>清理 ARP 缓存。</summary>
        public static async Task<StepOutcome> ClearArpAsync(RepairContext context, CancellationToken cancellationToken)
        {
            if (!AdminHelper.IsElevated)
            {
                return Fail("清理 ARP 缓存需要管理员权限，请以管理员身份重新运行。");
            }
            ShellResult result = await RunAsync(Netsh, "interface ip delete arpcache", 15000, cancellationToken);
            if (!result.Success)
            {
                return Fail("清理 ARP 缓存失败：" + FirstLine(result.Output));
            }
            return Ok("ARP 缓存已清除。");
        }

        /// <summary>启动异常的网络服务。</summary>
        public static Task<StepOutcome> FixServicesAsync(RepairContext context, CancellationToken cancellationToken)
        {
            if (!AdminHelper.IsElevated)
            {
                return Task.FromResult(Fail("启动系统服务需要管理员权限，请以管理员身份重新运行。"));
            }

            var failures = new List<string>();
            int started = 0;
            // Iterates the services listed in the snapshot, but re-queries each one below. A
            // service listed but missing from the machine is recorded as a failure without any
            // start attempt.
            foreach (ServiceState service in context.Snapshot.Services)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!service.Exists)
                {
                    failures.Add(service.DisplayName + "（服务不存在）");
                    continue;
                }

                // Decides from current state, not snapshot state, so a service already started
                // earlier in the run is left alone.
                ServiceState current = ServiceHelper.Query(service.Name, service.DisplayName);
                // Running services are skipped unless their start type is 4. Stopped services with
                // start type 3 are skipped too. For example, running with type 2 is skipped;
                // stopped with type 4 is switched to automatic, then started.
                if (current.Running && current.StartType != 4)
                {
                    continue;
                }
                if (!current.Running && current.StartType == 3) // 手动启动的服务不拉起
                {
                    continue;
                }
                if (current.StartType == 4)
                {
                    // The return value is not checked; the post-start query below is what decides
                    // success.
                    ServiceHelper.TrySetAutomatic(service.Name);
                }
                ServiceHelper.TryStart(service.Name);
                // Running after the attempt counts as started. Anything else is reported with the
                // service's StatusText.
                ServiceState after = ServiceHelper.Query(service.Name, service.DisplayName);
                if (after.Running)
                {
                    started++;
                }
                else
                {
                    failures.Add(service.DisplayName + "（" + after.StatusText + "）");
                }
            }

            // No failures and nothing started means every service was already acceptable, so the
            // step reports a skip rather than a success.
            if (failures.Count == 0 && started == 0)
            {
                return Task.FromResult(Skip("网络相关服务均在正常运行，无需修复。"));
            }
            if (failures.Count == 0)
            {
                return Task.FromResult(Ok(string.Format("已启动 {0} 个网络服务。", started)));
            }
            return Task.FromResult(Fail("以下服务未能启动：" + string.Join("、", failures)));
        }

        /// <summary>禁用并重新启用主网卡。</summary>
        public static async Task<StepOutcome> RestartAdapterAsync(RepairContext context, CancellationToken cancellationToken)
        {
            if (!AdminHelper.IsElevated)
            {
                return Fail("重启网卡需要管理员权限，请以管理员身份重新运行。");
            }
            // Only the snapshot's primary adapter is restarted. A null primary means no connected
            // adapter was found when the run began.
            AdapterInfo adapter = context.Snapshot.Primary;
            if (adapter == null)
            {
                return Skip("没有已连接的网卡，跳过重启网卡。");
            }

            ShellResult disable = await RunAsync(Netsh,
                "interface set interface " + QuoteName(adapter.Title) + " admin=disabled",
                15000, cancellationToken);
            // netsh is tried first. If it fails, the same action is retried through PowerShell,
            // and only the second result decides.
            if (!disable.Success)
            {
                // netsh 失败时改用 PowerShell
                disable = await RunAdapterPowerShellAsync(adapter.Title, true, cancellationToken);
            }
            if (!disable.Success)
            {
                return Fail("禁用网卡失败：" + FirstLine(disable.Output));
            }

            LogService.Info("网卡“" + adapter.Title + "”已禁用，等待重新启用…");
            // A fixed pause between disable and enable; cancellation during it leaves the adapter
            // disabled.
            await Task.Delay(2500, cancellationToken);

            ShellResult enable = await RunAsync(Netsh,
                "interface set interface " + QuoteName(adapter.Title) + " admin=enabled",
                15000, cancellationToken);
            // Same netsh-then-PowerShell fallback as for disabling. If both fail, the message asks
            // the user to re-enable the adapter by hand.
            if (!enable.Success)
            {
                enable = await RunAdapterPowerShellAsync(adapter.Title, false, cancellationToken);
            }
            if (!enable.Success)
            {
                return Fail("启用网卡失败，请在“网络连接”中手动启用：" + adapter.Title);
            }

            // 等待最多 10 秒让网卡重新协商链路
            for (int i = 0; i < 10; i++)
            {
                // Polls the live interface up to ten times, one second apart. The first poll
                // showing it up returns success, so the step waits at most about ten seconds after
                // enabling.
                await Task.Delay(1000, cancellationToken);
                AdapterInfo refreshed = RefreshAdapter(adapter.Id);
                if (refreshed != null && refreshed.Connected)
                {
                    return Ok("已重启网卡“" + adapter.Title + "”，当前状态：已连接。");
                }
            }
            return Fail("网卡“" + adapter.Title + "”已启用，但尚未连接，请检查网线或 Wi-Fi。");
        }

        /// <summary>深度修复：重置 Winsock。</summary>
        public static async Task<StepOutcome> ResetWinsockAsync(RepairContext context, CancellationToken cancellationToken)
        {
            if (!AdminHelper.IsElevated)
            {
                return Fail("重置 Winsock 需要管理员权限，请以管理员身份重新运行。");
            }
            ShellResult result = await RunAsync(Netsh, "winsock reset", 30000, cancellationToken);
            if (!result.Success)
            {
                return Fail("重置 Winsock 失败：" + FirstLine(result.Output));
            }
            LogService.Warning("Winsock 协议栈已重置，需要重启电脑后生效。");
            // Success is flagged with NeedsRestart here in addition to the catalog flag on the
            // step itself.
            return new StepOutcome { Success = true, NeedsRestart = true, Message = "Winsock 协议栈已重置，重启电脑后生效。" };
        }

        /// <summary>深度修复：重置 TCP/IP 协议栈。</summary>
        public static async Task<StepOutcome> ResetTcpipAsync(RepairContext context, CancellationToken cancellationToken)
        {
            if (!AdminHelper.IsElevated)
            {
                return Fail("重置 TCP/IP 需要管理员权限，请以管理员身份重新运行。");
            }
            // Both resets always run. The step fails only when both fail, and the message then
            // uses the IPv4 output.
            ShellResult ipv4 = await RunAsync(Netsh, "int ip reset", 30000, cancellationToken);
            ShellResult ipv6 = await RunAsync(Netsh, "int ipv6 reset", 30000, cancellationToken);
            if (!ipv4.Success && !ipv6.Success)
            {
                return Fail("重置 TCP/IP 协议栈失败：" + FirstLine(ipv4.Output));
            }
            LogService.Warning("TCP/IP 协议栈已重置，需要重启电脑后生效。");
            return new StepOutcome { Success = true, NeedsRestart = true, Message = "TCP/IP 协议栈已重置，重启电脑后生效。" };
        }

        /// <summary>深度修复：重置防火墙规则。</summary>
        public static async Task<StepOutcome> ResetFirewallAsync(RepairContext context, CancellationToken cancellationToken)
        {
            if (!AdminHelper.IsElevated)
            {
                return Fail("重置防火墙需要管理员权限，请以管理员身份重新运行。");
            }
            ShellResult result = await RunAsync(Netsh, "advfirewall reset", 30000, cancellationToken);
            if (!result.Success)
            {
                return Fail("重置防火墙失败：" + FirstLine(result.Output));
            }
            LogService.Warning("Windows 防火墙规则已恢复为默认策略。");
            return Ok("Windows 防火墙规则已恢复为默认策略。");
        }

        /// <summary>恢复 IP 为自动获取。</summary>
        public static async Task<StepOutcome> SetIpDhcpAsync(RepairContext context, CancellationToken cancellationToken)
        {
            if (!AdminHelper.IsElevated)
            {
                return Fail("修改 IP 地址需要管理员权限，请以管理员身份重新运行。");
            }

            // Selects the opposite set from DnsAutoAsync: active adapters not on DHCP.
            List<AdapterInfo> adapters = context.Snapshot.Active.Where(a => !a.Dhcp).ToList();
            if (adapters.Count == 0)
            {
                return Skip("当前 IP 已经是自动获取，无需恢复。");
            }

            var failures = new List<string>();
            foreach (AdapterInfo adapter in adapters)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ShellResult result = await RunAsync(Netsh,
                    "interface ipv4 set address " + QuoteName(adapter.Title) + " source=dhcp",
                    20000, cancellationToken);
                if (!result.Success)
                {
                    failures.Add(adapter.Title + "：" + FirstLine(result.Output));
                }
            }

            // Any single adapter failure returns before the renew, so no lease is requested after
            // a partial change.
            if (failures.Count > 0)
            {
                return Fail("恢复自动获取 IP 失败：" + string.Join("；", failures));
            }

            // The renew result is ignored; the step reports success once every address change
            // succeeded.
            await RunAsync(IpConfig, "/renew", 90000, cancellationToken);
            return Ok("IP 地址已恢复为自动获取，并重新申请了租约。");
        }

        #endregion

        #region 辅助

        /// <summary>
        /// Runs Disable-NetAdapter or Enable-NetAdapter through PowerShell. The name goes in a
        /// single-quoted string with embedded quotes doubled. The whole command is passed as Base64
        /// of UTF-16LE text, as -EncodedCommand expects, so the process command line needs no
        /// further quoting.
        /// </summary>
        private static async Task<ShellResult> RunAdapterPowerShellAsync(string name, bool disable, CancellationToken cancellationToken)
        {
            string command = (disable ? "Disable-NetAdapter" : "Enable-NetAdapter") +
                             " -Name '" + name.Replace("'", "''") + "' -Confirm:$false";
            return await RunAsync(PowerShell,
                "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command)),
                25000, cancellationToken);
        }

        /// <summary>
        /// Reads the current live state of one interface by its Id, taking the first IPv4 unicast
        /// address. Only the fields set here are filled in.
        /// </summary>
        private static AdapterInfo RefreshAdapter(string id)
        {
            try
            {
                NetworkInterface target = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Id == id);
                if (target == null)
                {
                    return null;
                }
                UnicastIPAddressInformation v4 = target.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                return new AdapterInfo
                {
                    Id = target.Id,
                    Name = target.Name,
                    Description = target.Description,
                    Connected = target.OperationalStatus == OperationalStatus.Up,
                    Address = v4 == null ? null : v4.Address.ToString(),
                    Apipa = v4 != null && v4.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal)
                };
            }
            catch
            {
                // Any exception while reading interfaces yields null, which callers treat the same
                // as "not found" or "not yet connected".
                return null;
            }
        }

        /// <summary>
        /// Single funnel for every external command in this class, with a per-call timeout in
        /// milliseconds.
        /// </summary>
        private static Task<ShellResult> RunAsync(string fileName, string arguments, int timeoutMs, CancellationToken cancellationToken)
        {
            return ShellRunner.RunAsync(fileName, arguments, timeoutMs, cancellationToken);
        }

        /// <summary>
        /// Produces a netsh argument of the form name="Ethernet" by wrapping the name in double
        /// quotes.
        /// </summary>
        private static string QuoteName(string name)
        {
            return "name=\"" + name + "\"";
        }

        /// <summary>
        /// Returns the first non-blank line of command output, trimmed. For example, "\r\n  Access
        /// is denied.\r\n" gives "Access is denied.". Output with no such line gives the generic
        /// unknown-error text.
        /// </summary>
        private static string FirstLine(string text)
        {
            string line = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(l => !string.IsNullOrWhiteSpace(l));
            return line == null ? "未知错误" : line.Trim();
        }

        private static StepOutcome Ok(string message)
        {
            return new StepOutcome { Success = true, Message = message };
        }

        private static StepOutcome Fail(string message)
        {
            return new StepOutcome { Success = false, Message = message };
        }

        /// <summary>
        /// A skip carries Success true as well, so the engine must check Skipped first or it would
        /// count the skip as a success.
        /// </summary>
        private static StepOutcome Skip(string message)
        {
            return new StepOutcome { Success = true, Skipped = true, Message = message };
        }

        /// <summary>
        /// Tells WinINet that proxy settings changed and then asks it to refresh, so processes that
        /// already loaded the old settings re-read the registry; the return values are ignored.
        /// </summary>
        private static void NotifyProxyChanged()
        {
            InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
        }

        #endregion
    }
}
