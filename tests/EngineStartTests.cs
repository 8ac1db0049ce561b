/*
 * Checks that starting the engine with no job id prints only the missing-argument message.
 */
using Xunit;

namespace Tests
{
    public class EngineStartTests
    {
        [Fact]
        public void WithoutJobIdPrintsMissingArgumentAndEnds()
        {
            Assert.Equal("JobId argument is missing.", Engine.Run(null, null).Trim());
        }
    }
}
