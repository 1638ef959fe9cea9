using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.ServiceModel.Configuration;
using System.Threading.Tasks;
using Common.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik;
using Xunit;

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

        /// <summary>Fills in the registration page the SKU query hands out; the user id is in the
        /// address of the page it ends on.</summary>
        public async Task<string> RegisterUser(IDI di, string sku, string serial, string userName)
        {
            var page = (string)JObject.Parse(di.New<IDataService>().Query(null, JsonConvert.SerializeObject(new { sku })))["Result"];
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "serialNumber", serial }, { "userName", userName } });
                var answer = await client.PostAsync(page, form);
                Assert.Equal(HttpStatusCode.SeeOther, answer.StatusCode);
                Assert.EndsWith("/Registered", answer.Headers.Location.AbsolutePath);
                return answer.Headers.Location.Query.Replace("?userGuid=", "");
            }
        }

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
