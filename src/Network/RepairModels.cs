/*
 * Shared data for the repair flow. RepairOptions decides which steps run. Each RepairStep holds an
 * Execute delegate that takes a RepairContext (the snapshot plus the options) and returns a
 * StepOutcome. The engine totals the outcomes into a RepairSummary.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NetRescue.Network
{
    /// <summary>The first-aid check boxes; the startup switches map onto them one for one.</summary>
    internal sealed class RepairOptions
    {
        /// <summary>
        /// Only this box starts ticked, so Default runs DNS repair and leaves the other boxes off.
        /// </summary>
        public bool FixDns { get; set; } = true;
        public bool RestartAdapter { get; set; }
        public bool ResetIpToDhcp { get; set; }
        public bool Deep { get; set; }

        public static RepairOptions Default
        {
            // A new instance is built on every read, so changing the returned options never
            // changes later defaults.
            get { return new RepairOptions(); }
        }
    }

    internal sealed class RepairStep
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The tests show that a step the options leave out has a null Execute and a Skipped
        /// status.
        /// </summary>
        public Func<RepairContext, CancellationToken, Task<StepOutcome>> Execute { get; set; }
        public CheckStatus Status { get; set; } = CheckStatus.Pending;
        public string Message { get; set; }
        public bool Deep { get; set; }
        public bool NeedsRestart { get; set; }
    }

    internal sealed class RepairContext
    {
        public NetworkSnapshot Snapshot { get; set; }
        public RepairOptions Options { get; set; }
    }

    /// <summary>A skip sets Success as well, so Skipped is tested first.</summary>
    internal sealed class StepOutcome
    {
        public bool Success { get; set; }
        public bool Skipped { get; set; }
        public bool NeedsRestart { get; set; }
        public string Message { get; set; }
    }

    internal sealed class RepairSummary
    {
        public int Succeeded { get; set; }
        public int Failed { get; set; }
        public int Skipped { get; set; }
        public bool NeedsRestart { get; set; }
        /// <summary>
        /// This can hold a message rather than titles; an unknown step id yields "未找到修复项：" followed
        /// by the id.
        /// </summary>
        public string FailedTitles { get; set; }
    }
}
