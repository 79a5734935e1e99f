/*
 * Runs single network probes (ICMP echo, TCP connect, DNS lookup, HTTP GET) and packs each result
 * into an outcome holding success, elapsed milliseconds and an error text. Ordinary failures and
 * timeouts become failed outcomes, while the TCP, DNS and HTTP probes rethrow a cancellation
 * raised by the caller's token so that the caller's run stops. All HTTP probes share one
 * HttpClient built by CreateClient, and its infinite client timeout leaves each request's limit to
 * the linked token in HttpAsync.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NetRescue.Services;

namespace NetRescue.Network
{
    /// <summary>
    /// 连通性探针集合：ICMP、TCP、DNS 解析、HTTP。
    /// 所有方法都内置超时并返回统一的结果对象，不会抛出异常。
    /// </summary>
    internal static class ConnectivityProbe
    {
        /// <summary>
        /// Created once and reused by every HttpAsync call, so probes share one handler and its
        /// connections instead of building a client per request.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateClient();

        /// <summary>
        /// PingAsync takes no cancellation token, so timeoutMs alone bounds the wait. Errors such
        /// as an unresolvable host or ICMP being unavailable arrive as exceptions and become a
        /// failed outcome with a prefixed message.
        /// </summary>
        public static async Task<PingOutcome> PingAsync(string host, int timeoutMs = 1500)
        {
            try
            {
                using (var ping = new Ping())
                {
                    var reply = await ping.SendPingAsync(host, timeoutMs);
                    if (reply.Status == IPStatus.Success)
                    {
                        return new PingOutcome(true, reply.RoundtripTime, string.Empty);
                    }
                    var error = reply.Status == IPStatus.DestinationHostUnreachable ? "主机不可达"
                        : reply.Status == IPStatus.TimedOut ? "请求超时"
                        : reply.Status.ToString();
                    return new PingOutcome(false, 0, error);
                }
            }
            catch (Exception ex)
            {
                return new PingOutcome(false, 0, "ICMP 不可用：" + ex.Message);
            }
        }

        public static async Task<TcpOutcome> TcpAsync(string host, int port, int timeoutMs = 3000, CancellationToken cancellationToken = default(CancellationToken))
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                using (var client = new TcpClient())
                {
                    // WaitAsync gives up after timeoutMs with a TimeoutException, which is
                    // reported below as a timeout. A cancelled token raises
                    // OperationCanceledException, which is rethrown. In both cases leaving the
                    // using block disposes the client.
                    await client.ConnectAsync(host, port).WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), cancellationToken);
                    stopwatch.Stop();
                    return new TcpOutcome(true, stopwatch.ElapsedMilliseconds, string.Empty);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                return new TcpOutcome(false, stopwatch.ElapsedMilliseconds, ex is TimeoutException ? "连接超时" : ex.Message);
            }
        }

        public static async Task<DnsOutcome> ResolveAsync(string host, int timeoutMs = 4000, CancellationToken cancellationToken = default(CancellationToken))
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(host).WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), cancellationToken);
                stopwatch.Stop();
                // Only distinct IPv4 addresses are kept, so a host with only IPv6 records yields
                // Success with an empty list, and callers must also check the count.
                var text = addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()).Distinct().ToArray();
                return new DnsOutcome(true, text, stopwatch.ElapsedMilliseconds, string.Empty);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                return new DnsOutcome(false, new string[0], stopwatch.ElapsedMilliseconds, ex is TimeoutException ? "解析超时" : ex.Message);
            }
        }

        /// <summary>
        /// Any HTTP response counts as Success whatever its status, which is returned for the
        /// caller to judge. ResponseHeadersRead lets the call finish once headers arrive, so the
        /// elapsed time runs up to the headers and not the body.
        /// </summary>
        public static async Task<HttpOutcome> HttpAsync(string url, int timeoutMs = 7000, CancellationToken cancellationToken = default(CancellationToken))
        {
            var stopwatch = Stopwatch.StartNew();
            // The linked source fires when the caller cancels or when timeoutMs elapses, so one
            // token covers both.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(timeoutMs);
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        request.Headers.TryAddWithoutValidation("User-Agent", "NetRescue/1.0");
                        using (var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                        {
                            stopwatch.Stop();
                            return new HttpOutcome(true, (int)response.StatusCode, stopwatch.ElapsedMilliseconds, string.Empty);
                        }
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Reached when the linked token fired but the caller's did not, which means
                    // the timeout elapsed, so a failed outcome is returned instead of an
                    // exception.
                    stopwatch.Stop();
                    return new HttpOutcome(false, 0, stopwatch.ElapsedMilliseconds, "访问超时");
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    stopwatch.Stop();
                    return new HttpOutcome(false, 0, stopwatch.ElapsedMilliseconds, ex.Message);
                }
            }
        }

        private static HttpClient CreateClient()
        {
            // Redirects are followed, so the status reported is the one after the last redirect.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            var client = new HttpClient(handler);
            // 单次请求超时由 CancellationTokenSource 控制，这里关闭客户端级超时。
            client.Timeout = Timeout.InfiniteTimeSpan;
            return client;
        }
    }
}
