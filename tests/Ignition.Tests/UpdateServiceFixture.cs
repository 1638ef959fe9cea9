using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.ServiceModel.Configuration;
using System.Threading.Tasks;

namespace Ignition.Tests
{
    /// <summary>
    /// Runs the update service stand-in (stubs/UpdateService, built beside build/MonoBundle) on the
    /// port the program's configuration names, with a fresh state folder, for as long as the tests
    /// of the collection run.
    /// </summary>
    public class UpdateServiceFixture : IDisposable
    {
        private readonly Process Process;

        public UpdateServiceFixture()
        {
            var client = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
            Port = client.Endpoints[0].Address.Port;
            State = Path.Combine(Path.GetTempPath(), "ignition-service-" + Guid.NewGuid().ToString("N"));
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "stubs", "UpdateService", "UpdateService.exe");
            Process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.GetFullPath(exe)}\" --port {Port} --state \"{State}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            Process.ErrorDataReceived += (_, __) => { };
            Process.BeginErrorReadLine();
            var started = Task.Run(() =>
            {
                string line;
                while ((line = Process.StandardOutput.ReadLine()) != null && !line.Contains(" listening on "))
                {
                }
                return line != null;
            });
            if (!started.Wait(TimeSpan.FromSeconds(60)) || !started.Result)
            {
                Dispose();
                throw new InvalidOperationException($"The update service did not start on port {Port}.");
            }
            // The service logs every request; reading on keeps its output pipe from filling up.
            Task.Run(() => { while (Process.StandardOutput.ReadLine() != null) { } });
        }

        public int Port { get; }

        /// <summary>The folder the service writes receipts, logs, users and uploads to.</summary>
        public string State { get; }

        public void Dispose()
        {
            if (!Process.HasExited)
                Process.Kill();
            Process.WaitForExit();
            if (Directory.Exists(State))
                Directory.Delete(State, true);
        }
    }
}
