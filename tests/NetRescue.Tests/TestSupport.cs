using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NetRescue.Services;
using Xunit;

// The tests share the stand-ins' state files and the loopback ports 53 and 80, so they run one at
// a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetRescue.Tests;

/// <summary>
/// Records each report as it is made, not when a posted callback gets round to it.
/// </summary>
internal sealed class Recorder<T> : IProgress<T>
{
    private readonly Action<T>? _onReport;

    public Recorder(Action<T>? onReport = null) => _onReport = onReport;

    public List<string> Reports { get; } = new();

    public Func<T, string> Describe { get; set; } = item => item!.ToString();

    public void Report(T value)
    {
        Reports.Add(Describe(value));
        _onReport?.Invoke(value);
    }
}

/// <summary>
/// A listener on 127.0.0.1 that accepts connections and, when given a status, answers each HTTP
/// request with it after a delay.
/// </summary>
internal sealed class LocalServer : IDisposable
{
    private readonly TcpListener _listener;

    public LocalServer(int port, int? status = null, int delayMs = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        if (status != null) _ = Task.Run(() => ServeAsync(status.Value, delayMs));
    }

    public void Dispose() => _listener.Stop();

    private async Task ServeAsync(int status, int delayMs)
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var buffer = new byte[4096];
                    var request = string.Empty;
                    while (!request.Contains("\r\n\r\n"))
                    {
                        var read = await stream.ReadAsync(buffer, 0, buffer.Length);
                        if (read == 0) return;
                        request += Encoding.ASCII.GetString(buffer, 0, read);
                    }
                    await Task.Delay(delayMs);
                    var answer = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} Test\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(answer, 0, answer.Length);
                }
            });
        }
    }
}

internal static class Ui
{
    /// <summary>
    /// dotnet test starts in the output folder; the stand-ins' folder is the one stubs/env.sh put
    /// first on PATH, and the program finds drivers/etc/hosts from there.
    /// </summary>
    public static void EnterStandIns() =>
        Directory.SetCurrentDirectory(Environment.GetEnvironmentVariable("PATH")!.Split(':')[0]);

    public static IEnumerable<Control> AllControls(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));

    /// <summary>
    /// Mono hands every WinForms post to the thread that first made a control, so all window work
    /// runs on this one thread, which lives as long as the tests.
    /// </summary>
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    public static void Run(Action action)
    {
        ExceptionDispatchInfo? failure = null;
        using var finished = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try { action(); }
            catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
            finally { finished.Set(); }
        });
        finished.Wait();
        failure?.Throw();
    }

    /// <summary>
    /// Shows the main window and pumps its messages until done says so.
    /// </summary>
    public static void RunMainForm(string[] args, Func<MainForm, bool> done) => Run(() =>
    {
        using var form = new MainForm(StartupOptions.Parse(args));
        form.Show();
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (!done(form))
        {
            Assert.True(DateTime.UtcNow < deadline, "the main window did not get there in time; log:\n" +
                string.Join("\n", LogService.Entries.Select(e => e.Message)));
            Application.DoEvents();
            Thread.Sleep(10);
        }
        form.Close();
    });

    private static BlockingCollection<Action> StartUiThread()
    {
        var queue = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            foreach (var work in queue.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }
}
