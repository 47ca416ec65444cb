/*
 * Runs the manager as a service: OnStart only applies the remoting settings in the executable's
 * own config file, and those settings are what expose the manager's objects over the network.
 */
using System;
using System.Runtime.Remoting;
using System.ServiceProcess;

namespace CyreNex
{
    // The service that serves GarrodexManagerObj, as GarrodexManager.exe.config says
    public class GarrodexManager : ServiceBase
    {
        public GarrodexManager()
        {
            ServiceName = "GarrodexManager";
        }

        protected override void OnStart(string[] args)
        {
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
        }

        static void Main()
        {
            ServiceBase.Run(new GarrodexManager());
        }
    }
}
