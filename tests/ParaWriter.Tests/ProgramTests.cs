using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Keb.Com;
using Xunit;

namespace ParaWriter.Tests
{
    // One class, since the console is shared: each test starts the program's own Main.
    public class ProgramTests
    {
        /// <summary>
        /// Main is found by reflection because it is not public. output is set in finally, so it is
        /// filled even when Main throws, and the old writer is put back first.
        /// </summary>
        private static int run(out string output, params string[] args)
        {
            MethodInfo main = Assembly.Load("ParaWriter").GetType("ParaWriter.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            TextWriter old = Console.Out;
            StringWriter sw = new StringWriter();
            Console.SetOut(sw);
            try
            {
                return (int)main.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(old);
                output = sw.ToString();
            }
        }

        [Fact]
        public async Task WritesEveryServiceOverComPort()
        {
            // Node 0x10 prints as 16, and each group of three is index, kind and value. 1Ah and
            // 12h are hex, so the IPOS index becomes 26 and the CANopen value 18; four groups make
            // jobs #0 to #3.
            int rc = run(out string output, "com4", "57600", "0x10",
                "8300", "m2", "26", "1Ah", "i", "-5", "0x0010", "A", "7", "11", "c3", "12h");

            Assert.Equal(0, rc);
            Assert.Contains("open successful", output);
            Assert.Contains("node 16 MOVILINK 8300 sub 2 value 26", output);
            Assert.Contains("node 16 IPOS variable 26 value -5", output);
            Assert.Contains("node 16 CP array index 16 value 7", output);
            Assert.Contains("node 16 CANopen 11 sub 3 value 18", output);
            Assert.Contains("Starting job #3", output);

            // A drive that answers before the request returns must not leave the program waiting.
            Services.ReplyDelay = 0;
            try
            {
                // This runs on another task so that a deadlock shows up as the five-second timeout
                // instead of a stuck test run.
                Task<int> quick = Task.Run(() => run(out string quickOutput, "COM4", "57600", "1", "8300", "m0", "26", "8301", "m0", "1"));

                Assert.Same(quick, await Task.WhenAny(quick, Task.Delay(5000)));  // else the program hangs
                Assert.Equal(0, await quick);
            }
            finally
            {
                Services.ReplyDelay = 30;
            }
        }

        [Fact]
        public void WritesThroughAdapter()
        {
            int rc = run(out string output, "usb0", "3", "1", "8300", "m0", "26");

            Assert.Equal(0, rc);
            Assert.Contains("Opening : usb0 - 3", output);
            Assert.Contains("node 1 MOVILINK 8300 sub 0 value 26", output);
        }

        [Fact]
        public void CommandLineErrorsOpenNothing()
        {
            // Three header arguments plus nine full groups of three, 30 in all.
            string[] nine = new string[3 + 27];
            nine[0] = "COM4"; nine[1] = "57600"; nine[2] = "1";
            for (int i = 3; i < nine.Length; i += 3)
            {
                nine[i] = "8300"; nine[i + 1] = "m0"; nine[i + 2] = "1";
            }

            // A last group with two of its three parts is rejected the same way as nine groups,
            // before any channel is opened.
            Assert.Equal(-110, run(out string shortOutput, "COM4", "57600", "1", "8300", "m0"));
            Assert.Equal(-110, run(out string nineOutput, nine));
            Assert.DoesNotContain("Opening", shortOutput + nineOutput);
        }

        [Fact]
        public void ChannelThatCannotOpen()
        {
            // The stub refuses any port below 1 by returning -1.
            int rc = run(out string output, "COM0", "57600", "1", "8300", "m0", "26");

            Assert.Equal(-100, rc);
            Assert.Contains("ERROR : Cannot open", output);
        }

        [Fact]
        public void RefusedWriteIsTriedFiveTimes()
        {
            Services.DriveResult = 7;
            try
            {
                int rc = run(out string output, "COM4", "57600", "1", "8300", "m0", "26", "8301", "m0", "1");

                Assert.Equal(7, rc);
                // Splitting on the marker gives one more piece than it has matches, so this counts
                // the tries at the first job; none reaches job #1.
                Assert.Equal(5, output.Split("Starting job #0").Length - 1);
                Assert.DoesNotContain("Starting job #1", output);
            }
            finally
            {
                Services.DriveResult = 0;
            }
        }
    }
}
