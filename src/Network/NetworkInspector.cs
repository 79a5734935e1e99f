/*
 * Builds one NetworkSnapshot on a pool thread from adapter data, the hosts file, proxy settings
 * and the state of three Windows services. Adapter properties go through Read, which turns any
 * exception into a fallback, so one faulty adapter leaves gaps instead of failing the snapshot.
 * Proxy reading combines the current user's registry settings with the output of netsh winhttp.
 * Apart from Task.Run, that is the only step that observes the cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NetRescue.Services;

namespace NetRescue.Network
{
    /// <summary>Reads adapters, hosts, proxy and network services into one snapshot.</summary>
    internal static class NetworkInspector
    {
        public static Task<NetworkSnapshot> CollectAsync(CancellationToken cancellationToken)
        {
            // The initialiser runs its parts in order on one pool thread: adapters, hosts, proxy,
            // then services. The token passed to Task.Run only prevents a start that has not yet
            // happened.
            return Task.Run(() => new NetworkSnapshot
            {
                Adapters = ReadAdapters(),
                Hosts = HostsFile.Inspect(),
                Proxy = ReadProxy(cancellationToken),
                Services = new List<ServiceState>
                {
                    ServiceHelper.Query("Dnscache", "DNS 客户端"),
                    ServiceHelper.Query("Dhcp", "DHCP 客户端"),
                    ServiceHelper.Query("NlaSvc", "网络位置感知")
                }
            }, cancellationToken);
        }

        private static List<AdapterInfo> ReadAdapters()
        {
            var adapters = new List<AdapterInfo>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback and tunnel interfaces are skipped. All others are listed, connected or
                // not.
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }
                var adapter = new AdapterInfo
                {
                    Id = nic.Id,
                    Name = nic.Name,
                    Description = nic.Description,
                    Connected = nic.OperationalStatus == OperationalStatus.Up,
                    Speed = Read(() => nic.Speed, 0L)
                };
                var properties = Read(() => nic.GetIPProperties(), null);
                if (properties != null)
                {
                    // Keeps the first IPv4 unicast address only. An adapter with IPv6 alone leaves
                    // Address null and Apipa false.
                    var unicast = Read(() => properties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork), null);
                    if (unicast != null)
                    {
                        adapter.Address = unicast.Address.ToString();
                        adapter.Mask = Read(() => unicast.IPv4Mask.ToString(), null);
                        adapter.Apipa = adapter.Address.StartsWith("169.254.", StringComparison.Ordinal);
                    }
                    adapter.Gateway = Read(() => properties.GatewayAddresses.Select(g => g.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).FirstOrDefault(), null);
                    // Falls back to an empty array, so DnsServers is never null once the IP
                    // properties were read.
                    adapter.DnsServers = Read(() => properties.DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).ToArray(), new string[0]);
                    adapter.Dhcp = Read(() => properties.GetIPv4Properties().IsDhcpEnabled, false);
                }
                adapters.Add(adapter);
            }
            return adapters;
        }

        private static ProxyState ReadProxy(CancellationToken cancellationToken)
        {
            var parts = new List<string>();
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings"))
                {
                    if (key != null)
                    {
                        var server = key.GetValue("ProxyServer") as string;
                        // ProxyEnable defaults to 0, and a proxy counts only when it is enabled
                        // and a server is set. A value Convert cannot turn into an int throws, and
                        // then the whole key is treated as unreadable.
                        if (Convert.ToInt32(key.GetValue("ProxyEnable", 0)) != 0 && !string.IsNullOrWhiteSpace(server))
                        {
                            parts.Add("IE 代理 " + server);
                        }
                        // The auto-config script is listed even when ProxyEnable is off.
                        var script = key.GetValue("AutoConfigURL") as string;
                        if (!string.IsNullOrWhiteSpace(script))
                        {
                            parts.Add("自动配置脚本 " + script);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable key counts as no user proxy; WinHTTP is still read below.
            }

            // netsh prints a header line, then either one "direct access" sentence or
            // "name : value" lines for the proxy server and bypass list.
            var result = ShellRunner.RunAsync(System.IO.Path.Combine(Environment.SystemDirectory, "netsh.exe"), "winhttp show proxy", 15000, cancellationToken).GetAwaiter().GetResult();
            // Splits the output into trimmed non-empty lines and drops the first one, the header.
            var lines = result.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0).Skip(1).ToList();
            // A failed command, or one that printed only a header, gives the fixed fallback text.
            var winHttp = result.Success && lines.Count > 0 ? string.Join(" ", lines) : "无法读取";
            var proxyLine = result.Success ? lines.FirstOrDefault(l => l.IndexOf(':') > 0) : null;
            if (proxyLine != null)
            {
                parts.Add("WinHTTP 代理 " + proxyLine.Substring(proxyLine.IndexOf(':') + 1).Trim());
            }
            // Configured is true when any source added a part. WinHttp always holds the full netsh
            // text or the fallback.
            return new ProxyState { Configured = parts.Count > 0, Summary = string.Join("；", parts), WinHttp = winHttp };
        }

        /// <summary>A property that throws leaves its default.</summary>
        private static T Read<T>(Func<T> read, T fallback)
        {
            try
            {
                // Queries ending in ToArray or FirstOrDefault are evaluated inside the try, so
                // enumeration failures are caught as well.
                return read();
            }
            catch (Exception)
            {
                return fallback;
            }
        }
    }
}
