/*
 * Checks OnStart's event-log messages for complete and incomplete server settings, and checks that
 * a tick with incomplete settings starts no sync while a later tick, after the settings file is
 * rewritten, does.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace RennoLio.Tests
{
    [Collection("service")]
    public class StartTests
    {
        [Fact]
        public void OnStartReportsWhetherTheServerSettingsAreComplete()
        {
            Host.Start(Host.WinsXml("rennolio"));
            Assert.Equal(new[] { "Service Started", "Basic Requirement Process is finished" }, Host.Log());
            Host.Start(Host.WinsXml(""));
            Assert.Equal(new[] { "Service Started", "Server Setting Problem" }, Host.Log());
        }

        [Fact]
        public void ATickWithIncompleteSettingsLeavesLaterTicksToSync()
        {
            // The settings name a property database, whose empty master table gives a pass with
            // nothing to fetch.
            string winsXml = Host.WinsXml("");
            Host service = Host.Start(winsXml);
            service.Tick();
            Assert.DoesNotContain("Sync Started", Host.Log());
            // Overwrites the same wins.xml the service was started with, so only the file's
            // content changes between the two ticks.
            File.Copy(Host.WinsXml("rennolio", "HOTELSTH"), winsXml, true);
            service.Tick();
            Assert.Equal(2, Host.Log().Count(l => l == "Sync Started"));
        }
    }
}
