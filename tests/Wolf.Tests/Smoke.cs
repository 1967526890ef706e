using Xunit;

namespace Wolf.Tests
{
    public class Smoke
    {
        [Fact]
        public void Runs() => Assert.True(true);
    }
}
