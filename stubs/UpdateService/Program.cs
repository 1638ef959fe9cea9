// Stands in for the update web service: the PrivoVik contracts (IHandshaking, IUpdate,
// IDataService) on the addresses the program's App.config names, the file downloads under
// /api/File/ and the registration and store pages under /Pages/, all on one port. Answers are
// computed from the requests and the files in data/; what the program reports back is written
// to the state folder.
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using PrivoVik;

namespace UpdateService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 8731;
            var state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ignition-update-service");
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port))
                    i++;
                else if (args[i] == "--state" && i + 1 < args.Length)
                    state = args[++i];
                else
                {
                    Console.Error.WriteLine("usage: mono UpdateService.exe [--port 8731] [--state <folder>]");
                    return 2;
                }
            }

            var catalog = new Catalog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            var store = new Store(Path.GetFullPath(state));
            var service = new Service(catalog, store, port);
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = XmlDictionaryReaderQuotas.Max };

            // Mono's ServiceHost answers only the first endpoint of a host, so each contract gets one.
            foreach (var (contract, path) in new[] { (typeof(IHandshaking), "Handshaking.svc"), (typeof(IUpdate), "Update.svc"), (typeof(IDataService), "DataService.svc") })
            {
                var host = new ServiceHost(service);
                host.AddServiceEndpoint(contract, binding, $"http://localhost:{port}/{path}");
                host.Open();
            }
            new Web(catalog, store, service, port).Start();

            Console.WriteLine($"Update service stand-in listening on http://localhost:{port}/ (state in {store.Folder})");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
