using System;
using System.Collections.Generic;
using System.Linq;
using NetRescue.Services;

namespace NetRescue.Network
{
    /// <summary>The machine's network state as read once by NetworkInspector.</summary>
    internal sealed class NetworkSnapshot
    {
        public List<AdapterInfo> Adapters { get; set; } = new List<AdapterInfo>();
        public HostsState Hosts { get; set; } = new HostsState();
        public ProxyState Proxy { get; set; } = new ProxyState();
        public List<ServiceState> Services { get; set; } = new List<ServiceState>();

        public IEnumerable<AdapterInfo> Active
        {
            get { return Adapters.Where(a => a.Connected); }
        }

        /// <summary>The first connected adapter with a default gateway, else the first connected one.</summary>
        public AdapterInfo Primary
        {
            get { return Active.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a.Gateway)) ?? Active.FirstOrDefault(); }
        }
    }

    /// <summary>One network adapter, IPv4 only.</summary>
    internal sealed class AdapterInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Connected { get; set; }
        public string Address { get; set; }
        public string Mask { get; set; }
        public string Gateway { get; set; }
        public bool Dhcp { get; set; }
        public string[] DnsServers { get; set; } = new string[0];
        public bool Apipa { get; set; }

        /// <summary>Link speed in bit/s; zero or less when unknown.</summary>
        public long Speed { get; set; }

        /// <summary>The connection name that netsh takes.</summary>
        public string Title
        {
            get { return string.IsNullOrEmpty(Name) ? Description : Name; }
        }

        public string SpeedText
        {
            get
            {
                if (Speed <= 0) return "速率未知";
                return Speed >= 1000000000
                    ? string.Format("{0:0.#} Gbps", Speed / 1e9)
                    : string.Format("{0:0.#} Mbps", Speed / 1e6);
            }
        }

        public string ShortAddress
        {
            get { return Address ?? "无 IPv4 地址"; }
        }

        public string StatusText
        {
            get { return Connected ? "已连接" : "未连接"; }
        }
    }

    /// <summary>The system proxy as the user's Internet Settings and WinHTTP report it.</summary>
    internal sealed class ProxyState
    {
        public bool Configured { get; set; }
        public string Summary { get; set; } = string.Empty;
        public string WinHttp { get; set; } = string.Empty;
    }
}
