/*
 * Client-side proxy for the data service: it forwards each IDataService call over a WCF channel
 * and turns failures into FaultException<UpdateFault>. The channel factory is built lazily on
 * first use of Client, from an endpoint configuration whose name joins a fixed prefix with the
 * configured endpoint. Each wrapper logs the failure and then either re-raises a remote
 * UpdateFault with a new reason and no stack traces, or wraps any other exception with its
 * inner-exception messages and stack traces. Two static helpers pull a single string or a string
 * array out of a JSON object reply.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Linq;
using System.Security;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Collections;
using Common;
using Common.Interfaces;
using Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik.Exceptions;
using PrivoVik.Faults;
using PrivoVik.Models;

namespace PrivoVik
{
    using System.IO.Pipes;
    using System.Net.NetworkInformation;
    using System.Resources;

    [Export(typeof(IDataService))]
    [Export(typeof(IDataServiceClient))]
    [Export(typeof(DataChannel))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class DataChannel : IDataServiceClient, IDataService, IWcfClientBinding
    {
        /// <summary>
        /// Null until Client is first read; CreateClient sets it as a side effect, and UriBase
        /// relies on that.
        /// </summary>
        ChannelFactory<IDataService> Channel;

        /// <summary>
        /// Defers building the factory and channel to the first call, so construction does not
        /// touch the WCF configuration.
        /// </summary>
        Lazy<IDataService> _Client;

        protected IEndpointConfig EndpointConfig;

        [Import]
        ILog Logger { get; set; }

        /// <summary>
        /// Parses the text as a JSON object and returns the value under resultKey as a string, or
        /// null when the key is absent; for example {"Result":"ok"} gives "ok". Text that is not a
        /// JSON object fails the cast and throws.
        /// </summary>
        public static string ExtractResult(string jsonResult, string resultKey = "Result")
        {
            var data = (IDictionary<string, JToken>)JsonConvert.DeserializeObject(jsonResult);
            if (!data.ContainsKey(resultKey))
                return null;
            return data[resultKey].Value<string>();
        }

        /// <summary>
        /// Same as ExtractResult but reads an array: {"Results":["a","b"]} gives ["a","b"], and a
        /// missing key gives null.
        /// </summary>
        public static string[] ExtractResults(string jsonResult, string resultKey = "Results")
        {
            var data = (IDictionary<string, JToken>)JsonConvert.DeserializeObject(jsonResult);
            if (!data.ContainsKey(resultKey))
                return null;
            return data[resultKey].Values<string>().ToArray();
        }

        /// <summary>
        /// Names the endpoint configuration the channel factory loads, for example an Endpoint of
        /// "Test" gives "BasicHttpBinding_IDataServiceTest". The setter discards its value, so the
        /// name always follows EndpointConfig.
        /// </summary>
        public String BindingId
        {
            get
            {
                return String.Format("BasicHttpBinding_IDataService{0}", EndpointConfig.Endpoint);
            }
            set
            {
            }
        }

        protected IDataService Client
        {
            get { return _Client.Value; }
        }


        [ImportingConstructor]
        public DataChannel(IEndpointConfig endpointConfig)
        {
            EndpointConfig = endpointConfig;
            
            _Client = new Lazy<IDataService>(CreateClient);
        }

        public string UriBase
        {
            get
            {
                // Reading Client forces CreateClient to run, so Channel is set before its address
                // is used.
                var _temp = Client;
                var uri = Channel.Endpoint.Address.Uri;

                return uri.AbsoluteUri.Replace(uri.AbsolutePath, "");
            }
        }

        /// <summary>
        /// The typed-fault catch comes before the general one. A remote UpdateFault is logged from
        /// its detail and re-raised under a new reason with its stack traces dropped. Anything
        /// else, transport errors included, is wrapped by UpdateFault.Throw with the full
        /// inner-exception chain. The other forwarding methods follow the same pattern.
        /// </summary>
        public DataReceipt SubmitAsync(StreamedFile request)
        {
            try
            {
                return Client.SubmitAsync(request);
            }
            catch (FaultException<UpdateFault> ex)
            {
                Logger.ExceptionReport(ex.Detail, $"SubmitAsync failed for {request.Filename} ({ex.Message})");
                throw
                    UpdateFault.Rethrow
                        (ex, $"Submission failed on remote: {ex.Reason.ToString()}");
            }
            catch (Exception e)
            {
                Logger.ExceptionReport(e, $"SubmitAsync failed for {request.Filename}");
                throw UpdateFault.Throw(e, "Cold submitting file to server failed");
            }
        }

        public StreamedFile RetrieveAsync(FileRequest request)
        {
            try
            {
                return Client.RetrieveAsync(request);
            }
            catch (FaultException<UpdateFault> ex)
            {
                Logger.ExceptionReport(ex.Detail, $"RetrieveAsync failed for {request.Filename} ({ex.Message})");
                throw
                    UpdateFault.Rethrow
                        (ex, $"Retrieval failed on remote: {ex.Reason.ToString()}");
            }
            catch (Exception e)
            {
                Logger.ExceptionReport(e, $"RetrieveAsync failed for {request.Filename}");
                throw UpdateFault.Throw(e, "Cold retrieving file from server failed");
            }
        }

        /// <summary>
        /// Runs once through the Lazy; the factory stays referenced in Channel so UriBase can read
        /// the endpoint address.
        /// </summary>
        private IDataService CreateClient()
        {
            Channel = new ChannelFactory<IDataService>(BindingId);
            return Channel.CreateChannel();
        }

        public DataReceipt Submit(ImmediateFile request)
        {
            try
            {
                return Client.Submit(request);
            }
            catch (FaultException<UpdateFault> ex)
            {
                Logger.ExceptionReport(ex.Detail, $"Submit failed for {request.Filename} ({ex.Message})");

                throw
                    UpdateFault.Rethrow
                        (ex, $"Submit failed on remote: {ex.Reason.ToString()}");
            }
            catch (Exception e)
            {
                Logger.ExceptionReport(e, $"Submit failed for {request.Filename}");
                throw UpdateFault.Throw(e, "Submitting file to server failed");
            }
        }

        public string SubmitGeneric(string request)
        {
            try
            {
                return Client.SubmitGeneric(request);
            }
            catch (FaultException<UpdateFault> ex)
            {
                Logger.ExceptionReport(ex.Detail, $"Submit failed for {request} ({ex.Message})");

                throw
                    UpdateFault.Rethrow
                        (ex, $"Submit failed on remote: {ex.Reason.ToString()}");
            }
            catch (Exception e)
            {
                Logger.ExceptionReport(e, $"Submit failed for {request}");
                throw UpdateFault.Throw(e, "Submitting file to server failed");
            }
        }


        public RetrieveResult Retrieve(FileRequest request)
        {
            try
            {
                return Client.Retrieve(request);
            }
            catch (FaultException<UpdateFault> ex)
            {
                Logger.ExceptionReport(ex.Detail, $"Retrieve failed for {request.Filename} ({ex.Message})");

                throw
                    UpdateFault.Rethrow
                        (ex, $"Retrieve failed on remote: {ex.Reason.ToString()}");
            }
            catch (Exception e)
            {
                Logger.ExceptionReport(e, $"Retrieve failed for {request.Filename}");
                throw UpdateFault.Throw(e, "Retrieving file from server failed");
            }
            
        }

        /// <summary>
        /// With only a general catch, a remote UpdateFault here is wrapped like any other
        /// exception. Its new detail is built from the fault's message rather than copied, and the
        /// reason becomes "See detail".
        /// </summary>
        public void MakeAssociations(string json)
        {
            try
            {
                Client.MakeAssociations(json);
            }
            catch(Exception e)
            {
                Logger.ExceptionReport(e, $"MakeAssociations failed for {json}");
                throw UpdateFault.Throw(e);
            }
        }

        /// <summary>
        /// Same handling as MakeAssociations; the log entry carries the full exception text instead
        /// of request data.
        /// </summary>
        public void SetupPurchase(StoreRequestPackage pack)
        {
            try
            {
                Client.SetupPurchase(pack);
            }
            catch (Exception e)
            {
                Logger.ExceptionReport(e, $"SetupPurchase failed.  Error: {e.ToString()}");
                throw UpdateFault.Throw(e);
            }


        }

        /// <summary>
        /// Failures are handled as in Submit, except that a non-fault failure gets the default "See
        /// detail" reason.
        /// </summary>
        public string Query(string token, string jsonQuery)
        {
            try
            {
                return Client.Query(token, jsonQuery);
            }
            catch (FaultException<UpdateFault> ex)
            {
                Logger.ExceptionReport(ex.Detail, $"Query failed for {jsonQuery} ({ex.Message})");

                throw
                    UpdateFault.Rethrow
                        (ex, $"Query failed on remote: {ex.Reason.ToString()}");
            }
            catch (Exception e)
            {
                Logger.ExceptionReport(e, $"Query failed for {jsonQuery}");
                throw UpdateFault.Throw(e);
            }
        }
    }
}
