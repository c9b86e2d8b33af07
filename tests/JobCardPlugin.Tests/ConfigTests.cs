/*
 * Tests of JobCardConfigService: saving and loading the job-card setup file that sits next to the
 * company database.
 */
using System.IO;
using System.Linq;
using JobCardPlugin.Data;
using Xunit;

namespace JobCardPlugin.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SavedPresetLoadsBackFromBesideTheCompanyDatabase()
        {
            string dir = Directory.CreateTempSubdirectory("jobcard").FullName;
            string connection = "Data Source=" + Path.Combine(dir, "company.db");
            var config = JobCardConfigService.CreatePreset("appliance");

            JobCardConfigService.Save(connection, config);
            var loaded = JobCardConfigService.Load(connection);

            Assert.True(File.Exists(Path.Combine(dir, JobCardConfigService.ConfigFileName)));
            Assert.Equal("appliance", loaded.ActivePreset);
            Assert.Equal(2, loaded.WorkflowVersion);
            Assert.Equal(config.WorkflowStages.Select(s => s.Key), loaded.WorkflowStages.Select(s => s.Key));
            Assert.False(loaded.WorkflowStages.Single(s => s.Key == "Outsourced").Enabled);
        }
    }
}
