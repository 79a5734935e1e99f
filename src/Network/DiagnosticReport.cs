/*
 * Holds the results of one diagnosis and derives counts, an overall status and summary lines from
 * the items' statuses. Nothing is cached: each property recounts Items on every read, so edits to
 * items show up at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NetRescue.Network
{
    /// <summary>One diagnosis check: what it tests, its result and the repair step that fixes it.</summary>
    internal sealed class DiagnosticItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Hint { get; set; }
        public string FixId { get; set; }
        public string FixText { get; set; }
        public CheckStatus Status { get; set; }
        public string Detail { get; set; }

        public bool HasFix
        {
            // An empty FixId counts as no fix, the same as null.
            get { return !string.IsNullOrEmpty(FixId); }
        }
    }

    /// <summary>The result of one diagnosis run, with the network state it judged.</summary>
    internal sealed class DiagnosticReport
    {
        public List<DiagnosticItem> Items { get; set; } = new List<DiagnosticItem>();
        public NetworkSnapshot Snapshot { get; set; }
        public DateTime CheckedAt { get; set; }

        public int OkCount
        {
            get { return Items.Count(i => i.Status == CheckStatus.Ok); }
        }

        public int ErrorCount
        {
            get { return Items.Count(i => i.Status == CheckStatus.Error); }
        }

        public int WarningCount
        {
            get { return Items.Count(i => i.Status == CheckStatus.Warning); }
        }

        public CheckStatus Overall
        {
            // Any error outranks warnings. Items in other statuses count towards neither, so a
            // report made only of them is Ok.
            get { return ErrorCount > 0 ? CheckStatus.Error : WarningCount > 0 ? CheckStatus.Warning : CheckStatus.Ok; }
        }

        /// <summary>Short enough for the first-aid banner's single line.</summary>
        public string Headline
        {
            get
            {
                switch (Overall)
                {
                    case CheckStatus.Error: return "网络存在故障";
                    case CheckStatus.Warning: return "网络基本正常";
                    default: return "网络连接正常";
                }
            }
        }

        public string SummaryText
        {
            get
            {
                // All Ok gives one fixed sentence. Otherwise up to two lines, errors first and
                // then warnings, joined with the platform newline.
                if (Overall == CheckStatus.Ok)
                {
                    return "所有检测项均正常，可以正常上网。";
                }
                var lines = new List<string>();
                if (ErrorCount > 0)
                {
                    lines.Add(string.Format("发现 {0} 项异常：{1}", ErrorCount, TitlesOf(CheckStatus.Error)));
                }
                if (WarningCount > 0)
                {
                    lines.Add(string.Format("{0} 项需要注意：{1}", WarningCount, TitlesOf(CheckStatus.Warning)));
                }
                return string.Join(Environment.NewLine, lines);
            }
        }

        private string TitlesOf(CheckStatus status)
        {
            // Titles follow the order of Items and are joined with the 、 separator.
            return string.Join("、", Items.Where(i => i.Status == status).Select(i => i.Title));
        }
    }
}
