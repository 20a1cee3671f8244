using ConsoleGetPLCData.CS;
using Xunit;

namespace ConsoleGetPLCData.Tests
{
    /// <summary>The datagram splitter that the collector's TCP server hands its received text to.</summary>
    public class DatagramResolverTests
    {
        [Fact]
        public void SplitsAtEveryEndTagAndKeepsTheRest()
        {
            string raw = "a##b####c##d";
            Assert.Equal(new[] { "a##", "b##", "##", "c##" }, new DatagramResolver("##").Resolve(ref raw));
            Assert.Equal("d", raw);
        }
    }
}
