/*
 * Tests the branches and error paths beneath the jobs. It rewrites local state files to inject
 * faults, then diagnoses and repairs them. It also covers cancelling a repair mid-step, the
 * probe's verdicts on refusal, status codes and timeouts, the theme's geometry and colour math, a
 * control's layout and which page rows offer an action. Each test that changes files restores them
 * in finally, so the tests do not depend on their order.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NetRescue.Controls;
using NetRescue.Network;
using NetRescue.Pages;
using Xunit;

namespace NetRescue.Tests;

/// <summary>
/// The rules, branches and error paths the jobs rest on. The stand-ins' state files sit in the
/// current folder, where stubs/env.sh starts the run.
/// </summary>
public class RuleTests
{
    public RuleTests() => Ui.EnterStandIns();

    [Fact]
    public async Task WithoutAListener_InternetFailsAndTheWebCheckIsSkipped()
    {
        // No LocalServer is started here, so the internet check fails, and the web check is
        // reported as Skipped rather than failed.
        var report = await new DiagnosticsEngine().RunAsync();

        Assert.Equal(CheckStatus.Error, report.Items.Single(i => i.Id == "internet").Status);
        Assert.Equal(CheckStatus.Skipped, report.Items.Single(i => i.Id == "http").Status);
    }

    [Fact]
    public async Task StandInFaults_AreDiagnosedAndRepaired()
    {
        const string services = "sc-services.txt";
        const string proxy = "winhttp-proxy.txt";
        var hosts = HostsFile.DefaultPath;
        // The originals are saved first so that finally restores them even when an assertion
        // fails.
        var savedServices = File.ReadAllText(services);
        var savedHosts = File.ReadAllText(hosts);
        try
        {
            // The Dhcp line is rewritten so that the services check errors and names the DHCP
            // client. FixServicesAsync must then put the original line back.
            File.WriteAllText(services, savedServices.Replace("Dhcp 4 2", "Dhcp 1 2"));
            File.WriteAllText(proxy, "10.9.0.1:8080\n");
            // The extra non-localhost entry makes the hosts check warn. FixHostsAsync must later
            // replace the whole file.
            File.WriteAllText(hosts, "127.0.0.1 localhost\n10.9.0.1 www.example.test\n");

            var report = await new DiagnosticsEngine().RunAsync();
            Assert.Equal(CheckStatus.Error, report.Items.Single(i => i.Id == "services").Status);
            Assert.Contains("DHCP 客户端", report.Items.Single(i => i.Id == "services").Detail);
            Assert.Equal(CheckStatus.Warning, report.Items.Single(i => i.Id == "proxy").Status);
            Assert.Contains("10.9.0.1:8080", report.Items.Single(i => i.Id == "proxy").Detail);
            Assert.Equal(CheckStatus.Warning, report.Items.Single(i => i.Id == "hosts").Status);

            // The three actions are called directly with the diagnosis snapshot and the default
            // options, bypassing RepairEngine.
            var context = new RepairContext { Snapshot = report.Snapshot, Options = RepairOptions.Default };
            var started = await RepairActions.FixServicesAsync(context, CancellationToken.None);
            var reset = await RepairActions.ResetProxyAsync(context, CancellationToken.None);
            var rewritten = await RepairActions.FixHostsAsync(context, CancellationToken.None);

            Assert.True(started.Success && !started.Skipped, started.Message);
            Assert.Contains("Dhcp 4 2", File.ReadAllText(services));
            Assert.True(reset.Success, reset.Message);
            // A fresh collection after the reset must see no proxy.
            Assert.False((await NetworkInspector.CollectAsync(CancellationToken.None)).Proxy.Configured);
            Assert.True(rewritten.Success && !rewritten.Skipped, rewritten.Message);
            Assert.Equal(HostsFile.DefaultContent, File.ReadAllText(hosts));
            // The rewrite leaves exactly one hosts.bak-* file holding the old content. Deleting it
            // keeps Single true on the next run.
            var backup = Directory.GetFiles(Path.GetDirectoryName(hosts)!, "hosts.bak-*").Single();
            Assert.Contains("www.example.test", File.ReadAllText(backup));
            File.Delete(backup);
        }
        finally
        {
            File.WriteAllText(services, savedServices);
            File.WriteAllText(hosts, savedHosts);
            File.Delete(proxy);
        }
    }

    [Fact]
    public async Task CancellingARepair_StopsTheRunningStep()
    {
        using var cancel = new CancellationTokenSource();
        var progress = new Recorder<RepairStep>(step =>
        {
            // Cancelling when restart-adapter reports Running makes RunAsync throw. The last
            // report must be that step marked Skipped with the stop message.
            if (step.Id == "restart-adapter" && step.Status == CheckStatus.Running) cancel.Cancel();
        }) { Describe = s => s.Id + " " + s.Status + " " + s.Message };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new RepairEngine().RunAsync(new RepairOptions { RestartAdapter = true }, null, progress, cancel.Token));

        Assert.Equal("restart-adapter Skipped 已被用户停止", progress.Reports.Last());
    }

    [Fact]
    public async Task ConnectivityProbe_JudgesRefusalsStatusCodesAndTimeouts()
    {
        var refused = await ConnectivityProbe.TcpAsync("127.0.0.1", 9, 1000);
        // Port 9 has no listener, so the connection is refused and Success is false.
        Assert.False(refused.Success);

        using (new LocalServer(80, 404))
        {
            var notFound = await ConnectivityProbe.HttpAsync("http://127.0.0.1/");
            // A 404 still counts as success. The probe judges that the server answered and reports
            // the code separately.
            Assert.Equal((true, 404), (notFound.Success, notFound.StatusCode));
        }

        using (new LocalServer(80, 200, 3000))
        {
            var slow = await ConnectivityProbe.HttpAsync("http://127.0.0.1/", 300);
            // With 3000 as the server's third argument and a 300 timeout, the probe fails with the
            // timeout message.
            Assert.Equal((false, "访问超时"), (slow.Success, slow.Error));
        }
    }

    [Fact]
    public void Theme_CapsTheRadiusAndTruncatesBlends()
    {
        using var path = Theme.RoundedRectangle(new RectangleF(0, 0, 100, 20), 15);
        // The radius of 15 exceeds half the 20-pixel height. The test expects the first point at Y
        // 10, which is that half.
        Assert.Equal(10, path.PathPoints[0].Y, 3);
        // Halfway from 0 to 255 is 127.5, and the blend truncates it to 127 rather than rounding
        // to 128.
        Assert.Equal(Color.FromArgb(255, 127, 127, 127), Theme.Blend(Color.Black, Color.White, 0.5f));
    }

    [Fact]
    public void RoundedTextBox_AtItsDefaultSize_PlacesTheInputInsideTheFrame()
    {
        Ui.Run(() =>
        {
            using var box = new RoundedTextBox();
            Assert.Equal((12, 216), (box.InnerTextBox.Left, box.InnerTextBox.Width));
        });
    }

    [Fact]
    public void Pages_OfferActionsOnlyWhereTheyApply()
    {
        Ui.Run(() =>
        {
            var items = DiagnosticsEngine.CreateItems();
            // There are three cases: an Error with a FixId shows its FixText, a Warning without a
            // FixId shows nothing, and an Ok row shows nothing.
            items[0].Status = CheckStatus.Error;
            items[1].Status = CheckStatus.Warning;
            items[1].FixId = null;
            items[2].Status = CheckStatus.Ok;
            using var diagnose = new DiagnosePage();
            diagnose.ShowReport(new DiagnosticReport { Items = items, Snapshot = new NetworkSnapshot() });

            var rows = Ui.AllControls(diagnose).OfType<CheckListView>().Single().Rows;
            Assert.Equal(new[] { items[0].FixText, null, null }, rows.Take(3).Select(r => r.ActionText));

            using var firstAid = new FirstAidPage();
            firstAid.SetPlan(RepairCatalog.Create(RepairOptions.Default));
            // The default plan has eleven steps, and four are skipped (restart-adapter and the
            // three deep steps), so the counter starts at "0 / 7".
            Assert.Contains(Ui.AllControls(firstAid).OfType<Label>(), l => l.Text == "0 / 7");
        });
    }
}
