/*
 * Starts a manager with edited wait_remove and test_library seconds and calls it over TCP through
 * Service.Manager. A machine is listed only until wait_remove seconds pass without a ping.
 * Timed-out machines are skipped by getNProcs and then dropped. The value from pingMachine grows
 * once a file under Library is added or rewritten, but only after the next check every
 * test_library seconds. With no executor, a calculation reports NoExecutorAvailable.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace CyreNex.Tests
{
    // The GarrodexManager service, reached over TCP from this process
    public class ManagerServiceTests
    {
        private static Service StartManager(int waitRemove, int testLibrary)
        {
            // These replaces only match the shipped value 300; with any other text the setting
            // stays as it is.
            return new Service("GarrodexManager.exe", 9001, config => config
                .Replace("\"wait_remove\" value=\"300\"", "\"wait_remove\" value=\"" + waitRemove + "\"")
                .Replace("\"test_library\" value=\"300\"", "\"test_library\" value=\"" + testLibrary + "\""));
        }

        [Fact]
        public void RemotePingIsListedUntilWaitRemove()
        {
            using (StartManager(2, 300))
            {
                Service.Manager().pingMachine("remote", 2, "");
                Assert.Equal(new object[] { "remote@1", "remote@2" }, Service.Manager().getAllProcs().ToArray());
                // 2.5 s is past the 2 s wait_remove, so remote's processes are gone.
                Thread.Sleep(2500);
                Assert.Empty(Service.Manager().getAllProcs());
            }
        }

        [Fact]
        public void TimedOutMachineLeavesTheRoundRobin()
        {
            using (StartManager(1, 300))
            {
                Service.Manager().pingMachine("a", 2, "");
                Assert.Equal(new object[] { "a@1" }, Service.Manager().getNProcs(1).ToArray());
                Thread.Sleep(1500);
                Service.Manager().pingMachine("b", 2, "");
                // The round-robin starts at a, which has timed out: b's processes are handed out once
                Assert.Equal(new object[] { "b@1", "b@2" }, Service.Manager().getNProcs(5).ToArray());
                Thread.Sleep(1500);
                // By now both a and b are past 1 s and nothing is listed; c, pinged afterwards, is
                // listed again.
                Assert.Empty(Service.Manager().getAllProcs());
                Service.Manager().pingMachine("c", 1, "");
                Assert.Equal(new object[] { "c@1" }, Service.Manager().getAllProcs().ToArray());
            }
        }

        [Fact]
        public void PingTellsOfLibraryChangesEveryTestLibrarySeconds()
        {
            using (Service manager = StartManager(300, 2))
            {
                long before = Service.Manager().pingMachine("m", 1, "");
                string file = Path.Combine(manager.Folder, "Library", "calc.dll");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "1");
                // The new file is not seen yet, since the Library is checked only every 2 s here.
                Assert.Equal(before, Service.Manager().pingMachine("m", 1, ""));
                Thread.Sleep(2100);
                long added = Service.Manager().pingMachine("m", 1, "");
                Assert.True(added > before);
                // Moving the write time an hour ahead counts as a change at the next check.
                File.SetLastWriteTime(file, DateTime.Now.AddHours(1));
                Thread.Sleep(2100);
                Assert.True(Service.Manager().pingMachine("m", 1, "") > added);
            }
        }

        [Fact]
        public void NoExecutorAvailableWithoutMachine()
        {
            // No executor runs in this test, so no machine has pinged.
            using (StartManager(300, 300))
                Assert.Equal(CalcArray.CALCRESULT.NoExecutorAvailable, Client.Calculate(CalcTests.Executor, "SquareCalc", "SquareCalc.Square", Calculator.TYPECALC.Standard, null, 0, "", 60000)[0]);
        }
    }
}
