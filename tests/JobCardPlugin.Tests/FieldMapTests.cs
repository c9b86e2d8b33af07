/*
 * Tests of JobCardFieldMap: which stage moves are allowed, how a status resolves to its role and
 * work-order code, which stage comes next, what a stage demands before a job enters it, and how
 * asset keys, file-name segments, QR codes and timestamps are formed.
 */
using System;
using System.Collections.Generic;
using JobCardPlugin.Data;
using Xunit;

namespace JobCardPlugin.Tests
{
    /// <summary>
    /// Checks the static rules in JobCardFieldMap. CanTransition decides stage moves from built-in
    /// keys, or, when a stage list is given, from each stage's system role and enabled flag, with
    /// an administrator override. ResolveSystemRole and ToWorkOrderStatusCode map a status through
    /// the list first and fall back to built-in keys, GetNextStage walks stages in order, and
    /// EvaluateStageGuards reports the first unmet requirement. The last case covers the text
    /// helpers for asset keys, file-name segments, QR codes and timestamps.
    /// </summary>
    public class FieldMapTests
    {
        private static List<JobCardWorkflowStage> Stages()
        {
            var stages = JobCardConfigService.CreateDefaultWorkflowStages("simple");
            // Adds a disabled second Delivered-role stage and an enabled stage with the unknown
            // role Paused, so lookups can be checked against both.
            stages.Add(new JobCardWorkflowStage { Key = "Handover", Label = "Handed Over", SystemRole = "Delivered", Order = 6, Enabled = false });
            stages.Add(new JobCardWorkflowStage { Key = "Odd", Label = "Odd", SystemRole = "Paused", Order = 7 });
            return stages;
        }

        [Fact]
        public void BuiltInTransitionsLockOnlyDeliveredAndCancelled()
        {
            Assert.True(JobCardFieldMap.CanTransition(null, "Ready"));
            Assert.True(JobCardFieldMap.CanTransition("Ready", "Intake"));
            // Staying on Delivered is allowed even with different case and spaces; only leaving
            // Delivered or Cancelled is refused.
            Assert.True(JobCardFieldMap.CanTransition("delivered", " Delivered "));
            Assert.False(JobCardFieldMap.CanTransition("Delivered", "Ready"));
            Assert.False(JobCardFieldMap.CanTransition("Cancelled", "Intake"));
            // A target outside the built-in stages is refused.
            Assert.False(JobCardFieldMap.CanTransition("Intake", "Paused"));
        }

        [Fact]
        public void StagedTransitionsFollowRolesEnabledStagesAndAdministrators()
        {
            var stages = Stages();
            // Renaming Delivered's key to Collected shows that the lock follows the Delivered
            // role, not the key.
            stages.Find(s => s.Key == "Delivered").Key = "Collected";

            Assert.True(JobCardFieldMap.CanTransition("", "InProgress", stages));
            Assert.True(JobCardFieldMap.CanTransition("Ready", "intake", stages));
            Assert.False(JobCardFieldMap.CanTransition("Collected", "Ready", stages));
            // An administrator may leave a locked stage.
            Assert.True(JobCardFieldMap.CanTransition("Collected", "Ready", stages, isAdministrator: true));
            // A disabled stage cannot be entered, even though its role is Delivered.
            Assert.False(JobCardFieldMap.CanTransition("Ready", "Handover", stages));
            // Diagnosing is not in the simple list, so it cannot be entered.
            Assert.False(JobCardFieldMap.CanTransition("Ready", "Diagnosing", stages));
        }

        [Fact]
        public void SystemRoleComesFromTheStageOrElseFromTheBuiltInKey()
        {
            var stages = Stages();

            // A disabled stage still gives its role; the key is matched trimmed and without regard
            // to case.
            Assert.Equal("Delivered", JobCardFieldMap.ResolveSystemRole(" handover ", stages));
            // A stage with an unknown role resolves to Active, as does a null status.
            Assert.Equal("Active", JobCardFieldMap.ResolveSystemRole("Odd", stages));
            Assert.Equal("Approval", JobCardFieldMap.ResolveSystemRole("AwaitingApproval", null));
            // A key absent from the list, or a null list, falls back to the built-in key's role.
            Assert.Equal("Outsourced", JobCardFieldMap.ResolveSystemRole("outsourced", stages));
            Assert.Equal("Active", JobCardFieldMap.ResolveSystemRole(null, stages));
            Assert.True(JobCardFieldMap.IsValidSystemRole(" ready "));
            Assert.False(JobCardFieldMap.IsValidSystemRole("Paused"));
        }

        [Fact]
        public void WorkOrderStatusCodesFollowDeliveredAndCancelled()
        {
            var stages = Stages();

            // The code is 2 for a Delivered role, 3 for a Cancelled role and 1 otherwise, so the
            // disabled Handover stage still gives 2.
            Assert.Equal(2, JobCardFieldMap.ToWorkOrderStatusCode("Handover", stages));
            Assert.Equal(3, JobCardFieldMap.ToWorkOrderStatusCode("Cancelled", stages));
            Assert.Equal(1, JobCardFieldMap.ToWorkOrderStatusCode("Ready", stages));
            Assert.Equal(2, JobCardFieldMap.ToWorkOrderStatusCode("delivered"));
            Assert.Equal(3, JobCardFieldMap.ToWorkOrderStatusCode("CANCELLED"));
            // Without a stage list, Handover is unknown and gets 1.
            Assert.Equal(1, JobCardFieldMap.ToWorkOrderStatusCode("Handover"));
        }

        [Fact]
        public void NextStageSkipsCancellationAndEndsAtTheTerminalStage()
        {
            var stages = JobCardConfigService.CreateDefaultWorkflowStages("simple");

            Assert.Equal("InProgress", JobCardFieldMap.GetNextStage("Intake", stages).Key);
            Assert.Equal("Delivered", JobCardFieldMap.GetNextStage("Ready", stages).Key);
            Assert.Null(JobCardFieldMap.GetNextStage("Delivered", stages));
            // From Cancelled, and from a null status, the next stage is the first one, Intake.
            Assert.Equal("Intake", JobCardFieldMap.GetNextStage("Cancelled", stages).Key);
            Assert.Equal("Intake", JobCardFieldMap.GetNextStage(null, stages).Key);
            Assert.Null(JobCardFieldMap.GetNextStage("Intake", null));

            stages.Find(s => s.Key == "Delivered").Order = 2;
            // Delivered stays terminal after being moved to order 2: it still has no next stage.
            Assert.Null(JobCardFieldMap.GetNextStage("Delivered", stages));
        }

        [Fact]
        public void StageGuardsReportTheFirstUnmetRequirement()
        {
            var stage = new JobCardWorkflowStage { Label = "QC", RequireTechnician = true, RequirePhoto = true, RequireApproval = true, RequireChecklist = true };

            // Guards are checked in the order technician, photo, approval, checklist; zero in the
            // first count means no technician and zero in the second means no photo.
            Assert.Contains("technician", JobCardFieldMap.EvaluateStageGuards(stage, 0, 0, false, false));
            Assert.Contains("photo", JobCardFieldMap.EvaluateStageGuards(stage, 5, 0, false, false));
            Assert.Contains("approval", JobCardFieldMap.EvaluateStageGuards(stage, 5, 1, false, false));
            Assert.Contains("checklist", JobCardFieldMap.EvaluateStageGuards(stage, 5, 1, true, false));
            // Null means every guard is met, and a null stage has no guards.
            Assert.Null(JobCardFieldMap.EvaluateStageGuards(stage, 5, 1, true, true));
            Assert.Null(JobCardFieldMap.EvaluateStageGuards(null, 0, 0, false, false));
        }

        [Fact]
        public void KeysSegmentsCodesAndTimestampsAreNormalised()
        {
            // Asset keys keep only letters and digits, upper-cased; blank input gives an empty
            // string.
            Assert.Equal("AB12CD", JobCardFieldMap.NormalizeAssetKey(" ab-12_c d "));
            Assert.Equal(string.Empty, JobCardFieldMap.NormalizeAssetKey("  "));
            Assert.Equal("a_b_c", JobCardFieldMap.SanitizePathSegment("a/b:c"));
            Assert.Equal("a_b", JobCardFieldMap.SanitizePathSegment(@"a\b"));
            // Slashes, backslashes and colons become underscores, and a segment of only dots, or
            // null, becomes UNKNOWN.
            Assert.Equal("UNKNOWN", JobCardFieldMap.SanitizePathSegment(".."));
            Assert.Equal("UNKNOWN", JobCardFieldMap.SanitizePathSegment(null));
            Assert.Equal("JC-42", JobCardFieldMap.FormatJobQrCode(" 42 "));
            // A JC- prefix is added only when missing, and an existing prefix in any case is left
            // as written.
            Assert.Equal("jc-42", JobCardFieldMap.FormatJobQrCode("jc-42"));
            Assert.Equal(string.Empty, JobCardFieldMap.FormatJobQrCode(""));
            // Timestamps stop at the minute, so 09:07:59 gives 0907.
            Assert.Equal("202603050907", JobCardFieldMap.FormatTimestamp(new DateTime(2026, 3, 5, 9, 7, 59)));
            Assert.Equal("20260305", JobCardFieldMap.FormatDateKey(new DateTime(2026, 3, 5, 9, 7, 59)));
        }
    }
}
