using System;
using System.Diagnostics;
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
            Assert.Contains("Basic Requirement Process is finished", Host.Start(Host.WinsXml("sa", "pw")));
            Assert.Contains("Server Setting Problem", Host.Start(Host.WinsXml("sa", "")));
        }
    }
}
