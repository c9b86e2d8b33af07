/*
 * Tests of JobCardConfigService: where the setup file lives, saving and loading it, the trade
 * presets and the workflow stage rules that every save and import runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JobCardPlugin.Data;
using Xunit;

namespace JobCardPlugin.Tests
{
    /// <summary>
    /// Checks JobCardConfigService's setup file and its workflow stage rules. The file lives beside
    /// the company database, and ResolveConfigDirectory finds that directory from a plain path, a
    /// Data Source connection string, a quoted path or a file URI. Save and Load round-trip a
    /// preset; Save refuses stages that ValidateWorkflowStages rejects, and Load refuses files with
    /// a bad version or no stages. The Theory feeds one broken change per case into the simple
    /// default stages and expects the named reason, while GenerateStageKey is checked for cleaning,
    /// capping and uniqueness.
    /// </summary>
    public class ConfigTests
    {
        [Fact]
        public void SavedPresetLoadsBackFromBesideTheCompanyDatabase()
        {
            string dbPath = TestDb.Create();
            string connection = "Data Source=" + dbPath;
            var config = JobCardConfigService.CreatePreset("appliance");

            // Save takes a connection string here, not a path, and still writes the file next to
            // the database it names.
            JobCardConfigService.Save(connection, config);
            var loaded = JobCardConfigService.Load(connection);

            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(dbPath), JobCardConfigService.ConfigFileName)));
            Assert.Equal("appliance", loaded.ActivePreset);
            // The loaded version is expected to be 2.
            Assert.Equal(2, loaded.WorkflowVersion);
            Assert.Equal(config.WorkflowStages.Select(s => s.Key), loaded.WorkflowStages.Select(s => s.Key));
            // A stage the appliance preset leaves disabled stays disabled after the round trip.
            Assert.False(loaded.WorkflowStages.Single(s => s.Key == "Outsourced").Enabled);
            Assert.Equal(config.Bays, loaded.Bays);
        }

        [Fact]
        public void LoadWithoutAFileGivesTheAutoPresetAndRejectsBrokenFiles()
        {
            string dir = Directory.CreateTempSubdirectory("jobcard").FullName;
            string dbPath = Path.Combine(dir, "company.db");
            // Without a setup file, Load returns the auto preset and writes no file.
            Assert.Equal("auto", JobCardConfigService.Load(dbPath).ActivePreset);
            Assert.False(File.Exists(Path.Combine(dir, JobCardConfigService.ConfigFileName)));

            // A Version of 0 makes Load throw InvalidDataException rather than fall back to a
            // preset.
            File.WriteAllText(Path.Combine(dir, JobCardConfigService.ConfigFileName), "{\"Version\":0,\"WorkflowStages\":[{\"Key\":\"A\"}]}");
            Assert.Throws<InvalidDataException>(() => JobCardConfigService.Load(dbPath));
            // Version 1 with an empty stage list is refused the same way.
            File.WriteAllText(Path.Combine(dir, JobCardConfigService.ConfigFileName), "{\"Version\":1,\"WorkflowStages\":[]}");
            Assert.Throws<InvalidDataException>(() => JobCardConfigService.Load(dbPath));
        }

        [Fact]
        public void SaveRefusesInvalidStagesAndKeepsTheWorkflowVersion()
        {
            string dir = Directory.CreateTempSubdirectory("jobcard").FullName;
            var config = JobCardConfigService.CreatePreset("simple");
            config.WorkflowVersion = 3;
            config.WorkflowStages.RemoveAll(s => s.SystemRole == "Cancelled");

            // Without an enabled Cancelled stage, Save throws, and the message names the missing
            // role.
            var ex = Assert.Throws<InvalidOperationException>(() => JobCardConfigService.Save(Path.Combine(dir, "company.db"), config));
            Assert.Contains("'Cancelled'", ex.Message);
            // A refused save leaves the caller's WorkflowVersion untouched and writes no file.
            Assert.Equal(3, config.WorkflowVersion);
            Assert.False(File.Exists(Path.Combine(dir, JobCardConfigService.ConfigFileName)));
        }

        [Fact]
        public void ConfigDirectoryComesFromPathsConnectionStringsAndUris()
        {
            string dir = Directory.CreateTempSubdirectory("jobcard").FullName;
            string db = Path.Combine(dir, "company.db");
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            Assert.Equal(dir, JobCardConfigService.ResolveConfigDirectory("Data Source=" + db));
            Assert.Equal(dir, JobCardConfigService.ResolveConfigDirectory("\"" + db + "\""));
            Assert.Equal(dir, JobCardConfigService.ResolveConfigDirectory(new Uri(db).AbsoluteUri));
            Assert.Equal(dir, JobCardConfigService.ResolveConfigDirectory(dir));
            // A blank string, or a connection string with no data source, resolves to the
            // application's base directory.
            Assert.Equal(baseDir, JobCardConfigService.ResolveConfigDirectory("  "));
            Assert.Equal(baseDir, JobCardConfigService.ResolveConfigDirectory("Mode=ReadOnly"));
            Assert.Equal(Path.Combine(dir, JobCardConfigService.ConfigFileName), JobCardConfigService.GetConfigFilePath(db));
        }

        [Fact]
        public void EveryPresetStartsWithAValidWorkflowAndUnknownIdsGiveAuto()
        {
            foreach (var id in new[] { "auto", "electronics", "appliance", "tailoring", "simple" })
            {
                var preset = JobCardConfigService.CreatePreset(id);
                Assert.Equal(id, preset.ActivePreset);
                Assert.True(JobCardConfigService.ValidateWorkflowStages(preset.WorkflowStages, out string error), id + ": " + error);
            }
            // Preset ids are trimmed and matched without regard to case; unknown and null ids give
            // auto.
            Assert.Equal("auto", JobCardConfigService.CreatePreset(" Garage ").ActivePreset);
            Assert.Equal("auto", JobCardConfigService.CreatePreset(null).ActivePreset);
            Assert.Equal("electronics", JobCardConfigService.CreatePreset(" ELECTRONICS ").ActivePreset);
        }

        /// <summary>
        /// Each case applies one change to the five simple default stages, whose first stage has
        /// the Initial role and whose last is Cancelled, plus the fragment the error must contain.
        /// </summary>
        public static IEnumerable<object[]> BrokenWorkflows()
        {
            yield return Case("no stages", s => s.Clear(), "At least one workflow stage");
            yield return Case("null entry", s => s.Add(null), "empty stage entry");
            yield return Case("blank key", s => s[1].Key = " ", "internal key");
            // Keys are trimmed and compared without regard to case, so " intake " clashes with
            // Intake and is reported as intake.
            yield return Case("duplicate key", s => s[1].Key = " intake ", "Duplicate stage key 'intake'");
            // 31 characters is one over the 30-character label limit.
            yield return Case("long label", s => s[1].Label = new string('x', 31), "between 1 and 30");
            yield return Case("bad role", s => s[1].SystemRole = "Paused", "invalid system role 'Paused'");
            yield return Case("sensitive template", s => s[1].NotifyTemplate = "Your code is {PIN}", "sensitive security placeholders");
            // Enabled labels clash without regard to case, and the message quotes the existing
            // label Ready.
            yield return Case("duplicate label", s => s[1].Label = "ready", "Duplicate enabled stage name 'Ready'");
            // Eleven extra stages plus the five defaults make 16, one over the maximum of 15.
            yield return Case("too many", s => s.InsertRange(1, Enumerable.Range(0, 11).Select(i => new JobCardWorkflowStage { Key = "S" + i, Label = "Step " + i })), "maximum of 15");
            yield return Case("no initial", s => s[0].SystemRole = "Active", "'Initial'");
            yield return Case("two delivered", s => s[1].SystemRole = "Delivered", "'Delivered'");
            // Disabling the only Cancelled stage counts as having none, since roles are counted
            // among enabled stages.
            yield return Case("cancelled disabled", s => s.Last().Enabled = false, "'Cancelled'");
        }

        /// <summary>
        /// Packs a case name, the change to apply and the expected message fragment into the object
        /// array MemberData needs.
        /// </summary>
        private static object[] Case(string name, Action<List<JobCardWorkflowStage>> breakIt, string message) => new object[] { name, breakIt, message };

        [Theory]
        [MemberData(nameof(BrokenWorkflows))]
        public void InvalidWorkflowsAreRefusedWithTheirReason(string name, Action<List<JobCardWorkflowStage>> breakIt, string message)
        {
            // A fresh list for each case keeps one change from leaking into the next.
            var stages = JobCardConfigService.CreateDefaultWorkflowStages("simple");
            breakIt(stages);

            Assert.False(JobCardConfigService.ValidateWorkflowStages(stages, out string error), name);
            Assert.Contains(message, error);
        }

        [Fact]
        public void DisabledStagesMayRepeatLabelsAndRoles()
        {
            var stages = JobCardConfigService.CreateDefaultWorkflowStages("simple");
            // A disabled stage may reuse the Initial role and the label Received without failing
            // validation.
            stages.Add(new JobCardWorkflowStage { Key = "OldIntake", Label = "Received", SystemRole = "Initial", Enabled = false });

            Assert.True(JobCardConfigService.ValidateWorkflowStages(stages, out _));
        }

        [Fact]
        public void GeneratedStageKeysAreCleanedCappedAndUnique()
        {
            var stages = new List<JobCardWorkflowStage>
            {
                new JobCardWorkflowStage { Key = "qualitycheck" },
                new JobCardWorkflowStage { Key = " QualityCheck2 " },
                null
            };

            // "Quality Check!" is stripped to QualityCheck; that key and QualityCheck2 are taken,
            // matched trimmed and case-insensitively, and the null entry is skipped, so the next
            // free key is QualityCheck3.
            Assert.Equal("QualityCheck3", JobCardConfigService.GenerateStageKey("Quality Check!", stages));
            // A name with no usable characters falls back to CustomStage.
            Assert.Equal("CustomStage", JobCardConfigService.GenerateStageKey("!!!", null));
            // Thirty letters are cut to a 24-character key.
            Assert.Equal(new string('A', 24), JobCardConfigService.GenerateStageKey(new string('A', 30), stages));
        }
    }
}
