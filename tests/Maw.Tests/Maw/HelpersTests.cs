/*
 * Checks three shared helpers: VersionComparer's ordering, DistinctBy's first-wins filtering, and
 * CaptureConsoleAppOutput, which is run against real processes to cover normal output, a timeout
 * and a program that cannot start.
 */
using System;
using System.IO;
using System.Linq;
using MAWWEB.Utilities.Extensions;
using Maw.Common.Comparers;
using Maw.Common.Extensions;
using Xunit;

namespace Maw.Tests.MawLayer
{
    /// <summary>Version order, DistinctBy and running a console program.</summary>
    public class HelpersTests
    {
        [Theory]
        [InlineData("1.2", "1.2.0.0", 0)]
        [InlineData("1.10.0", "1.9.5", 1)]
        [InlineData("2.0.0.1", "2.0.0.2", -1)]
        [InlineData("3.0", "2.99.99.99", 1)]
        public void VersionComparerOrdersByParts(string x, string y, int expected)
        {
            Assert.Equal(expected, new VersionComparer().Compare(new Version(x), new Version(y)));
        }

        [Fact]
        public void DistinctByKeepsTheFirstElementOfEachKeyInOrder()
        {
            var screens = new[] { ("s1", 1), ("s2", 2), ("s1", 3), ("s3", 4), ("s2", 5) };
            // s1 and s2 repeat; only their first occurrences (1 and 2) remain, together with s3's
            // 4, in input order.
            Assert.Equal(new[] { 1, 2, 4 }, screens.DistinctBy(s => s.Item1).Select(s => s.Item2));
            // A null source throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => ((int[])null).DistinctBy(i => i));
        }

        [Fact]
        public void ConsoleProgramGivesOutputErrorAndExitCode()
        {
            // sh writes "out" to stdout and "err" to stderr, then exits with 3; the two streams
            // come back separately, and the exit code passes through unchanged.
            string output = WindowConsoleExtension.CaptureConsoleAppOutput("sh", "-c \"echo out; echo err 1>&2; exit 3\"", 10000, out int exitCode, out string errorText);
            Assert.Equal("out", output.Trim());
            Assert.Equal("err", errorText.Trim());
            Assert.Equal(3, exitCode);

            // sleep 5 against a 200 ms timeout gives an exit code of -1.
            WindowConsoleExtension.CaptureConsoleAppOutput("sleep", "5", 200, out exitCode, out errorText);
            Assert.Equal(-1, exitCode);

            // A program that cannot be started gives empty output, an exit code of -1 and a
            // non-empty error text, instead of throwing.
            Assert.Equal("", WindowConsoleExtension.CaptureConsoleAppOutput("no-such-program-here", "", 1000, out exitCode, out errorText));
            Assert.Equal(-1, exitCode);
            Assert.NotEmpty(errorText);
        }
    }
}
