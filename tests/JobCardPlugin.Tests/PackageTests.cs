/*
 * Tests of the settings-package and workflow-template export and import in JobCardConfigService:
 * what an export leaves out, what an import accepts, and which open-job stages it no longer
 * covers.
 */
using System.Linq;
using JobCardPlugin.Data;
using Newtonsoft.Json;
using Xunit;

namespace JobCardPlugin.Tests
{
    /// <summary>
    /// Checks JobCardConfigService's export and import of whole settings packages and of workflow
    /// templates, which pass through JSON text as a file would. An export leaves out user roles and
    /// names itself after the preset when no name is given. An import parses, checks the schema
    /// version and the stage rules, and reports which open-job stage keys no enabled imported stage
    /// covers.
    /// </summary>
    public class PackageTests
    {
        /// <summary>
        /// Holds a case and space variant of Diagnosing and a blank key, so the unmatched list must
        /// come out de-duplicated and free of blanks.
        /// </summary>
        private static readonly string[] OpenJobKeys = { "Diagnosing", " diagnosing ", "InProgress", "Hold", "" };

        [Fact]
        public void SettingsPackageRoundTripsWithoutUserRoles()
        {
            var config = JobCardConfigService.CreatePreset("simple");
            config.UserRoles["alice"] = "Admin";

            // A blank name yields a package name built from the preset id.
            var package = JobCardConfigService.ExportSettingsPackage(config, "  ");
            string json = JsonConvert.SerializeObject(package);

            Assert.Equal("simple Settings", package.PackageName);
            Assert.Empty(package.Settings.UserRoles);
            // The export drops user roles from its copy without touching the source configuration.
            Assert.Equal("Admin", config.UserRoles["alice"]);
            Assert.True(JobCardConfigService.ValidateAndPrepareSettingsImport(json, OpenJobKeys, out var imported, out var unmatched, out string error), error);
            Assert.Equal(config.WorkflowStages.Count, imported.Settings.WorkflowStages.Count);
            // The simple preset has no Diagnosing or Hold stage, so those two open-job keys stay
            // unmatched while InProgress is covered.
            Assert.Equal(new[] { "Diagnosing", "Hold" }, unmatched);
        }

        [Fact]
        public void BrokenSettingsPackagesAreRefused()
        {
            var valid = JobCardConfigService.ExportSettingsPackage(JobCardConfigService.CreatePreset("auto"), "Garage");

            // Even on failure the unmatched list is empty rather than null.
            Assert.False(JobCardConfigService.ValidateAndPrepareSettingsImport("{ not json", null, out _, out var unmatched, out string error));
            Assert.StartsWith("Invalid settings file format", error);
            Assert.Empty(unmatched);
            Assert.False(JobCardConfigService.ValidateAndPrepareSettingsImport(" ", null, out _, out _, out error));
            Assert.Equal("Settings file is empty.", error);

            // Schema 2, and schema 1 with null Settings, are refused with the same message.
            valid.SchemaVersion = 2;
            Assert.False(JobCardConfigService.ValidateAndPrepareSettingsImport(JsonConvert.SerializeObject(valid), null, out _, out _, out error));
            Assert.Equal("Unsupported or invalid Job Card settings package.", error);
            Assert.False(JobCardConfigService.ValidateAndPrepareSettingsImport("{\"SchemaVersion\":1,\"Settings\":null}", null, out _, out _, out error));
            Assert.Equal("Unsupported or invalid Job Card settings package.", error);

            valid.SchemaVersion = 1;
            // A package that parses but breaks a stage rule fails with that rule's message.
            valid.Settings.WorkflowStages.RemoveAll(s => s.SystemRole == "Initial");
            Assert.False(JobCardConfigService.ValidateAndPrepareSettingsImport(JsonConvert.SerializeObject(valid), null, out _, out _, out error));
            Assert.Contains("'Initial'", error);
        }

        [Fact]
        public void WorkflowTemplateRoundTripsAndDisabledStagesDoNotCoverOpenJobs()
        {
            var config = JobCardConfigService.CreatePreset("appliance");
            config.WorkflowStages.Single(s => s.Key == "Diagnosing").Enabled = false;

            // A null template name yields one built from the preset id.
            var template = JobCardConfigService.ExportTemplate(config, null);
            string json = JsonConvert.SerializeObject(template);

            Assert.Equal("appliance Workflow", template.TemplateName);
            Assert.Equal("appliance", template.PresetId);
            Assert.True(JobCardConfigService.ValidateAndPrepareImport(json, OpenJobKeys, out var imported, out var unmatched, out string error), error);
            // All nine appliance stages are imported, including the disabled Diagnosing.
            Assert.Equal(9, imported.WorkflowStages.Count);
            // A disabled stage does not cover open jobs, so Diagnosing is unmatched alongside
            // Hold.
            Assert.Equal(new[] { "Diagnosing", "Hold" }, unmatched);
        }

        [Fact]
        public void BrokenWorkflowTemplatesAreRefused()
        {
            Assert.False(JobCardConfigService.ValidateAndPrepareImport("[", null, out _, out _, out string error));
            Assert.StartsWith("Invalid template file format", error);
            Assert.False(JobCardConfigService.ValidateAndPrepareImport("{\"SchemaVersion\":2}", null, out _, out _, out error));
            Assert.Equal("Unsupported or missing workflow template schema version.", error);
            Assert.False(JobCardConfigService.ValidateAndPrepareImport("{\"SchemaVersion\":1,\"WorkflowStages\":null}", null, out _, out _, out error));
            Assert.Equal("At least one workflow stage is required.", error);
        }
    }
}
