/*
 * Runs a service exe under mono-service in a new temp copy of the build output plus this test
 * assembly, after editConfig rewrites the exe's config. The constructor waits for the port to
 * accept connections. Dispose kills the process named in the lock file, waits for the port to
 * close, and deletes the copy. Tests are not run in parallel, since services bind the fixed ports
 * 9001 and 9002 and Manager() always targets 9001.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyreNex.Tests
{
    // A service of the build output, run by mono-service from a copy of that output, stopped on Dispose
    public sealed class Service : IDisposable
    {
        /// <summary>
        /// Goes three folders up from the test's base directory and then into bin.
        /// </summary>
        public static readonly string Output = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../bin"));
        public readonly string Folder;
        private readonly int m_port;

        static Service()
        {
            // Registering a second channel with the default tcp name in one domain throws, so this
            // runs once in the static constructor.
            ChannelServices.RegisterChannel(new TcpChannel(), false);
        }

        // A copy of the build output and this assembly, where editConfig has changed the config of exe
        public static string CopyOutput(string exe, Func<string, string> editConfig)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Output))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // The executor config in CalcTests names CyreNex.Tests.AddCalculator, so the copy
            // needs this assembly.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyreNex.Tests.dll"), Path.Combine(folder, "CyreNex.Tests.dll"));
            string config = Path.Combine(folder, exe + ".config");
            File.WriteAllText(config, editConfig(File.ReadAllText(config)));
            return folder;
        }

        public Service(string exe, int port, Func<string, string> editConfig)
        {
            m_port = port;
            Folder = CopyOutput(exe, editConfig);
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "-l:lock " + exe);
            start.WorkingDirectory = Folder;
            start.UseShellExecute = false;
            // -l:lock makes mono-service write the service's process id to the file lock, which
            // Dispose reads.
            Process.Start(start).WaitForExit();
            Assert.True(WaitPort(true), exe + " does not answer on port " + port);
        }

        public static GarrodexManagerObj Manager()
        {
            return (GarrodexManagerObj)Activator.GetObject(typeof(GarrodexManagerObj), "tcp://localhost:9001/GarrodexManagerObj");
        }

        private bool WaitPort(bool open)
        {
            // 100 tries 100 ms apart, about 10 s, before giving up with false.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("localhost", m_port).Close();
                    if (open)
                        return true;
                }
                catch (SocketException)
                {
                    if (!open)
                        return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            try
            {
                // If reading lock or killing fails, the finally block still waits and deletes the
                // folder, and the exception propagates.
                Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(Folder, "lock")).Trim())).Kill();
            }
            finally
            {
                WaitPort(false);
                Directory.Delete(Folder, true);
            }
        }
    }
}
