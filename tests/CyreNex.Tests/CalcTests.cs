/*
 * End-to-end tests of CalcArray. The Services fixture starts a manager and an executor from copies
 * of the build output, adds AddCalculator to the executor's config as both client-activated and a
 * server-activated singleton, and waits for the executor to register. Each test runs
 * Client.Calculate on items 1 to 5. It compares the status and results with Square (x*x plus data)
 * or AddCalculator (x plus data, 1000 by default).
 */
using System;
using System.Threading;
using Xunit;

namespace CyreNex.Tests
{
    // A NonStandard (client-activated) and server-activated calculator, listed in the test executor's config
    public class AddCalculator : Calculator
    {
        public AddCalculator()
        {
            // Remoting creates the server-activated singleton through this parameterless
            // constructor, so ServerActivated expects 1+1000 to 5+1000.
            m_data = 1000;
        }

        public AddCalculator(object data)
        {
            m_data = data;
        }

        public override object Calculate(object pmts)
        {
            return (int)pmts + (int)m_data;
        }
    }

    public class Services : IDisposable
    {
        private Service m_manager = new Service("GarrodexManager.exe", 9001, config => config);
        /// <summary>
        /// Inserts the two AddCalculator entries after the StdCalculator entry. If the config lacks
        /// that exact text, nothing changes and the AddCalculator tests fail.
        /// </summary>
        private Service m_executor = new Service("GarrodexExecutor.exe", 9002, config => config.Replace("<activated type=\"CyreNex.StdCalculator, CyreNex\" />",
            "<activated type=\"CyreNex.StdCalculator, CyreNex\" /><activated type=\"CyreNex.Tests.AddCalculator, CyreNex.Tests\" />"
            + "<wellknown mode=\"Singleton\" type=\"CyreNex.Tests.AddCalculator, CyreNex.Tests\" objectUri=\"AddCalculator\" />"));

        public Services()
        {
            // Polls at most 50 times, 100 ms apart (about 5 s), until the executor's timer has
            // pinged. If no ping arrives, the constructor still returns and the tests fail later.
            for (int i = 0; i < 50 && Service.Manager().getAllProcs().Count == 0; i++)
                Thread.Sleep(100);      // until the executor's first ping
        }

        public void Dispose()
        {
            m_executor.Dispose();
            m_manager.Dispose();
        }
    }

    // CalcArray end to end, against the manager and the executor of the build output
    public class CalcTests : IClassFixture<Services>
    {
        public const string Executor = "tcp://{0}:9002/GarrodexExecutor";

        [Theory]
        [InlineData(0, "")]
        [InlineData(1, "")]
        [InlineData(0, "machine")]
        public void StandardOnAllProcsNProcsOrOneMachine(int nbprocs, string machineName)
        {
            // Any non-empty value stands for this machine, since the executor pings under
            // Environment.MachineName.
            if (machineName != "")
                machineName = Environment.MachineName;
            Assert.Equal(new object[] { CalcArray.CALCRESULT.CalcOk, 1, 4, 9, 16, 25 },
                Client.Calculate(Executor, "SquareCalc", "SquareCalc.Square", Calculator.TYPECALC.Standard, null, nbprocs, machineName, 60000));
        }

        [Fact]
        public void IronPythonWithData()
        {
            // With data 10, item 2 gives 2*2+10=14 and item 5 gives 5*5+10=35.
            Assert.Equal(new object[] { CalcArray.CALCRESULT.CalcOk, 11, 14, 19, 26, 35 },
                Client.Calculate(Executor, "SquareCalc", "SquareCalc.Square", Calculator.TYPECALC.IronPython, 10, 0, "", 60000));
        }

        [Fact]
        public void NonStandardWithData()
        {
            // AddCalculator is built with data 10, so each item x gives x+10.
            Assert.Equal(new object[] { CalcArray.CALCRESULT.CalcOk, 11, 12, 13, 14, 15 },
                Client.Calculate(Executor, "CyreNex.Tests", "CyreNex.Tests.AddCalculator", Calculator.TYPECALC.NonStandard, 10, 0, "", 60000));
        }

        [Fact]
        public void ServerActivated()
        {
            Assert.Equal(new object[] { CalcArray.CALCRESULT.CalcOk, 1001, 1002, 1003, 1004, 1005 },
                Client.Calculate("tcp://{0}:9002/AddCalculator", null, null, Calculator.TYPECALC.Standard, null, 0, "", 60000));
        }

        [Fact]
        public void NoItemsEndAtOnce()
        {
            // With nbItems 0 only the status comes back, and it is still CalcOk.
            Assert.Equal(new object[] { CalcArray.CALCRESULT.CalcOk },
                Client.Calculate(Executor, "SquareCalc", "SquareCalc.Square", Calculator.TYPECALC.Standard, null, 0, "", 10000, 0));
        }

        [Fact]
        public void TimeoutAllCalcWhenTheWaitRunsOut()
        {
            // A 1 ms wait ends before the results arrive; only the status is checked.
            Assert.Equal(CalcArray.CALCRESULT.TimeoutAllCalc,
                Client.Calculate(Executor, "SquareCalc", "SquareCalc.Square", Calculator.TYPECALC.Standard, null, 0, "", 1)[0]);
        }
    }
}
