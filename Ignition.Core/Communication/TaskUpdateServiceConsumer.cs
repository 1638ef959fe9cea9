/*
 * Moves update service calls onto the thread pool. It checks for updates with optional extra
 * metadata, reports an exception chain to the service log, and sends an installation receipt with
 * the outcome. Each method returns the Task started by Task.Run, so errors surface when that Task
 * is awaited.
 */
using Common.Interfaces;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using PrivoVik;
using System;
using System.Threading.Tasks;
using Common;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

namespace Ignition.Core.Communication
{
    //Use this to spawn off blocking calls to the update service and unblock the http polling loop

    public class TaskUpdateServiceConsumer
    {
        private readonly IUpdate Client;
        private readonly ILog Logger;

        public TaskUpdateServiceConsumer(IUpdate client, ILog logger)
        {
            this.Client = client;
            this.Logger = logger;
        }

        public Task<Installation> Retrieve(string token, string requestMetadata, List<string> UpdateInfo = null)
        {
            return Task.Run(() =>
            {
                // When given, UpdateInfo needs at least four entries in this order: location,
                // starting version, update version and completed time. With fewer entries, the
                // indexing throws ArgumentOutOfRangeException.
                if (UpdateInfo != null)
                {
                    // Prepare additional request info
                    var info = JsonConvert.DeserializeObject(requestMetadata) as IDictionary<string, JToken>;
                    // requestMetadata must be a JSON object, or the as cast yields null and Add
                    // throws. Adding a key that already exists in the metadata also throws.
                    info.Add("UpdateLocation", UpdateInfo[0]);
                    info.Add("StartingVersion", UpdateInfo[1]);
                    info.Add("UpdateVersion", UpdateInfo[2]);
                    info.Add("CompletedTime", UpdateInfo[3]);

                    // Serialize object
                    requestMetadata = JsonConvert.SerializeObject(info);
                }
                
                
                return Client.CheckForUpdates(token, requestMetadata);
            });
        }

        public Task<Exception> UploadExceptionReport(string serialNumber, Exception exception)
        {
            return Task.Run(() =>
            {
                Logger.ExceptionReport(exception);

                var exceptionList = new List<Exception>();

                var readMe = exception;

                exceptionList.Add(readMe);

                // Collects the chain outermost first.
                while ((readMe = readMe.InnerException) != null)
                {
                    exceptionList.Add(readMe);
                }

                // An IOException with message m1 wrapping a TimeoutException with message m2 gives
                // "IOException: m1, due to TimeoutException: m2".
                Func<Exception, string> describe = x => $"{x.GetType().Name}: {x.Message}";

                //Create the report
                var report = new
                {
                    Sku = "failure",
                    SerialNumber = serialNumber,
                    Message = string.Join(", due to ", exceptionList.Select(describe)),
                    StackTraces = exceptionList.Select(x => x.StackTrace)
                };

                // The wrapper is returned for the caller to throw or show; it is not thrown here.
                var outerException = new Exception("Device error", exceptionList[0]);

                Client.Log(JsonConvert.SerializeObject(report));

                return outerException;

            });
        }

        public Task SendReceiptToServer(string token, string installationId, string addons, string sku, string serialNumber, Exception exception)
        {
            return Task.Run(() =>
            {
                // Without an installation id nothing is sent.
                if (installationId != null)
                {
                    // Success is judged only by whether an exception was passed.
                    var success = exception == null;

                    var root = new Dictionary<string, object>();
                    var jObj = root;

                    // Builds a nested chain in which root's InnerException holds the outermost
                    // exception, that entry's own InnerException holds the next, and so on. With
                    // no exception, root holds only Sku and SerialNumber when they are given.
                    for (var readMe = exception; readMe != null; readMe = readMe.InnerException)
                    {
                        var inner = new Dictionary<string, object>
                        {
                            { "Message", readMe.Message },
                            { "StackTrace", readMe.StackTrace }
                        };

                        jObj?.Add("InnerException", inner);

                        jObj = inner;
                    }

                    if (sku != null)
                    {
                        root.Add("Sku", sku);
                    }
                    if (serialNumber != null)
                    {
                        root.Add("SerialNumber", serialNumber);
                    }

                    Client.InstallationReceipt(installationId, addons, success, JsonConvert.SerializeObject(root), token);
                }
            });
        }
    }
}
