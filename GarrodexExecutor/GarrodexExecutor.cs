using System;
using System.Configuration;
using System.Runtime.Remoting;
using System.ServiceProcess;
using System.Threading;

namespace CyreNex
{
    // The service that serves GarrodexPingObj and the calculators, and registers its machine with the manager
    public class GarrodexExecutor : ServiceBase
    {
        /// <summary>
        /// Kept in a field so the timer is not garbage collected while the service runs.
        /// </summary>
        private Timer m_pingTimer;
        private GarrodexManagerObj m_manager;  // a field: Mono ran new GarrodexManagerObj().pingMachine(...) on the proxy itself and crashed

        public GarrodexExecutor()
        {
            ServiceName = "GarrodexExecutor";
        }

        protected override void OnStart(string[] args)
        {
            // Channels and served objects come from the service's own config file.
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
            m_manager = new GarrodexManagerObj();
            m_pingTimer = new Timer(PingManager, null, 0, 60000);   // well inside the manager's wait_remove
        }

        private void PingManager(object state)
        {
            try
            {
                // A missing keywords setting is passed as null. Errors are caught because an
                // unhandled one on a timer thread would end the service.
                m_manager.pingMachine(Environment.MachineName, Environment.ProcessorCount, ConfigurationManager.AppSettings["keywords"]);
            }
            catch (Exception ex)
            {
                Tracer.Msg(ex.Message);
            }
        }

        static void Main()
        {
            ServiceBase.Run(new GarrodexExecutor());
        }
    }
}
