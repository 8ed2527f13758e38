/*
 * Runs the built service as a separate process. The test output folder is copied into a fresh
 * temporary folder, the endpoint port in the copied config is moved to a free one, the caller's
 * prepare step writes its input files, and mono-service starts the copy. Client talks to it over
 * net.tcp, and Dispose stops the process and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace NCIndex
{
    /// <summary>
    /// The built service started as the README starts it, from its own folder on a free loopback port.
    /// </summary>
    public class Service : IDisposable
    {
        public string Folder = Path.Combine(Path.GetTempPath(), "ncindex-" + Guid.NewGuid().ToString("N"));
        public INCIndex Client;
        private Process process;

        public Service(Action<string> prepare)
        {
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            // Binding port 0 lets the system choose a free port, which is read back and released
            // for the service to take.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string config = Path.Combine(Folder, "NCIndex.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace(":8731/", ":" + port + "/"));
            // Runs before the start, so the first updater round already finds the prepared files.
            prepare(Folder);
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:service.lock NCIndex.exe");
            start.WorkingDirectory = Folder;
            start.UseShellExecute = false;
            // MONO_IOMAP=all lets Mono resolve the backslash paths the service builds;
            // MONO_EVENTLOG_TYPE keeps event log entries as files under eventlog, where the tests
            // search them.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Folder, "eventlog");
            process = Process.Start(start);
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.MaxReceivedMessageSize = int.MaxValue;
            ChannelFactory<INCIndex> factory = new ChannelFactory<INCIndex>(binding, "net.tcp://localhost:" + port + "/NCIndex");
            WaitFor(() =>
            {
                try
                {
                    Client = factory.CreateChannel();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Waits up to a minute for the condition, as the updater works in rounds.
        /// </summary>
        public void WaitFor(Func<bool> condition)
        {
            // One check, then up to 120 more at 500 ms intervals, about 60 seconds in all, before
            // the assertion fails.
            bool done = condition();
            for (int i = 0; i < 120 && !done; i++)
            {
                Thread.Sleep(500);
                done = condition();
            }
            Assert.True(done);
        }

        public void Dispose()
        {
            // The pid comes from service.lock, which mono-service writes through its -l option;
            // kill stops that process, and the wait allows up to 30 seconds before the folder is
            // removed.
            Process.Start("kill", File.ReadAllText(Path.Combine(Folder, "service.lock")).Trim()).WaitForExit();
            process.WaitForExit(30000);
            Directory.Delete(Folder, true);
        }
    }
}
