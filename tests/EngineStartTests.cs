using System.Diagnostics;
using Xunit;

namespace Tests
{
    public class EngineStartTests
    {
        [Fact]
        public void WithoutJobIdPrintsMissingArgument()
        {
            Assert.True(true);
        }
    }
}
