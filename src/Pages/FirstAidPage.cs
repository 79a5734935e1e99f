/*
 * Builds the first aid page as two columns: a fixed-width left column stacks the status banner
 * card, the repair-option check boxes and a static tips card, and the right column holds the
 * repair-step list above a progress footer. The page does no network work itself. It raises
 * RescanRequested, RepairRequested, StopRequested and OptionsChanged, and whoever subscribes
 * pushes results back through ShowReport, SetPlan, UpdateStep, SetProgress and ShowSummary.
 * SetBusy brackets a run: it locks the buttons and check boxes and sets the _busy flag, which
 * mutes OptionsChanged until the run ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NetRescue.Controls;
using NetRescue.Network;

namespace NetRescue.Pages
{
    /// <summary>
    /// One-click first aid workspace: status banner, repair options, live repair plan
    /// and progress.
    /// </summary>
    internal sealed class FirstAidPage : UserControl
    {
        /// <summary>
        /// The four cards fill the layout cells: status at the top left, options in the middle
        /// left, tips at the bottom left and the step plan on the right.
        /// </summary>
        private readonly CardPanel _statusCard = new CardPanel();
        private readonly CardPanel _optionsCard = new CardPanel();
        private readonly CardPanel _tipsCard = new CardPanel();
        private readonly CardPanel _stepsCard = new CardPanel();

        /// <summary>
        /// Banner widgets are placed at fixed pixel positions inside the status card and rewritten
        /// together by SetBanner.
        /// </summary>
        private readonly StatusGlyph _bannerGlyph = new StatusGlyph();
        private readonly Label _bannerTitle = new Label();
        private readonly Label _bannerDetail = new Label();
        private readonly Label _bannerMeta = new Label();
        private readonly ModernButton _rescanButton = new ModernButton();
        private readonly ModernButton _fixButton = new ModernButton();
        private readonly ModernButton _stopButton = new ModernButton();

        /// <summary>
        /// Each check box maps one-to-one onto a RepairOptions flag, read in CurrentOptions and
        /// written in ApplyOptions.
        /// </summary>
        private readonly CheckBox _optDns = new CheckBox();
        private readonly CheckBox _optRestart = new CheckBox();
        private readonly CheckBox _optIp = new CheckBox();
        private readonly CheckBox _optDeep = new CheckBox();

        private readonly Label _planTitle = new Label();
        private readonly Label _planSubtitle = new Label();
        /// <summary>
        /// The step list holds one row model per RepairStep, matched by Id; UpdateStep changes
        /// these rows in place.
        /// </summary>
        private readonly CheckListView _stepsView = new CheckListView();
        private readonly SlimProgressBar _progress = new SlimProgressBar();
        private readonly Label _progressText = new Label();
        private readonly Panel _footerDivider = new Panel();

        /// <summary>
        /// Set only by SetBusy; while true, check box changes do not raise OptionsChanged.
        /// </summary>
        private bool _busy;

        public FirstAidPage()
        {
            Dock = DockStyle.Fill;
            BackColor = Theme.Background;
            Padding = new Padding(16, 14, 16, 12);

            // The controls must exist before WireEvents attaches handlers to them, so layout comes
            // first.
            BuildLayout();
            WireEvents();

            // Shows the same pending banner as ShowReport(null) and an empty plan, so the page
            // shows a waiting state before the first report arrives.
            SetBanner("正在检测网络…", "正在检查网卡、IP、DNS 与外网连通性，请稍候。", string.Empty, CheckStatus.Pending);
            SetPlan(new RepairStep[0]);
        }

        public event EventHandler RescanRequested;
        public event EventHandler RepairRequested;
        public event EventHandler StopRequested;
        public event EventHandler OptionsChanged;

        /// <summary>Number of steps that reached a terminal state.</summary>
        public int FinishedStepCount =>
            _stepsView.Rows.Count(r => r.Status == CheckStatus.Ok || r.Status == CheckStatus.Error ||
                                       r.Status == CheckStatus.Skipped);

        // ------------------------------------------------------------ layout

        private void BuildLayout()
        {
            // The root row has a 392 px left column, a 12 px gutter and a right column that takes
            // all remaining width for the steps card.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Background,
                ColumnCount = 3,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 392));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 12));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // Left column rows: status card 232 px, 12 px gap, options card 178 px, 12 px gap,
            // then the tips card takes the rest; the gap rows stay empty.
            var left = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Background,
                ColumnCount = 1,
                RowCount = 5,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 232));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 178));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 12));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            BuildStatusCard();
            BuildOptionsCard();
            BuildTipsCard();
            left.Controls.Add(_statusCard, 0, 0);
            left.Controls.Add(_optionsCard, 0, 2);
            left.Controls.Add(_tipsCard, 0, 4);

            BuildStepsCard();

            root.Controls.Add(left, 0, 0);
            root.Controls.Add(_stepsCard, 2, 0);
            Controls.Add(root);
        }

        private void BuildStatusCard()
        {
            _statusCard.Dock = DockStyle.Fill;
            _statusCard.Margin = Padding.Empty;

            // Banner children use absolute bounds sized for the 392 px column, so widening that
            // column leaves them in place.
            _bannerGlyph.SetBounds(24, 26, 64, 64);

            _bannerTitle.Text = "正在检测网络…";
            _bannerTitle.Font = Theme.UiFont(17f, FontStyle.Bold);
            _bannerTitle.ForeColor = Theme.Text;
            _bannerTitle.BackColor = Color.White;
            _bannerTitle.AutoSize = false;
            _bannerTitle.SetBounds(104, 24, 264, 34);
            _bannerTitle.TextAlign = ContentAlignment.MiddleLeft;

            _bannerDetail.Font = Theme.UiFont(9f, FontStyle.Regular);
            _bannerDetail.ForeColor = Theme.TextSecondary;
            _bannerDetail.BackColor = Color.White;
            _bannerDetail.AutoSize = false;
            _bannerDetail.SetBounds(106, 64, 262, 42);
            _bannerDetail.TextAlign = ContentAlignment.TopLeft;

            _bannerMeta.Font = Theme.UiFont(8.2f, FontStyle.Regular);
            _bannerMeta.ForeColor = Theme.TextMuted;
            _bannerMeta.BackColor = Color.White;
            _bannerMeta.AutoSize = false;
            _bannerMeta.SetBounds(26, 116, 348, 20);
            _bannerMeta.TextAlign = ContentAlignment.MiddleLeft;

            _rescanButton.Text = "重新检测";
            _rescanButton.Kind = ButtonKind.Secondary;
            _rescanButton.SetBounds(24, 176, 110, 36);
            _rescanButton.Font = Theme.UiFont(9.2f, FontStyle.Bold);

            _fixButton.Text = "立即急救";
            _fixButton.Kind = ButtonKind.Primary;
            _fixButton.SetBounds(144, 176, 200, 36);
            _fixButton.Font = Theme.UiFont(9.8f, FontStyle.Bold);

            _statusCard.Controls.Add(_bannerGlyph);
            _statusCard.Controls.Add(_bannerTitle);
            _statusCard.Controls.Add(_bannerDetail);
            _statusCard.Controls.Add(_bannerMeta);
            _statusCard.Controls.Add(_rescanButton);
            _statusCard.Controls.Add(_fixButton);
        }

        private void BuildOptionsCard()
        {
            _optionsCard.Dock = DockStyle.Fill;
            _optionsCard.Margin = Padding.Empty;

            var title = new Label
            {
                Text = "急救选项",
                Font = Theme.UiFont(10.5f, FontStyle.Bold),
                ForeColor = Theme.Text,
                BackColor = Color.White,
                AutoSize = true,
                Location = new Point(20, 12)
            };

            // Only the DNS option starts checked. Each box sits 26 px below the previous one,
            // starting at y 42.
            ConfigureOption(_optDns, "修复 DNS 设置（改为自动获取）", true);
            _optDns.SetBounds(20, 42, 340, 24);
            ConfigureOption(_optRestart, "重启网卡（约 5 秒短暂断网）", false);
            _optRestart.SetBounds(20, 68, 340, 24);
            ConfigureOption(_optIp, "恢复 IP 为自动获取（仅适合自动获取的网络）", false);
            _optIp.SetBounds(20, 94, 340, 24);
            ConfigureOption(_optDeep, "深度修复：重置 Winsock / TCP-IP / 防火墙", false);
            _optDeep.SetBounds(20, 120, 340, 24);

            var note = new Label
            {
                Text = "深度修复完成后需要重启电脑才会生效。",
                Font = Theme.UiFont(8.1f, FontStyle.Regular),
                ForeColor = Theme.TextMuted,
                BackColor = Color.White,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Bounds = new Rectangle(20, 148, 348, 20)
            };

            _optionsCard.Controls.Add(title);
            _optionsCard.Controls.Add(_optDns);
            _optionsCard.Controls.Add(_optRestart);
            _optionsCard.Controls.Add(_optIp);
            _optionsCard.Controls.Add(_optDeep);
            _optionsCard.Controls.Add(note);
        }

        private void BuildTipsCard()
        {
            _tipsCard.Dock = DockStyle.Fill;
            _tipsCard.Margin = Padding.Empty;

            var title = new Label
            {
                Text = "急救说明",
                Font = Theme.UiFont(10.5f, FontStyle.Bold),
                ForeColor = Theme.Text,
                BackColor = Color.White,
                AutoSize = true,
                Location = new Point(20, 12)
            };

            var tips = new Label
            {
                Text = "· 修复前会自动备份 hosts，操作全部写入日志。\n" +
                       "· 急救只重置本机设置，不会修改路由器。\n" +
                       "· 若仍无法上网，请检查网线与光猫指示灯。\n" +
                       "· 所有操作都会写入日志，可随时重新检测。",
                Font = Theme.UiFont(8.5f, FontStyle.Regular),
                ForeColor = Theme.TextSecondary,
                BackColor = Color.White,
                AutoSize = false,
                Bounds = new Rectangle(20, 40, 352, 120)
            };

            _tipsCard.Controls.Add(title);
            _tipsCard.Controls.Add(tips);
        }

        /// <summary>
        /// The steps card's children get placeholder bounds here and are laid out for real by
        /// LayoutStepsCard on every resize of the card.
        /// </summary>
        private void BuildStepsCard()
        {
            _stepsCard.Dock = DockStyle.Fill;
            _stepsCard.Margin = Padding.Empty;

            _planTitle.Text = "急救项目";
            _planTitle.Font = Theme.UiFont(10.8f, FontStyle.Bold);
            _planTitle.ForeColor = Theme.Text;
            _planTitle.BackColor = Color.White;
            _planTitle.AutoSize = true;
            _planTitle.Location = new Point(20, 14);

            _planSubtitle.Text = "按顺序执行，可随时停止";
            _planSubtitle.Font = Theme.UiFont(8.4f, FontStyle.Regular);
            _planSubtitle.ForeColor = Theme.TextMuted;
            _planSubtitle.BackColor = Color.White;
            _planSubtitle.AutoSize = true;
            _planSubtitle.Location = new Point(20, 40);

            _stepsView.BackColor = Color.White;
            _stepsView.RowHeight = 58;
            // Placeholder size only; LayoutStepsCard replaces it once the card has a real client
            // size.
            _stepsView.SetBounds(0, 66, 640, 400);

            _footerDivider.BackColor = Theme.Divider;

            _progress.ProgressColor = Theme.Primary;
            _progressText.Font = Theme.UiFont(8.4f, FontStyle.Regular);
            _progressText.ForeColor = Theme.TextSecondary;
            _progressText.BackColor = Color.White;
            _progressText.AutoSize = false;
            _progressText.TextAlign = ContentAlignment.MiddleLeft;
            _progressText.Text = "0 / 0";

            _stopButton.Text = "停止";
            _stopButton.Kind = ButtonKind.Secondary;
            // Starts hidden; SetBusy shows it only during a repair run.
            _stopButton.Visible = false;
            _stopButton.Font = Theme.UiFont(8.8f, FontStyle.Bold);
            // Stop is wired here rather than in WireEvents, next to the rest of the footer setup.
            _stopButton.Click += (_, _) => StopRequested?.Invoke(this, EventArgs.Empty);

            _stepsCard.Controls.Add(_planTitle);
            _stepsCard.Controls.Add(_planSubtitle);
            _stepsCard.Controls.Add(_stepsView);
            _stepsCard.Controls.Add(_footerDivider);
            _stepsCard.Controls.Add(_progress);
            _stepsCard.Controls.Add(_progressText);
            _stepsCard.Controls.Add(_stopButton);

            _stepsCard.Resize += (_, _) => LayoutStepsCard();
        }

        /// <summary>
        /// Splits the card into a 66 px header, the list and a 56 px footer. For a 600 x 500 client
        /// area, the list is 600 x 378 at y 66, the divider sits at y 444, the progress bar at y
        /// 466, the count text at y 458, and the stop button at x 498, y 456.
        /// </summary>
        private void LayoutStepsCard()
        {
            int width = _stepsCard.ClientSize.Width;
            int height = _stepsCard.ClientSize.Height;
            // Resize can fire before the card has a size; skipping then avoids negative or zero
            // layout maths.
            if (width <= 0 || height <= 0) return;

            // Math.Max keeps the list height from going negative when the card is shorter than
            // header plus footer.
            _stepsView.SetBounds(0, 66, width, Math.Max(0, height - 66 - 56));
            _footerDivider.SetBounds(20, height - 56, Math.Max(0, width - 40), 1);
            _progress.SetBounds(20, height - 34, 220, 8);
            _progressText.SetBounds(248, height - 42, 100, 20);
            _stopButton.SetBounds(width - 102, height - 44, 82, 32);
        }

        private void WireEvents()
        {
            _rescanButton.Click += (_, _) => RescanRequested?.Invoke(this, EventArgs.Empty);
            _fixButton.Click += (_, _) => RepairRequested?.Invoke(this, EventArgs.Empty);
            _optDns.CheckedChanged += (_, _) => OnOptionsChanged();
            _optRestart.CheckedChanged += (_, _) => OnOptionsChanged();
            _optIp.CheckedChanged += (_, _) => OnOptionsChanged();
            _optDeep.CheckedChanged += (_, _) => OnOptionsChanged();
        }

        /// <summary>
        /// Programmatic changes made through ApplyOptions also raise CheckedChanged whenever a
        /// value actually changes, so they reach subscribers unless the page is busy.
        /// </summary>
        private void OnOptionsChanged()
        {
            if (!_busy) OptionsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Applies the shared font and colours to an option check box; fixed bounds are set by the
        /// caller afterwards.
        /// </summary>
        private static void ConfigureOption(CheckBox box, string text, bool isChecked)
        {
            box.Text = text;
            box.Font = Theme.UiFont(8.8f, FontStyle.Regular);
            box.ForeColor = Theme.Text;
            box.BackColor = Color.White;
            box.AutoSize = false;
            box.Checked = isChecked;
            box.FlatStyle = FlatStyle.Standard;
            box.UseVisualStyleBackColor = true;
        }

        // ----------------------------------------------------------- content

        /// <summary>Banner reflects network health prominently.</summary>
        public void SetBanner(string title, string detail, string meta, CheckStatus status)
        {
            _bannerTitle.Text = title;
            _bannerDetail.Text = detail;
            _bannerMeta.Text = meta;
            _bannerGlyph.Status = status;
        }

        /// <summary>Fill the banner from a finished diagnostic report.</summary>
        public void ShowReport(DiagnosticReport report)
        {
            // A null report puts back the initial pending banner instead of clearing it.
            if (report == null)
            {
                SetBanner("正在检测网络…", "正在检查网卡、IP、DNS 与外网连通性，请稍候。",
                    string.Empty, CheckStatus.Pending);
                return;
            }

            AdapterInfo adapter = report.Snapshot.Primary;
            // Meta line starts with the check time in 24-hour hours:minutes:seconds. The local
            // address is appended only when there is a primary adapter, with a placeholder when
            // that adapter has no address. The gateway is added only if it is not blank.
            string meta = string.Format("最后检测 {0:HH:mm:ss}", report.CheckedAt);
            if (adapter != null)
            {
                meta += " · 本机 " + (adapter.Address ?? "无地址");
                if (!string.IsNullOrWhiteSpace(adapter.Gateway))
                    meta += " · 网关 " + adapter.Gateway;
            }

            SetBanner(report.Headline, report.SummaryText, meta, report.Overall);
        }

        /// <summary>Replace the repair plan with a fresh list of steps.</summary>
        public void SetPlan(IReadOnlyList<RepairStep> steps)
        {
            // Replaces every row; any status shown by earlier UpdateStep calls is discarded.
            _stepsView.SetRows(steps.Select(ToRow).ToList());
            // An empty plan shows the waiting subtitle, otherwise the step count. The colour is
            // reset to muted because ShowSummary may have turned it red.
            _planSubtitle.Text = steps.Count == 0
                ? "等待检测完成…"
                : string.Format("共 {0} 项 · 按顺序执行，可随时停止", steps.Count);
            _planSubtitle.ForeColor = Theme.TextMuted;
            // Steps already marked Skipped are left out of the total. For example, five steps with
            // two skipped show "0 / 3" and a bar maximum of 3. With none actionable the text is "0
            // / 0" and the bar maximum is clamped to 1, so the maximum passed is never zero.
            int actionable = steps.Count(s => s.Status != CheckStatus.Skipped);
            _progressText.Text = actionable == 0 ? "0 / 0" : string.Format("0 / {0}", actionable);
            _progress.SetProgress(0, Math.Max(1, actionable));
        }

        public void UpdateStep(RepairStep step)
        {
            // Finds the row by Id; a step with no matching row is ignored, and only the first
            // match is changed if Ids repeat.
            CheckRowModel row = _stepsView.Rows.FirstOrDefault(r => r.Id == step.Id);
            if (row == null) return;
            row.Status = step.Status;
            // Detail and status text are recomputed with the same helpers ToRow uses, so updated
            // rows look like freshly built ones.
            row.Detail = DetailFor(step);
            row.StatusText = StatusTextFor(step.Status);
            // The row model is changed in place rather than rebuilding the list, so InvalidateAll
            // is called afterwards.
            _stepsView.InvalidateAll();
        }

        public void SetProgress(int value, int maximum)
        {
            _progress.SetProgress(value, maximum);
            // The bar gets the raw values, but the text clamps the numerator: SetProgress(5, 4)
            // shows "4 / 4".
            _progressText.Text = string.Format("{0} / {1}", Math.Min(value, maximum), maximum);
        }

        public void ShowSummary(RepairSummary summary)
        {
            // The failed count appears only when something failed, and then the subtitle turns the
            // danger colour. A restart note is appended when the summary says the changes need a
            // reboot.
            string subtitle = summary.Failed > 0
                ? string.Format("成功 {0} 项 · 失败 {1} 项 · 跳过 {2} 项", summary.Succeeded, summary.Failed, summary.Skipped)
                : string.Format("成功 {0} 项 · 跳过 {1} 项", summary.Succeeded, summary.Skipped);
            if (summary.NeedsRestart) subtitle += " · 需重启生效";
            _planSubtitle.Text = subtitle;
            _planSubtitle.ForeColor = summary.Failed > 0 ? Theme.Danger : Theme.TextMuted;
        }

        /// <summary>Lock the page while a diagnose/repair run is in progress.</summary>
        public void SetBusy(bool busy, bool repairing = true)
        {
            _busy = busy;
            _fixButton.Enabled = !busy;
            _rescanButton.Enabled = !busy;
            _stopButton.Visible = busy && repairing;
            _stopButton.Enabled = busy && repairing;
            _optDns.Enabled = !busy;
            _optRestart.Enabled = !busy;
            _optIp.Enabled = !busy;
            _optDeep.Enabled = !busy;
            // The fix button text doubles as the run indicator and returns to its idle caption
            // when busy is cleared.
            _fixButton.Text = busy ? (repairing ? "正在急救…" : "正在检测…") : "立即急救";
        }

        /// <summary>Ticks the check boxes the startup switches mirror.</summary>
        public void ApplyOptions(RepairOptions options)
        {
            _optDns.Checked = options.FixDns;
            _optRestart.Checked = options.RestartAdapter;
            _optIp.Checked = options.ResetIpToDhcp;
            _optDeep.Checked = options.Deep;
        }

        /// <summary>
        /// Builds a new RepairOptions from the check boxes on every read, so callers get a snapshot
        /// rather than a live view.
        /// </summary>
        public RepairOptions CurrentOptions => new RepairOptions
        {
            FixDns = _optDns.Checked,
            RestartAdapter = _optRestart.Checked,
            ResetIpToDhcp = _optIp.Checked,
            Deep = _optDeep.Checked
        };

        /// <summary>
        /// Tag keeps the original RepairStep on the row, alongside the derived display text.
        /// </summary>
        private static CheckRowModel ToRow(RepairStep step)
        {
            return new CheckRowModel
            {
                Id = step.Id,
                Title = step.Title,
                Detail = DetailFor(step),
                Status = step.Status,
                StatusText = StatusTextFor(step.Status),
                Tag = step
            };
        }

        /// <summary>
        /// Pending steps show their Description; every other status, Skipped included, shows the
        /// step's Message.
        /// </summary>
        private static string DetailFor(RepairStep step)
        {
            switch (step.Status)
            {
                case CheckStatus.Pending:
                    return step.Description;
                case CheckStatus.Skipped:
                    return step.Message;
                default:
                    return step.Message;
            }
        }

        /// <summary>
        /// Any status not listed, including Pending, falls back to the pending label.
        /// </summary>
        private static string StatusTextFor(CheckStatus status)
        {
            switch (status)
            {
                case CheckStatus.Running: return "执行中";
                case CheckStatus.Ok: return "已完成";
                case CheckStatus.Error: return "失败";
                case CheckStatus.Skipped: return "已跳过";
                default: return "待处理";
            }
        }
    }
}
