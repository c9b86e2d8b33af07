/*
 * Tests of the stage deadline check and the stage analytics in JobCardStatusAuditService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JobCardPlugin.Data;
using Xunit;

namespace JobCardPlugin.Tests
{
    /// <summary>
    /// Checks two static calculations in JobCardStatusAuditService, using fixed times counted from
    /// one midnight held in Day. EvaluateStageSla grades how long a job has sat in one stage
    /// against that stage's hour target. ComputeStageAnalytics replays each job's recorded stage
    /// moves up to a given moment and builds per-stage rows, totals and a bottleneck. The analytics
    /// case takes JobCardConfigService's simple default stages and builds its history with Move, so
    /// every expected figure can be worked out by hand from the hours given.
    /// </summary>
    public class AnalyticsTests
    {
        private static readonly DateTime Day = new DateTime(2026, 3, 2);

        [Fact]
        public void StageSlaGradesTheTimeSpentAgainstTheTarget()
        {
            var stage = new JobCardWorkflowStage { Label = "Repair", SlaHours = 10, WarnAtPercent = 100 };

            var calm = JobCardStatusAuditService.EvaluateStageSla(stage, Day, Day.AddHours(5));
            // At 8.6 of 10 hours the expected badge shows the elapsed time rounded to whole hours,
            // 9h, beside the 10h target.
            var warning = JobCardStatusAuditService.EvaluateStageSla(stage, Day, Day.AddHours(8.6));
            var breached = JobCardStatusAuditService.EvaluateStageSla(stage, Day, Day.AddHours(10));
            // Past a 24-hour target the badge counts whole days: 50 hours / 24 ≈ 2.08, shown as
            // Stuck 2d.
            var days = JobCardStatusAuditService.EvaluateStageSla(new JobCardWorkflowStage { SlaHours = 24 }, Day, Day.AddHours(50));

            Assert.Equal(("none", "", 5d), (calm.Level, calm.BadgeText, calm.HoursInStage));
            Assert.Equal(("warning", "9h / 10h"), (warning.Level, warning.BadgeText));
            Assert.Equal(("breached", "Stuck 10h"), (breached.Level, breached.BadgeText));
            Assert.Equal(("breached", "Stuck 2d"), (days.Level, days.BadgeText));
            // A start later than the end must give zero hours in the stage, never a negative span.
            Assert.Equal(0d, JobCardStatusAuditService.EvaluateStageSla(stage, Day.AddHours(1), Day).HoursInStage);
        }

        [Fact]
        public void StagesWithoutATargetOrTerminalStagesHaveNoSla()
        {
            // Even after nine days, a zero target and a Delivered stage must both give no level
            // and a null SlaHours, and so must a null stage.
            var noTarget = JobCardStatusAuditService.EvaluateStageSla(new JobCardWorkflowStage { SlaHours = 0 }, Day, Day.AddDays(9));
            var delivered = JobCardStatusAuditService.EvaluateStageSla(new JobCardWorkflowStage { SlaHours = 1, SystemRole = "Delivered" }, Day, Day.AddDays(9));

            Assert.Equal(("none", (int?)null), (noTarget.Level, noTarget.SlaHours));
            Assert.Equal(("none", (int?)null), (delivered.Level, delivered.SlaHours));
            Assert.Equal("none", JobCardStatusAuditService.EvaluateStageSla(null, Day, Day).Level);
        }

        /// <summary>
        /// Builds one audit move for a job at Day plus the given hour; an empty from key marks the
        /// job's first entry.
        /// </summary>
        private static JobCardStatusAuditEntry Move(string jobNo, string from, string to, int hour) =>
            new JobCardStatusAuditEntry { JobNo = jobNo, FromKey = from, ToKey = to, ChangedAt = Day.AddHours(hour) };

        [Fact]
        public void StageAnalyticsReplayEachJobsHistory()
        {
            var stages = JobCardConfigService.CreateDefaultWorkflowStages("simple");
            // Gives InProgress a 2-hour target, so A's 4-hour stint there counts as a breach.
            stages.Single(s => s.Key == "InProgress").SlaHours = 2;
            var jobs = new List<JobCardAnalyticsJobInput>
            {
                new JobCardAnalyticsJobInput { JobNo = "A", CreatedAt = Day.AddHours(8), CurrentStatus = "Delivered", DueDate = Day, FinishedAt = Day.AddHours(16) },
                new JobCardAnalyticsJobInput { JobNo = "B", CreatedAt = Day.AddHours(8), CurrentStatus = "Cancelled" },
                new JobCardAnalyticsJobInput { JobNo = "C", CreatedAt = Day.AddHours(8), CurrentStatus = "Legacy" },
                new JobCardAnalyticsJobInput { JobNo = "D", CreatedAt = Day.AddHours(8), CurrentStatus = "Delivered", DueDate = Day, FinishedAt = Day.AddHours(34) }
            };
            // The moves are out of time order on purpose, A's delivery is filed under lowercase
            // "a", and Z belongs to no listed job; the totals still count only the four jobs
            // given.
            var entries = new[]
            {
                Move("A", "InProgress", "Ready", 15), Move("A", "", "Intake", 8), Move("A", "Intake", "InProgress", 9),
                Move("A", "InProgress", "Intake", 10), Move("A", "Intake", "InProgress", 11), Move("a", "Ready", "Delivered", 16),
                Move("B", "Intake", "Cancelled", 12), Move("Z", "Intake", "Ready", 9)
            };

            var result = JobCardStatusAuditService.ComputeStageAnalytics(jobs, entries, stages, Day.AddHours(20));
            var rows = result.Stages.ToDictionary(s => s.StageKey);

            // A and D delivered and B cancelled; A's single move from InProgress back to Intake is
            // the only rework.
            Assert.Equal((4, 2, 1, 1), (result.TotalJobs, result.DeliveredJobs, result.CancelledJobs, result.ReworkMoves));
            // Intake to Ready is A's 8→15, so 7 hours. To delivery is A's 8 hours (8→16) and D's
            // 26 hours (8→34), averaging 17. A finishes on its due day and D the day after, giving
            // 50 percent on time.
            Assert.Equal((7d, 17d, 50d), (result.AvgIntakeToReadyHours, result.AvgIntakeToDeliveredHours, result.OnTimeDeliveryPercent));
            Assert.Equal(new[] { "Intake", "InProgress", "Ready", "Delivered", "Cancelled", "Other" }, result.Stages.Select(s => s.StageKey));
            // Intake stints are A's 8→9 and 10→11 and B's 8→12, i.e. 1, 1 and 4 hours: average 2,
            // median 1, reached by A and B.
            Assert.Equal((2, 2d, 1d, 1, 1), (rows["Intake"].JobsReached, rows["Intake"].AvgHours, rows["Intake"].MedianHours, rows["Intake"].ReworkBackCount, rows["Intake"].CancelledAtStageCount));
            // A's two InProgress stints of 1 and 4 hours average 2.5, and the 4-hour one exceeds
            // the 2-hour target.
            Assert.Equal((1, 2.5d, 1), (rows["InProgress"].JobsReached, rows["InProgress"].AvgHours, rows["InProgress"].SlaBreachCount));
            Assert.Equal((2, 2, 0d), (rows["Delivered"].JobsReached, rows["Delivered"].CurrentlyInStage, rows["Delivered"].AvgHours));
            // C's unknown status "Legacy" falls into the Other row: from creation at 8 until the
            // moment asked, 20, it has sat 12 hours, the largest average, which makes it the
            // bottleneck.
            Assert.Equal(("Other / Legacy", 12d, 1), (rows["Other"].StageLabel, rows["Other"].AvgHours, rows["Other"].JobsReached));
            Assert.Equal(("Other / Legacy", 12d), (result.BottleneckStageLabel, result.BottleneckAvgHours));
        }

        [Fact]
        public void StageAnalyticsOfNoJobsHoldOnlyTheCount()
        {
            // Null job and move lists give a zero count, no stage rows and a dash for the
            // bottleneck label.
            var result = JobCardStatusAuditService.ComputeStageAnalytics(null, null, JobCardConfigService.CreateDefaultWorkflowStages("auto"), Day);

            Assert.Equal(0, result.TotalJobs);
            Assert.Empty(result.Stages);
            Assert.Equal("—", result.BottleneckStageLabel);
        }
    }
}
