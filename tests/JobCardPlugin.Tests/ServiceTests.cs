/*
 * Tests of JobCardService, the MEF entry point: the requests it raises to the host and the
 * commands the tray sends it.
 */
using System.Collections.Generic;
using InventoryPlusPlugIn;
using Xunit;

namespace JobCardPlugin.Tests
{
    public class ServiceTests
    {
        private static List<PluginEventArgs> Capture(JobCardService service)
        {
            var raised = new List<PluginEventArgs>();
            service.RaisePluginEvent += (s, e) => raised.Add(e);
            return raised;
        }

        [Fact]
        public void OpenHubCommandAsksTheHostToShowThePlugin()
        {
            var service = new JobCardService();
            var raised = Capture(service);

            service.Func(new PluginCommand<string>("OpenHub"));

            var request = Assert.Single(raised);
            Assert.Equal(PluginType.JobCard, request.pluginType);
            Assert.Equal("OpenHub", ((dynamic)request.param).Action);
        }
    }
}
