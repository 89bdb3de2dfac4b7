using Xunit;

namespace RalteVio.Launcher.Tests
{
    public class SemVerTests
    {
        [Fact]
        public void OrdersBySemanticPrecedence()
        {
            Assert.True(SemVer.Compare("1.10.0", "1.9.0") > 0);
            Assert.True(SemVer.Compare("1.3.0-beta", "1.3.0") < 0);
        }
    }
}
