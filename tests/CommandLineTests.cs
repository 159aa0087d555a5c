using Xunit;

namespace Garletor.Tools.Chainer.Tests
{
    /// <summary>The command line, through Chainer.exe: its reports come as boxes at any UI level.</summary>
    public class CommandLineTests
    {
        [Fact]
        public void HelpIsShownAndExitsCleanly()
        {
            Machine.RunChainer(0, "-help -uilevel none", "OK");
        }

        [Theory]
        [InlineData("-uilevel none")]
        [InlineData("-task install -frobnicate -uilevel none")]
        [InlineData("-task install -uilevel sometimes")]
        public void BadLineExitsWithSyntaxError(string arguments)
        {
            Machine.RunChainer(1, arguments, "OK");
        }
    }
}
