using System.Collections.Generic;
using Xunit;

namespace Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void NoCommandPrintsUsage()
        {
            string output;
            Assert.Equal(0u, TestEnv.Run(out output));
            Assert.Contains("Command is one of the following", output);
        }
    }
}
