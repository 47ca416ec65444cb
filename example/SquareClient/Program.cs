/*
 * Client example that points new GarrodexManagerObj() at the manager on localhost:9001 through a
 * TCP channel on a system-chosen port. It then builds a CalcArray of Square with data 100 over the
 * executors on port 9002, adds items 1 to 5, and prints the status and each result.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using CyreNex;

namespace SquareClient
{
    // Squares 1..5 (plus 100, the calculator's data) on every process that the manager knows
    class Program
    {
        static void Main()
        {
            ChannelServices.RegisterChannel(new TcpChannel(0), false);
            RemotingConfiguration.RegisterWellKnownClientType(typeof(GarrodexManagerObj), "tcp://localhost:9001/GarrodexManagerObj");

            // The {0} in the URL format is left unfilled here for CalcArray to format.
            CalcArray calc = new CalcArray("tcp://{0}:9002/GarrodexExecutor", 100, "SquareCalc", "SquareCalc.Square", Calculator.TYPECALC.Standard);
            for (int i = 1; i <= 5; i++)
                calc.AddItem(i);
            Console.WriteLine(calc.Calculate(true, 60000, 0));
            // With data 100, Square gives x*x+100, so item 3 gives 109.
            for (int i = 0; i < calc.Contents.Count; i++)
                Console.WriteLine("{0} -> {1}", i + 1, calc.getResult(i));
        }
    }
}
