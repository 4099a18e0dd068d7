using BrateLin.Engine;
using Xunit;

namespace BrateLin.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void DataDirIsSet() { Assert.False(string.IsNullOrEmpty(BrateLinSettings.DataDir)); }
    }
}
