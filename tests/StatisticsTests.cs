/*
 * Checks optional usage statistics. Sharing is off until chosen in the settings dialog, and the
 * choice is saved and shown ticked the next time. Each Start counts one start locally, and only
 * while sharing is on does it send the installation id and count to the test portal. Each test
 * first deletes the settings file so it begins from the defaults.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Torvino.BWICExchange;
using Xunit;

#pragma warning disable xUnit1031 // the dialogs need this test's own thread, so Start's task is waited for, not awaited

namespace BWICExchange.Tests
{
    public class StatisticsTests : TestBase
    {
        /// <summary>
        /// Finds the sharing check box by its exact caption.
        /// </summary>
        private static CheckBox Share(Form f) => Ui.All<CheckBox>(f).Single(c => c.Text == "Share installation and usage counts");

        [Fact]
        public void SharingChosenInDialogSendsIdAndStartsAtStart()
        {
            File.Delete(UsageStatistics.SettingsFile);
            var ui = Open(Sample("host.json"));
            bool shown = true, again = false;
            var steps = new Ui()
                .Then("Usage Statistics", f => { shown = Share(f).Checked; Ui.Click(f, "Privacy notice"); Share(f).Checked = true; Ui.Click(f, "OK"); })
                .Then("Privacy Notice", f => Ui.Click(f, "Close"));
            using (steps)
                Assert.Equal(Result.Succeeded, Run(new StatisticsSettingsCommand(), ui, out _));
            Assert.False(shown);
            // The second dialog handled, the privacy notice, must carry the statistics heading.
            Assert.Contains("OPTIONAL USAGE STATISTICS", steps.Texts[1]);

            // The choice is remembered: the dialog shows it ticked, and a start sends the id and count.
            using (new Ui().Then("Usage Statistics", f => { again = Share(f).Checked; Ui.Click(f, "Cancel"); }))
                Assert.Equal(Result.Cancelled, Run(new StatisticsSettingsCommand(), ui, out _));
            Assert.True(again);
            // Start returns a task, waited on here for up to 30 seconds while it sends.
            Assert.True(UsageStatistics.Start().Wait(30000));
            var id = UsageStatistics.Load().installationId;
            Assert.Equal(1, Portal.Usage[id]);
            UsageStatistics.Start().Wait(30000);
            // Each start while sharing raises the portal's count for this id by one.
            Assert.Equal(2, Portal.Usage[id]);
        }

        [Fact]
        public void StartCountsLocallyAndSendsNothingWhileSharingIsOff()
        {
            File.Delete(UsageStatistics.SettingsFile);
            // With sharing off, Start returns an already completed task because there is nothing
            // to send.
            Assert.True(UsageStatistics.Start().IsCompleted);
            Assert.True(UsageStatistics.Start().IsCompleted);
            var settings = UsageStatistics.Load();
            Assert.Equal(2, settings.starts);
            // While sharing is off, the id never reaches the portal.
            Assert.DoesNotContain(settings.installationId, Portal.Usage.Keys);
        }
    }
}
