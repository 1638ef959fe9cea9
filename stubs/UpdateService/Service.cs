// Stands in for the update web service's SOAP side: the operations of the PrivoVik contracts the
// program calls (NewToken, CheckForUpdates, InstallationReceipt, Log, Query, SubmitAsync). Every
// other operation answers with a fault.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik;
using PrivoVik.Faults;
using PrivoVik.Models;

namespace UpdateService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Service : IHandshaking, IUpdate, IDataService
    {
        private readonly Catalog Catalog;
        private readonly Store Store;
        private readonly int Port;
        private int Receipts;

        public Service(Catalog catalog, Store store, int port)
        {
            Catalog = catalog;
            Store = store;
            Port = port;
        }

        public static FaultException<UpdateFault> Fault(string message) =>
            new FaultException<UpdateFault>(new UpdateFault(message), new FaultReason(message));

        /// <summary>The platform of a token this service issued; a fault for any other token.</summary>
        public string Check(string token) =>
            Store.PlatformOf(token) ?? throw Fault("The token was not issued by this service.");

        /// <summary>The registration and store page of a SKU.</summary>
        public string PageAddress(string sku) => $"http://localhost:{Port}/Pages/{Uri.EscapeDataString(sku)}/Register";

        // -- IHandshaking

        /// <summary>A token for the platform; the request's Token header must be UNSET or a token
        /// this service issued.</summary>
        public string NewToken(string platform) => Run("NewToken", platform, () =>
        {
            var header = HeaderToken();
            if (header != "UNSET")
                Check(header);
            if (!Catalog.Platforms.Contains(platform))
                throw Fault($"No packages for platform '{platform}'.");
            return Store.IssueToken(platform);
        });

        public string Negotiate(string input, string context) => throw NotOffered();

        // -- IUpdate

        /// <summary>
        /// Picks the package for the SKU in the device state and answers what the device lacks of it,
        /// or asks for a registration when the request's UserGuid is no user of this service.
        /// </summary>
        public Installation CheckForUpdates(string token, string jsonQuery) => Run("CheckForUpdates", jsonQuery, () =>
        {
            var platform = Check(token);
            var request = ParseObject(jsonQuery);
            var sku = (string)request["Sku"];
            var package = Catalog.Packages[(string)Sku(sku)["Package"]];
            if (package.Platform != platform)
                throw Fault($"SKU '{sku}' is no {platform} product.");
            var serial = (string)request["SerialNumber"];
            var user = Store.FindUser((string)request["UserGuid"]);
            var production = (string)request["ProductionMode"] == "true";
            var id = Guid.NewGuid().ToString("N");
            var metadata = new JObject();
            var deliveries = new List<Delivery>();

            if (user == null && !production)
            {
                metadata["Register"] = true;
                var lastUser = Store.LastUserName(serial);
                if (lastUser != null)
                    metadata["UpdateId"] = lastUser;
            }
            else
            {
                deliveries = package.Differences(request, id);
                metadata["UpToDate"] = deliveries.Count == 0;
                metadata["Register"] = false;
                if (user != null)
                    metadata["UserName"] = user.UserName;
                metadata["Notes"] = new JArray(deliveries.Count > 0 ? package.Notes : new[] { $"{package.Name} is installed." });
                var store = Sku(sku)["Store"] as JArray;
                if (deliveries.Count == 0 && !production && store?.Count > 0)
                {
                    metadata["ShowStore"] = true;
                    metadata["Purchases"] = store;
                }
            }

            var items = deliveries.Select(d => (UpdateItem)new NamedUpdateItem { Identifier = d.Identifier, Metadata = JsonConvert.SerializeObject(d.Metadata) }).ToList();
            Store.AddInstallation(id, new JObject
            {
                ["InstallationId"] = id, ["Serial"] = serial, ["Sku"] = sku, ["Package"] = package.Name,
                ["Metadata"] = metadata, ["Items"] = new JArray(deliveries.Select(d => d.Identifier)),
            }, deliveries);
            return new Installation { InstallationId = id, Package = package.Name, Metadata = metadata.ToString(Formatting.None), Items = items, Step = new[] { 1, 1 } };
        });

        /// <summary>Records the receipt, with the installation it is for, in receipts.jsonl.</summary>
        public string InstallationReceipt(string installationId, string args, bool isSuccess, string metadata, string token) => Run("InstallationReceipt", installationId, () =>
        {
            Check(token);
            var installation = Store.FindInstallation(installationId) ?? throw Fault($"No installation '{installationId}'.");
            Store.Append("receipts.jsonl", new JObject
            {
                ["InstallationId"] = installationId, ["IsSuccess"] = isSuccess, ["Args"] = args,
                ["Metadata"] = Parse(metadata), ["Installation"] = installation,
            });
            return new JObject { ["InstallationId"] = installationId, ["Recorded"] = true }.ToString(Formatting.None);
        });

        /// <summary>Records the entry, with the request's Token header, in log.jsonl.</summary>
        public void Log(string jsonQuery) => Run("Log", jsonQuery, () =>
        {
            Store.Append("log.jsonl", new JObject { ["Token"] = HeaderToken(), ["Entry"] = Parse(jsonQuery) });
            return 0;
        });

        // -- IDataService

        /// <summary>
        /// Answers by the request's key: "action" (drive labels of a family) and "sku" (page address
        /// and support texts) need no token, as the program sends none; "extraRequestType"
        /// (production SKUs) and "PritatiaSkuInformation" (the SKU maps) need an issued one.
        /// </summary>
        public string Query(string token, string jsonQuery) => Run("Query", jsonQuery, () =>
        {
            var request = ParseObject(jsonQuery);
            if (request["action"] != null)
            {
                var labels = Catalog.Labels[(string)request["action"]] as JObject ?? throw Fault($"No drive labels for '{request["action"]}'.");
                return new JObject { ["Results"] = labels }.ToString(Formatting.None);
            }
            if (request["sku"] != null)
            {
                var sku = (string)request["sku"];
                var info = Sku(sku);
                return new JObject { ["Result"] = PageAddress(sku), ["Message"] = info["Message"], ["PhoneNumber"] = info["PhoneNumber"] }.ToString(Formatting.None);
            }
            Check(token);
            if (request["extraRequestType"] != null)
            {
                var skus = Catalog.Production[(string)request["extraRequestType"]] as JArray ?? throw Fault($"No production SKUs for '{request["extraRequestType"]}'.");
                return new JObject { ["Result"] = skus }.ToString(Formatting.None);
            }
            if (request["PritatiaSkuInformation"] != null)
                return Catalog.PritatiaMaps.ToString(Formatting.None);
            throw Fault("The query names no request this service knows.");
        });

        /// <summary>Keeps the uploaded file under the serial its metadata names.</summary>
        public DataReceipt SubmitAsync(StreamedFile request) => Run("SubmitAsync", request.Filename, () =>
        {
            Check(request.Token);
            var data = new MemoryStream();
            request.Stream?.CopyTo(data);
            var serial = (string)(Parse(request.Metadata) as JObject)?["serial"];
            var result = serial == null || request.Filename == null ? DataResultCode.MissingParameter
                : data.Length != request.Length ? DataResultCode.ProcessingError : DataResultCode.Success;
            if (result == DataResultCode.Success)
                Store.SaveUpload(serial, request.Filename, data.ToArray(), request.Metadata);
            return new DataReceipt { ReceiptCode = System.Threading.Interlocked.Increment(ref Receipts), ResultCode = (int)result };
        });

        public StreamedFile RetrieveAsync(FileRequest request) => throw NotOffered();
        public DataReceipt Submit(ImmediateFile request) => throw NotOffered();
        public string SubmitGeneric(string request) => throw NotOffered();
        public RetrieveResult Retrieve(FileRequest request) => throw NotOffered();
        public void MakeAssociations(string json) => throw NotOffered();
        public void SetupPurchase(StoreRequestPackage pack) => throw NotOffered();

        // -- helpers

        private JObject Sku(string sku) =>
            sku != null && Catalog.Skus.TryGetValue(sku, out var info) ? info : throw Fault($"Unknown SKU '{sku}'.");

        private static FaultException<UpdateFault> NotOffered() => Fault("This operation is not offered by this service.");

        private static string HeaderToken()
        {
            var properties = OperationContext.Current.IncomingMessageProperties;
            return properties.TryGetValue(HttpRequestMessageProperty.Name, out var http) ? ((HttpRequestMessageProperty)http).Headers["Token"] : null;
        }

        private static JObject ParseObject(string json) =>
            Parse(json) as JObject ?? throw Fault("The request is not a JSON object.");

        /// <summary>The JSON the text holds, or the text itself when it is not JSON.</summary>
        private static JToken Parse(string json)
        {
            try { return JToken.Parse(json ?? "null"); }
            catch (JsonException) { return json; }
        }

        /// <summary>Runs an operation, logging it to the console; failures become UpdateFaults.</summary>
        private static T Run<T>(string operation, string detail, Func<T> body)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {operation} {detail}");
            try
            {
                return body();
            }
            catch (FaultException<UpdateFault> e)
            {
                Console.WriteLine($"  fault: {e.Detail.Exception}");
                throw;
            }
            catch (Exception e)
            {
                Console.WriteLine($"  failed: {e}");
                throw Fault($"{operation} failed: {e.Message}");
            }
        }
    }
}
