/*
 * Hosts the main window: a left column that switches four pages, a status bar showing the
 * process's rights, and handlers that turn page requests into diagnosis, first-aid and single-fix
 * runs. The engines run through Task.Run. Progress objects created on the UI thread post their
 * callbacks back to it, so page updates stay on that thread. One _working flag lets only one run
 * proceed at a time. _closing cancels every run when the window closes, and _repair is a linked
 * source that the stop button cancels for first aid only. After each repair a fresh diagnosis runs
 * so the pages show the new state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NetRescue.Controls;
using NetRescue.Network;
using NetRescue.Pages;
using NetRescue.Services;

namespace NetRescue;

/// <summary>
/// Joins the four pages to the engines: the pages raise requests, this window runs the work off
/// the UI thread and hands the results back through Progress made on it.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly StartupOptions _options;
    private readonly FirstAidPage _firstAid = new();
    private readonly DiagnosePage _diagnose = new();
    private readonly NetworkInfoPage _networkInfo = new();
    private readonly LogPage _log = new();
    /// <summary>
    /// Maps each page to its navigation button. ShowPage walks it to set visibility and highlight,
    /// so a page must be added here to be reachable.
    /// </summary>
    private readonly Dictionary<Control, ModernButton> _nav = new();
    /// <summary>
    /// Every run's token comes from this source, either directly or through a linked source.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Non-null only while first aid runs, so the stop button has no effect on a diagnosis or
    /// single fix.
    /// </summary>
    private CancellationTokenSource? _repair;
    /// <summary>
    /// Null until the first diagnosis completes. Export does nothing while it is null, and its
    /// being null triggers the first plan build.
    /// </summary>
    private DiagnosticReport? _lastReport;

    /// <summary>
    /// Set while a diagnosis or repair runs; a second request is ignored until it ends.
    /// </summary>
    private bool _working;

    public MainForm(StartupOptions options)
    {
        _options = options;
        Text = "断网急救工具箱";
        Font = Theme.UiFont(9f);
        BackColor = Theme.Background;
        ClientSize = new Size(1160, 720);
        MinimumSize = new Size(1000, 640);
        StartPosition = FormStartPosition.CenterScreen;

        BuildLayout();
        // Runs before WireEvents, so any OptionsChanged it raises finds no handler yet.
        _firstAid.ApplyOptions(new RepairOptions
        {
            FixDns = options.FixDns,
            RestartAdapter = options.RestartAdapter,
            ResetIpToDhcp = options.ResetIp,
            Deep = options.Deep
        });
        WireEvents();
        ShowPage(_firstAid);
    }

    private void BuildLayout()
    {
        var content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        content.Controls.Add(_firstAid);
        content.Controls.Add(_diagnose);
        content.Controls.Add(_networkInfo);
        content.Controls.Add(_log);

        var nav = new Panel { Dock = DockStyle.Left, Width = 168, BackColor = Theme.Card };
        nav.Controls.Add(new Label
        {
            Text = "断网急救工具箱",
            Font = Theme.UiFont(11f, FontStyle.Bold),
            ForeColor = Theme.Text,
            AutoSize = false,
            Bounds = new Rectangle(16, 18, 140, 28)
        });
        var pages = new (string Title, Control Page)[] { ("一键急救", _firstAid), ("网络诊断", _diagnose), ("网络信息", _networkInfo), ("修复日志", _log) };
        for (var i = 0; i < pages.Length; i++)
        {
            var page = pages[i].Page;
            var button = new ModernButton { Text = pages[i].Title, Font = Theme.UiFont(9.6f, FontStyle.Bold), Bounds = new Rectangle(16, 64 + i * 48, 136, 38) };
            // page is declared inside the loop, so each lambda captures its own page rather than
            // the last one.
            button.Click += (_, _) => ShowPage(page);
            _nav.Add(page, button);
            nav.Controls.Add(button);
        }

        var status = new Controls.StatusBarPanel { Dock = DockStyle.Bottom, Height = 28 };
        status.Controls.Add(new Label
        {
            Text = (AdminHelper.IsElevated ? "已获得管理员权限" : "未以管理员身份运行，部分修复不可用") +
                   " · 完整性：" + AdminHelper.IntegrityText + " · 用户：" + AdminHelper.CurrentUser,
            ForeColor = Theme.TextSecondary,
            BackColor = status.BackColor,
            AutoSize = false,
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft
        });

        // The last added docks first: the status bar takes the full bottom, then the column, then
        // the page area fills the rest.
        Controls.Add(content);
        Controls.Add(nav);
        Controls.Add(status);
    }

    private void WireEvents()
    {
        // DiagnoseAsync and FirstAidAsync return early while _working is set, so repeated clicks
        // during a run do nothing.
        _firstAid.RescanRequested += async (_, _) => await DiagnoseAsync();
        _firstAid.RepairRequested += async (_, _) => await FirstAidAsync();
        _firstAid.StopRequested += (_, _) => _repair?.Cancel();
        // Rebuilds the shown step list from the current options on every change.
        _firstAid.OptionsChanged += (_, _) => _firstAid.SetPlan(RepairCatalog.Create(_firstAid.CurrentOptions));

        _diagnose.DiagnoseRequested += async (_, _) => await DiagnoseAsync();
        _diagnose.ExportRequested += (_, _) =>
        {
            if (_lastReport != null) SaveText("网络诊断报告.txt", ReportFormatter.Build(_lastReport));
        };
        _diagnose.FixRequested += async (_, e) =>
        {
            // Only rows whose Tag holds a DiagnosticItem with a non-empty FixId start a repair.
            if (e.Row.Tag is DiagnosticItem item && item.HasFix) await FixAsync(item.FixId);
        };

        _networkInfo.RefreshRequested += async (_, _) =>
        {
            _networkInfo.SetLoading();
            try
            {
                // Not gated by _working, so a refresh can run beside a diagnosis. Closing cancels
                // it, and that cancellation is swallowed.
                _networkInfo.ShowSnapshot(await NetworkInspector.CollectAsync(_closing.Token));
            }
            catch (OperationCanceledException)
            {
            }
        };
        _networkInfo.CopyRequested += (_, _) => Clipboard.SetText(_networkInfo.DetailsText);
        _networkInfo.ExportRequested += (_, _) => SaveText("网络信息.txt", _networkInfo.DetailsText);

        _log.SaveRequested += (_, _) =>
            MessageBox.Show(this, "日志已保存到：\n" + LogService.SaveToFile(), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        _log.ClearRequested += (_, _) => _log.ClearDisplay();
        _log.OpenFolderRequested += (_, _) =>
        {
            // Created first so Explorer can open the folder even before any log file exists.
            Directory.CreateDirectory(LogService.LogDirectory);
            // Quoted so a path containing spaces reaches Explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + LogService.LogDirectory + "\"") { UseShellExecute = false });
        };
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Existing entries are shown before subscribing. From then on each new entry arrives
        // through OnLogEntry.
        _log.ShowAll(LogService.Entries);
        LogService.EntryAdded += OnLogEntry;
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Diagnosis runs first, so a start-up repair follows a fresh report. A fix id takes
        // precedence over auto-fix.
        await DiagnoseAsync();
        if (_options.FixId != null)
            await FixAsync(_options.FixId);
        else if (_options.AutoFix)
            await FirstAidAsync();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Signals running engines to stop. Closing does not wait for them to finish.
        _closing.Cancel();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        LogService.EntryAdded -= OnLogEntry;
        base.OnFormClosed(e);
    }

    private void OnLogEntry(LogEntry entry)
    {
        // Entries come from any thread; the page is only touched on the UI thread.
        try
        {
            // BeginInvoke throws InvalidOperationException once the window handle is gone, as when
            // an entry is logged during shutdown. Such entries are dropped.
            BeginInvoke(new Action(() => _log.AppendEntry(entry)));
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void ShowPage(Control page)
    {
        foreach (var pair in _nav)
        {
            pair.Key.Visible = pair.Key == page;
            pair.Value.Kind = pair.Key == page ? ButtonKind.Primary : ButtonKind.Secondary;
        }
    }

    private void SetWorking(bool working, bool repairing)
    {
        // repairing is passed only to the first-aid page. The diagnosis page just gets the busy
        // flag.
        _working = working;
        _diagnose.SetBusy(working);
        _firstAid.SetBusy(working, repairing);
    }

    private async Task DiagnoseAsync()
    {
        if (_working) return;
        SetWorking(true, false);
        _diagnose.SetChecking();
        // Clears the first-aid page's report while the new check runs.
        _firstAid.ShowReport(null);
        try
        {
            var progress = new Progress<DiagnosticItem>(_diagnose.UpdateItem);
            // Task.Run with an async lambda returns the inner task, so the await ends when the
            // whole diagnosis ends. Each item the engine reports is posted to the diagnosis page.
            var report = await Task.Run(() => new DiagnosticsEngine().RunAsync(progress, _closing.Token));
            // Only the first completed diagnosis builds the plan. Later runs leave the first-aid
            // page's step list as it is.
            if (_lastReport == null) _firstAid.SetPlan(RepairCatalog.Create(_firstAid.CurrentOptions));
            _lastReport = report;
            _diagnose.ShowReport(report);
            _firstAid.ShowReport(report);
            _networkInfo.ShowSnapshot(report.Snapshot);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            SetWorking(false, false);
        }
    }

    private async Task FirstAidAsync()
    {
        if (_working || !GoOnWithRights("--autofix")) return;
        ShowPage(_firstAid);
        var options = _firstAid.CurrentOptions;
        var plan = RepairCatalog.Create(options);
        // Steps the options already skip are removed from both counts. Example: a plan of 8 with 2
        // skipped reports progress out of 6.
        var skippedAtStart = plan.Count(s => s.Status == CheckStatus.Skipped);
        _firstAid.SetPlan(plan);
        SetWorking(true, true);
        // Linked to _closing, so either the stop button or closing the window cancels it. The
        // using disposes it after finally has cleared _repair.
        using var repair = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _repair = repair;
        var progress = new Progress<RepairStep>(step =>
        {
            _firstAid.UpdateStep(step);
            _firstAid.SetProgress(_firstAid.FinishedStepCount - skippedAtStart, plan.Count - skippedAtStart);
        });
        try
        {
            var summary = await Task.Run(() => new RepairEngine().RunAsync(options, null, progress, repair.Token));
            _firstAid.ShowSummary(summary);
            if (summary.NeedsRestart)
                MessageBox.Show(this, "部分修复需要重启电脑后才能生效。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (OperationCanceledException)
        {
            // A stop by the button and a cancel from closing log the same warning.
            LogService.Warning("急救已被用户停止。");
        }
        finally
        {
            _repair = null;
            SetWorking(false, true);
        }

        // Re-diagnoses after success, failure or stop, but not once the window is closing.
        if (!_closing.IsCancellationRequested) await DiagnoseAsync();
    }

    private async Task FixAsync(string id)
    {
        // quick-fix routes to the full first aid, which does its own busy check and rights prompt.
        if (id == "quick-fix")
        {
            await FirstAidAsync();
            return;
        }

        if (_working || !GoOnWithRights("--fix=" + id)) return;
        SetWorking(true, false);
        RepairStep? step = null;
        try
        {
            var options = _firstAid.CurrentOptions;
            // Keeps only the last step reported. The message shows that step's title and message,
            // or the summary's failed titles if no step arrived.
            var progress = new Progress<RepairStep>(s => step = s);
            var summary = await Task.Run(() => new RepairEngine().RunAsync(options, id, progress, _closing.Token));
            MessageBox.Show(this, step == null ? summary.FailedTitles : step.Title + "：" + step.Message, Text, MessageBoxButtons.OK,
                summary.Failed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
        catch (OperationCanceledException)
        {
            // A cancelled single fix skips the re-diagnosis. The finally still clears the busy
            // state.
            return;
        }
        finally
        {
            SetWorking(false, false);
        }

        await DiagnoseAsync();
    }

    /// <summary>
    /// Offers a restart as administrator before a repair. False only when the elevated copy has
    /// started and this window is closing.
    /// </summary>
    private bool GoOnWithRights(string action)
    {
        // No prompt appears when the process is already elevated or the options say it was
        // relaunched.
        if (AdminHelper.IsElevated || _options.Relaunched) return true;
        var answer = MessageBox.Show(this, "修复网络需要管理员权限，是否以管理员身份重新启动？\n选择“否”将继续以当前权限修复。", Text,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Any answer but Yes continues the repair with the current rights.
        if (answer != DialogResult.Yes) return true;

        var current = _firstAid.CurrentOptions;
        var defaults = RepairOptions.Default;
        // Only options that differ from RepairOptions.Default become flags, so the elevated copy
        // starts from the defaults and applies just these changes, plus the action to run.
        var arguments = new List<string> { "--elevated", action };
        if (current.FixDns != defaults.FixDns) arguments.Add("--no-dns");
        if (current.RestartAdapter != defaults.RestartAdapter) arguments.Add("--restart-adapter");
        if (current.ResetIpToDhcp != defaults.ResetIpToDhcp) arguments.Add("--reset-ip");
        if (current.Deep != defaults.Deep) arguments.Add("--deep");
        // If the relaunch does not start, the repair goes on with the current rights.
        if (!AdminHelper.TryRelaunchElevated(string.Join(" ", arguments))) return true;

        Close();
        return false;
    }

    private void SaveText(string fileName, string text)
    {
        using var dialog = new SaveFileDialog { Filter = "文本文件 (*.txt)|*.txt", FileName = fileName };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Writes a byte order mark so editors recognise the file as UTF-8.
        File.WriteAllText(dialog.FileName, text, new UTF8Encoding(true));
        LogService.Info("已导出：" + dialog.FileName);
    }
}
