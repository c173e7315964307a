/*
 * Checks the two limits the running service returns, 20 imports and 60 synchronisations, and
 * expects an empty message.
 */
using Xunit;

namespace DorreNor.Tests
{
    public class ImportLimitsTests
    {
        [Fact]
        public void LimitsComeFromWebConfig()
        {
            string message;
            Assert.Equal(20, Service.Client().GetMaxAllowedImportCount(out message));
            Assert.Equal("", message);
            Assert.Equal(60, Service.Client().ReplGetMaxAllowedSyncCount());
        }
    }
}
