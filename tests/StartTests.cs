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
    }
}
