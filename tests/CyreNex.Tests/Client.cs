/*
 * Runs CalcArray in a second AppDomain, created on first use and kept in s_client. Its constructor
 * registers a client TCP channel and maps GarrodexManagerObj to the manager on localhost:9001.
 * This keeps that mapping out of the test domain, where RegistryTests needs new
 * GarrodexManagerObj() to be a local object. The static Calculate forwards to Run across the
 * domain boundary.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace CyreNex.Tests
{
    // A caller of CalcArray, in an AppDomain of its own where GarrodexManagerObj is the remote manager
    public class Client : MarshalByRefObject
    {
        private static Client s_client;

        public Client()
        {
            // The parameterless TcpChannel only sends and does not listen on any port.
            ChannelServices.RegisterChannel(new TcpChannel(), false);
            RemotingConfiguration.RegisterWellKnownClientType(typeof(GarrodexManagerObj), "tcp://localhost:9001/GarrodexManagerObj");
        }

        // Calculates the items 1 to nbItems; gives the result code, then each result. No assembly: server-activated.
        public static object[] Calculate(string urlFmt, string assemblyName, string typeName, Calculator.TYPECALC typeCalc, object data, int nbprocs, string machineName, int waitAll, int nbItems = 5)
        {
            if (s_client == null)
                s_client = (Client)AppDomain.CreateDomain("client", null, AppDomain.CurrentDomain.SetupInformation).CreateInstanceAndUnwrap(typeof(Client).Assembly.FullName, typeof(Client).FullName);
            return s_client.Run(urlFmt, assemblyName, typeName, typeCalc, data, nbprocs, machineName, waitAll, nbItems);
        }

        public object[] Run(string urlFmt, string assemblyName, string typeName, Calculator.TYPECALC typeCalc, object data, int nbprocs, string machineName, int waitAll, int nbItems)
        {
            // A null assembly selects the URL-only constructor, which the tests use for the
            // server-activated AddCalculator.
            CalcArray calc = assemblyName == null ? new CalcArray(urlFmt) : new CalcArray(urlFmt, data, assemblyName, typeName, typeCalc, nbprocs, machineName);
            for (int i = 1; i <= nbItems; i++)
                calc.AddItem(i);
            // Slot 0 holds the status, and slot i holds the result of item i.
            object[] rez = new object[nbItems + 1];
            rez[0] = calc.Calculate(true, waitAll, 0);
            for (int i = 0; i < nbItems; i++)
                rez[i + 1] = calc.getResult(i);
            return rez;
        }
    }
}
