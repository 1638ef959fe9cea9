/*
 * Runs data service calls off the caller's thread. It uploads a byte array through a
 * progress-reporting stream, downloads a file either as a live response stream or as a whole JSON
 * payload, and forwards plain queries. Downloads call the service's /api/File/ endpoints directly
 * over HttpClient, with the session token from the DI locator sent in a Token header.
 */
using Common;
using Common.Interfaces;
using Newtonsoft.Json;
using PrivoVik;
using PrivoVik.Models;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Ignition.Core.Communication
{
    //Use this to spawn off blocking calls to the data service and unblock the http polling loop

    public class TaskDataServiceConsumer
    {
        private readonly IDataServiceClient DataClient;
        public Action<string, int?> ProgressCallback { get; set; }

        public TaskDataServiceConsumer(IDataServiceClient dataClient)
        {
            this.DataClient = dataClient;
            // The default handler throws. Uploads call it from each stream read, so
            // ProgressCallback must be assigned before UploadFile, or the first read fails and
            // ends the upload.
            this.ProgressCallback = (string a, int? b) => { throw new NotSupportedException("Progress handler has not been assigned!"); };
        }

        public async Task UploadFile(string token, byte[] data, string identifier, string fileType, string userGuid, string serial)
        {
            // Null data is sent as an empty file of length 0.
            var notYetStreamed = data == null ? new byte[0] : data;

            var memoryStream = new ProgressHappyMemoryStream(notYetStreamed, i => ProgressCallback(null, i));

            // SubmitAsync is not awaited, and completion is detected through the stream's Signal
            // instead.
            DataClient.SubmitAsync(new StreamedFile
            {
                Token = token,
                Filename = identifier,
                Length = notYetStreamed.Length,
                Metadata = JsonConvert.SerializeObject(new { fileType = fileType, userGuid = userGuid, serial = serial }),
                Stream = memoryStream
            });

            // Returns once the stream has been read to its end or a read has thrown, without
            // waiting for a server reply.
            await memoryStream.Signal.WaitAsync();
        }

        public async Task<StreamResult> GetDownloadStreamAsync(string token, string identifier)
        {
            var uriBase = DataClient.UriBase + "/api/File/";
            var parms = "?token=" + Uri.EscapeDataString(token ?? "") + "&filename=" + Uri.EscapeDataString(identifier ?? "");
            // Timeout is 30 minutes, since this TimeSpan constructor takes days, hours, minutes
            // and seconds.
            var client = new HttpClient
            {
                BaseAddress = new Uri(uriBase),
                Timeout = new TimeSpan(0, 0, 30, 0)
            };
            var sessionToken = DILocator.Instance.One<ISessionToken>();
            client.DefaultRequestHeaders.Add("Token", sessionToken.Token);

            // ResponseHeadersRead lets the call return as soon as headers arrive, so the body in
            // Stream is read from the network as the caller consumes it.
            var responseMessage = await client.GetAsync("StreamingRetrieveAsync/" + parms, HttpCompletionOption.ResponseHeadersRead);

            // A non-success status throws HttpRequestException before any headers are parsed.
            responseMessage.EnsureSuccessStatusCode();

            // Missing or non-integer checksum and length headers become 0 in the result.
            var checksum = (responseMessage.Headers.TryGetValues("checksum", out var checksums) ? checksums.FirstOrDefault() : null) ?? "";
            var length = (responseMessage.Headers.TryGetValues("length", out var lengths) ? lengths.FirstOrDefault() : null) ?? "";
            return new StreamResult()
            {
                Checksum = Int32.TryParse(checksum, out var parsedChecksum) ? parsedChecksum : 0,
                Length = Int32.TryParse(length, out var parsedLength) ? parsedLength : 0,
                Stream = await responseMessage.Content.ReadAsStreamAsync()
            };
        }

        public async Task<DataResult> DownloadFile(string token, string identifier)
        {
            return await Task.Run(async () =>
            {
                var fileRequest = new FileRequest { Token = token, Filename = identifier };

                var uriBase = DataClient.UriBase + "/api/File/";
                var client = new HttpClient
                {
                    BaseAddress = new Uri(uriBase),
                    Timeout = new TimeSpan(0, 0, 30, 0)
                };
                var sessionToken = DILocator.Instance.One<ISessionToken>();
                client.DefaultRequestHeaders.Add("Token", sessionToken.Token);

                var content = new StringContent(JsonConvert.SerializeObject(fileRequest), Encoding.UTF8, "application/json");
                var responseMessage = await client.PostAsync("RetrieveAsync", content);

                responseMessage.EnsureSuccessStatusCode();

                // Blocking on Result happens inside Task.Run, off the caller's thread.
                var response = responseMessage.Content.ReadAsStringAsync().Result;

                var file = JsonConvert.DeserializeObject<ImmediateFile>(response);

                // The response checksum is narrowed to ushort for DataResult.
                return new DataResult
                {
                    File = file.FileData,
                    Checksum = (ushort)file.Checksum
                };
            });
        }

        public async Task<string> Query(string token, string queryString)
        {
            // DataClient.Query is synchronous, and Task.Run moves it to the thread pool.
            return await Task.Run(() =>
            {
                return DataClient.Query(token, queryString);
            });
        }
    }
}
