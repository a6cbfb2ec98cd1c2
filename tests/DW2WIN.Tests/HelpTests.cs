using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DW2WIN.Tests
{
    public class HelpTests
    {
        [Fact]
        public void Probe()
        {
            Assert.Equal("1", "1");
        }
    }
}
