/*
 * Tests GarrodexManagerObj in the test process, with no remoting. Each pinged or added machine
 * gives one name@n per processor. A machine pinged with keywords X is left out of getAllProcs but
 * found by get1Machine. getNProcs hands out processes round-robin from where the last call
 * stopped, and removeMachine drops a machine from every list.
 */
using System.Collections;
using Xunit;

namespace CyreNex.Tests
{
    // The machine registry of GarrodexManagerObj, called in-process
    public class RegistryTests
    {
        private static string[] Names(ArrayList list)
        {
            // ToArray(typeof(string)) throws InvalidCastException if an entry is not a string.
            return (string[])list.ToArray(typeof(string));
        }

        [Fact]
        public void PingedMachinesListTheirProcessesButX()
        {
            GarrodexManagerObj manager = new GarrodexManagerObj();
            manager.pingMachine("a", 2, "");
            manager.pingMachine("x", 3, "X");
            Assert.Equal(new[] { "a@1", "a@2" }, Names(manager.getAllProcs()));
            Assert.Equal(new[] { "x" }, Names(manager.get1Machine("x")));
            Assert.Empty(manager.get1Machine("unknown"));
        }

        [Fact]
        public void GetNProcsGoesOnRoundRobin()
        {
            GarrodexManagerObj manager = new GarrodexManagerObj();
            manager.pingMachine("a", 2, "");
            manager.pingMachine("b", 2, "");
            Assert.Equal(new[] { "a@1", "a@2", "b@1" }, Names(manager.getNProcs(3)));
            // Resumes after b@1, so it gives b@2 and then wraps around to a@1.
            Assert.Equal(new[] { "b@2", "a@1" }, Names(manager.getNProcs(2)));
        }

        [Fact]
        public void RemovedMachineIsInNoList()
        {
            GarrodexManagerObj manager = new GarrodexManagerObj();
            manager.addMachine("a", 2, "");
            manager.addMachine("b", 1, "");
            Assert.Equal(new[] { "a@1" }, Names(manager.getNProcs(1)));
            manager.removeMachine("a");
            Assert.Equal(new[] { "b@1" }, Names(manager.getAllProcs()));
            Assert.Empty(manager.get1Machine("a"));
            // a was the round-robin's next machine: machines added later are still registered
            manager.addMachine("c", 1, "");
            Assert.Equal(new[] { "b@1", "c@1" }, Names(manager.getAllProcs()));
        }
    }
}
