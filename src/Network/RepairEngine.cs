/*
 * Runs the repair steps from RepairCatalog one after another and tallies the results into a
 * RepairSummary. A single network snapshot is collected first and shared by every step through one
 * RepairContext. Each step is reported to the progress callback as it becomes Running and again
 * when it finishes; pre-skipped steps are reported once. Cancellation marks the current step, then
 * propagates instead of returning a summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NetRescue.Services;

namespace NetRescue.Network
{
    /// <summary>一键修复的执行引擎：按顺序执行每一步并返回汇总。</summary>
    internal sealed class RepairEngine
    {
        /// <summary>执行修复流程。</summary>
        /// <param name="options">修复选项</param>
        /// <param name="onlyStepId">仅执行指定步骤（单项重试时使用）</param>
        /// <param name="progress">进度回调，每完成一步回调一次</param>
        /// <param name="cancellationToken">取消令牌</param>
        public async Task<RepairSummary> RunAsync(
            RepairOptions options,
            string onlyStepId = null,
            IProgress<RepairStep> progress = null,
            CancellationToken cancellationToken = default)
        {
            // The catalog is built from the same options even for a single-step retry. A step that
            // those options gate off stays Skipped and is only counted as skipped.
            var steps = RepairCatalog.Create(options);
            if (onlyStepId != null)
            {
                steps = steps.Where(s => s.Id == onlyStepId).ToList();
                if (steps.Count == 0)
                {
                    // An unknown step id is returned as one failure before any network data is
                    // read.
                    return new RepairSummary { Failed = 1, FailedTitles = "未找到修复项：" + onlyStepId };
                }
            }

            NetworkSnapshot snapshot;
            try
            {
                // Collected once before the loop and never refreshed. Steps that read
                // context.Snapshot see the state from before earlier steps changed anything.
                snapshot = await NetworkInspector.CollectAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                LogService.Error("读取网络配置失败：" + ex.Message);
                return new RepairSummary { Failed = 1, FailedTitles = "无法读取网络配置" };
            }
            var context = new RepairContext { Snapshot = snapshot, Options = options };

            int succeeded = 0, failed = 0, skipped = 0;
            bool needsRestart = false;
            var failedTitles = new List<string>();

            LogService.Info("===== 开始网络急救 =====");
            foreach (RepairStep step in steps)
            {
                // Cancellation caught here, between steps, escapes without marking any step.
                cancellationToken.ThrowIfCancellationRequested();

                if (step.Status == CheckStatus.Skipped)
                {
                    skipped++;
                    if (progress != null)
                    {
                        progress.Report(step);
                    }
                    LogService.Info("跳过：" + step.Title + "（" + step.Message + "）");
                    continue;
                }

                step.Status = CheckStatus.Running;
                step.Message = "正在执行…";
                if (progress != null)
                {
                    progress.Report(step);
                }
                LogService.Info("执行：" + step.Title);

                try
                {
                    // A step whose Execute is null but whose status is not Skipped is turned into
                    // a failure instead of throwing.
                    StepOutcome outcome = step.Execute != null
                        ? await step.Execute(context, cancellationToken)
                        : new StepOutcome { Success = false, Message = "该修复项未实现。" };

                    ApplyOutcome(step, outcome);

                    if (outcome.Skipped)
                    {
                        skipped++;
                        LogService.Info("跳过：" + step.Title + "（" + outcome.Message + "）");
                    }
                    else if (outcome.Success)
                    {
                        succeeded++;
                        LogService.Success(step.Title + "：" + outcome.Message);
                    }
                    else
                    {
                        failed++;
                        failedTitles.Add(step.Title);
                        LogService.Error(step.Title + "：" + outcome.Message);
                    }

                    // Restart is required only when the step succeeded and either the outcome or
                    // the catalog entry asks for it. A skip also carries Success true, so a skip
                    // with either flag set counts as well.
                    if (outcome.Success && (outcome.NeedsRestart || step.NeedsRestart))
                    {
                        needsRestart = true;
                    }
                }
                catch (OperationCanceledException)
                {
                    // The interrupted step is shown as stopped and reported before the exception
                    // is rethrown. Counts gathered so far are not returned.
                    step.Status = CheckStatus.Skipped;
                    step.Message = "已被用户停止";
                    if (progress != null)
                    {
                        progress.Report(step);
                    }
                    throw;
                }
                catch (Exception ex)
                {
                    // Other exceptions count as a failure of this step only, and the loop moves on
                    // to the next step.
                    step.Status = CheckStatus.Error;
                    step.Message = "执行失败：" + ex.Message;
                    failed++;
                    failedTitles.Add(step.Title);
                    LogService.Error(step.Title + "：" + ex.Message);
                }

                if (progress != null)
                {
                    progress.Report(step);
                }
            }

            LogService.Info(string.Format("===== 急救结束：成功 {0}，失败 {1}，跳过 {2} =====", succeeded, failed, skipped));

            return new RepairSummary
            {
                Succeeded = succeeded,
                Failed = failed,
                Skipped = skipped,
                NeedsRestart = needsRestart,
                FailedTitles = failedTitles.Count > 0 ? string.Join("、", failedTitles) : null
            };
        }

        private static void ApplyOutcome(RepairStep step, StepOutcome outcome)
        {
            // Skipped takes precedence over Success, mirroring the counting order in the loop.
            step.Status = outcome.Skipped ? CheckStatus.Skipped : (outcome.Success ? CheckStatus.Ok : CheckStatus.Error);
            step.Message = outcome.Message;
        }
    }
}
