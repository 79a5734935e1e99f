/*
 * Holds one xUnit test per user-facing job: starting the window with and without autofix,
 * diagnosis, export, single and full repair, the plan, network info, logging, self-test and switch
 * parsing. xUnit builds a new instance for each test, so the constructor's Ui.EnterStandIns call
 * runs before every test. The tests drive the real engines, pages and formatter together and check
 * counts that follow from the default options. By default there are eleven plan steps, and four of
 * them are skipped.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NetRescue.Controls;
using NetRescue.Network;
using NetRescue.Pages;
using NetRescue.Services;
using Xunit;

namespace NetRescue.Tests;

/// <summary>
/// One test a job, each through the classes the program joins for it.
/// </summary>
public class JobTests
{
    /// <summary>
    /// These are the three deep repair steps. They are skipped unless Deep is set, and running them
    /// sets NeedsRestart on the summary.
    /// </summary>
    private static readonly string[] DeepSteps = { "reset-winsock", "reset-tcpip", "reset-firewall" };

    public JobTests() => Ui.EnterStandIns();

    [Fact]
    public void Start_FirstDiagnosisSettlesEveryRowAndFillsThePlan()
    {
        Ui.RunMainForm(new string[0], form =>
        {
            var lists = Ui.AllControls(form).OfType<CheckListView>().ToList();
            // The check list is the only CheckListView whose rows carry DiagnosticItem tags. The
            // plan list is the one whose rows carry none.
            var checks = lists.Single(l => l.Rows.Any(r => r.Tag is DiagnosticItem)).Rows;
            var plan = lists.Single(l => l.Rows.All(r => !(r.Tag is DiagnosticItem))).Rows;
            // The result requires ten checks, with none left at the pending or running labels, and
            // eleven plan rows from the default options.
            return checks.Count == 10 && checks.All(r => r.StatusText != "待检测" && r.StatusText != "检测中") && plan.Count == 11;
        });
    }

    [Fact]
    public void Start_WithAutofix_RunsFirstAidToItsSummary()
    {
        // The check after the run ends with the window idle again; the run's results stay.
        Ui.RunMainForm(new[] { "--autofix" }, form =>
        {
            var page = Ui.AllControls(form).OfType<FirstAidPage>().Single();
            // An enabled "重新检测" button together with FinishedStepCount 11 means every default step
            // has finished and the page is idle again.
            return Ui.AllControls(page).OfType<ModernButton>().Single(b => b.Text == "重新检测").Enabled && page.FinishedStepCount == 11;
        });
    }

    [Fact]
    public async Task Diagnosis_ReportsEachCheckTwiceAndPassesOnAWorkingNetwork()
    {
        using var dns = new LocalServer(53);
        using var web = new LocalServer(80, 200);
        var progress = new Recorder<DiagnosticItem> { Describe = item => item.Id };

        // The recorder keeps only each item's Id, so the count below tallies the reports per
        // check.
        var report = await new DiagnosticsEngine().RunAsync(progress);

        foreach (var item in report.Items.Where(i => new[] { "nic", "ip", "gateway", "internet", "http" }.Contains(i.Id)))
            Assert.True(item.Status == CheckStatus.Ok, item.Id + ": " + item.Detail);
        Assert.Contains("10.9.0.1", report.Items.Single(i => i.Id == "gateway").Detail);
        // Every item must be reported exactly twice during one run.
        Assert.All(report.Items, item => Assert.Equal(2, progress.Reports.Count(id => id == item.Id)));
    }

    [Fact]
    public void Export_HoldsTheHeadlineAndEveryItem()
    {
        // The report is built by hand with an empty snapshot, so Build runs without any probe.
        var report = new DiagnosticReport { Items = DiagnosticsEngine.CreateItems(), Snapshot = new NetworkSnapshot(), CheckedAt = DateTime.Now };
        report.Items.ForEach(i => { i.Status = CheckStatus.Warning; i.Detail = "detail of " + i.Id; });

        var text = ReportFormatter.Build(report);

        Assert.Contains(report.Headline, text);
        Assert.All(report.Items, i => Assert.Contains(i.Title + "：" + i.Detail, text));
    }

    [Fact]
    public async Task SingleFix_RunsOnlyThatStep()
    {
        var flush = await new RepairEngine().RunAsync(RepairOptions.Default, "flush-dns");
        var unknown = await new RepairEngine().RunAsync(RepairOptions.Default, "no-such-step");

        // The known id runs exactly one step, and it succeeds.
        Assert.Equal((1, 0, 0), (flush.Succeeded, flush.Failed, flush.Skipped));
        Assert.Equal(1, unknown.Failed);
        Assert.Equal("未找到修复项：no-such-step", unknown.FailedTitles);
    }

    [Fact]
    public async Task FirstAid_RunsEveryTickedStepAndSkipsTheRest()
    {
        var progress = new Recorder<RepairStep> { Describe = s => s.Id + " " + s.Status };
        var summary = await new RepairEngine().RunAsync(RepairOptions.Default, null, progress);

        // Eleven distinct ids are reported, and the three totals also add up to eleven, so each
        // step falls into exactly one bucket.
        Assert.Equal(11, progress.Reports.Select(r => r.Split(' ')[0]).Distinct().Count());
        Assert.Equal(11, summary.Succeeded + summary.Failed + summary.Skipped);
        foreach (var id in DeepSteps.Concat(new[] { "restart-adapter" }))
            Assert.Equal(new[] { id + " Skipped" }, progress.Reports.Where(r => r.StartsWith(id + " ")));
        Assert.False(summary.NeedsRestart);

        var deep = new Recorder<RepairStep> { Describe = s => s.Id + " " + s.Status };
        // FixDns stays at its true default here. Adding Deep turns the three deep steps to Ok and
        // sets NeedsRestart.
        var deepSummary = await new RepairEngine().RunAsync(new RepairOptions { Deep = true }, null, deep);

        Assert.All(DeepSteps, id => Assert.Contains(id + " Ok", deep.Reports));
        Assert.True(deepSummary.NeedsRestart);
    }

    [Fact]
    public void Plan_FollowsTheOptions()
    {
        // With FixDns off, dns-auto joins restart-adapter and the deep steps as Skipped with a
        // null Execute.
        var plain = RepairCatalog.Create(new RepairOptions { FixDns = false });
        foreach (var id in new[] { "dns-auto", "restart-adapter" }.Concat(DeepSteps))
        {
            var step = plain.Single(s => s.Id == id);
            Assert.Equal(CheckStatus.Skipped, step.Status);
            Assert.Null(step.Execute);
        }

        var withIp = RepairCatalog.Create(new RepairOptions { ResetIpToDhcp = true });
        Assert.Equal(12, withIp.Count);
        // Ticking ResetIpToDhcp adds ip-dhcp, giving 12 steps. Skip(8) shows it sits ninth, right
        // before the three deep steps that end the plan.
        Assert.Equal(new[] { "ip-dhcp" }.Concat(DeepSteps), withIp.Skip(8).Select(s => s.Id));
    }

    [Fact]
    public async Task NetworkInfo_ShowsThePrimaryAdapterAndServices()
    {
        var snapshot = await NetworkInspector.CollectAsync(default);

        var primary = snapshot.Primary;
        Assert.Equal(("nr0", "10.9.0.2", "255.255.255.0", "10.9.0.1"), (primary.Title, primary.Address, primary.Mask, primary.Gateway));
        Assert.Equal(new[] { "Dnscache", "Dhcp", "NlaSvc" }, snapshot.Services.Where(s => s.Running).Select(s => s.Name));

        Ui.Run(() =>
        {
            using var page = new NetworkInfoPage();
            page.ShowSnapshot(snapshot);
            // The page's details must equal BuildSnapshot for Adapters[0] with the system
            // sections, so the page shows the first adapter.
            Assert.Equal(ReportFormatter.BuildSnapshot(snapshot, snapshot.Adapters[0], true), page.DetailsText);
        });
    }

    [Fact]
    public void Log_RaisesEachEntryAndSavesThem()
    {
        LogEntry? added = null;
        Action<LogEntry> handler = e => added = e;
        // EntryAdded is static, so the handler is removed in finally to keep it from seeing other
        // tests' entries.
        LogService.EntryAdded += handler;
        try
        {
            LogService.Warning("log test entry");
        }
        finally
        {
            LogService.EntryAdded -= handler;
        }

        Assert.Equal((LogLevel.Warning, "log test entry"), (added!.Level, added.Message));
        var path = LogService.SaveToFile();
        // Each saved line ends with " [Warning] " and the message, whatever precedes it on the
        // line.
        Assert.Contains(File.ReadAllLines(path), l => l.EndsWith(" [Warning] log test entry"));
        File.Delete(path);
    }

    [Fact]
    public void SelfTest_WritesTenChecksAndThePlan()
    {
        var path = Path.Combine(Path.GetTempPath(), "netrescue-selftest-" + Guid.NewGuid() + ".txt");
        SelfTest.Run(new[] { "--selftest=" + path });
        // The second run writes into a folder that does not exist. The test only passes if Run
        // returns without throwing.
        SelfTest.Run(new[] { "--selftest=" + Path.Combine(path + ".missing", "report.txt") });

        var lines = File.ReadAllLines(path);
        File.Delete(path);
        // Ten check lines have the form "[Status] id …". The plan lines follow "Repair plan:", and
        // each starts with "  [".
        Assert.Equal(10, lines.Count(l => Regex.IsMatch(l, @"^\[(Ok|Warning|Error|Skipped)\] \S+ ")));
        Assert.Equal(11, lines.SkipWhile(l => l != "Repair plan:").Skip(1).TakeWhile(l => l.StartsWith("  [")).Count());
    }

    [Fact]
    public void Switches_AreParsedAsDocumented()
    {
        var options = StartupOptions.Parse(new[] { "--AUTOFIX", "--Deep", "--fix=dns-auto", "--fix= flush-dns ", "--no-dns", "--bogus", "--restart-adapter", "--reset-ip", "--elevated" });
        // The expected value shows that switch case is ignored, that the later --fix wins with its
        // spaces trimmed, and that --bogus is ignored.
        Assert.Equal(new StartupOptions(true, true, "flush-dns", true, true, false, true), options);
        // A blank --fix clears an earlier one, which leaves FixId null.
        Assert.Null(StartupOptions.Parse(new[] { "--fix=dns-auto", "--fix=  " }).FixId);
        // An argument that is not a switch leaves every option at its default.
        Assert.Equal(new StartupOptions(false, false, null), StartupOptions.Parse(new[] { "x" }));
    }
}
