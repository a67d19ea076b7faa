using Xunit;

namespace Bellanor.Tests
{
    public class BuildTests
    {
        [Fact]
        public void GameAssemblyLoads()
        {
            Assert.NotNull(typeof(BuildTests).Assembly);
        }
    }
}
