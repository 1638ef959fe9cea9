/*
 * Sends POST requests to a cloud service over one shared cookie container and hands each reply to
 * a callback, either as raw text or decoded as JSON, bytes, a number, or only an error. Every
 * overload builds a request-writing delegate and passes it to the delegate form of StringResult,
 * which does the actual work. StringResult starts the request asynchronously. A polling loop run
 * through IAsyncStub watches a finished flag that the response callback sets, and delivers either
 * the text (with the request's error, if it failed) or a timeout. An Auth cookie received from the
 * server is kept in CookieJar, so later requests carry it.
 */
using Common.Interfaces;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Common
{
    /// <summary>
    /// Bound as a singleton, so every consumer shares the same CookieJar and therefore the same
    /// login state.
    /// </summary>
    [IOCBinder(typeof(IIxravoCloudSession), IOCBinderPolicy.SINGLETON)]
    public class IxravoCloudSession : IIxravoCloudSession
    {
        public CookieContainer CookieJar { get; set; }
        private ILog Logger { get; set; }
        private IAsyncStub Async { get; set; }
        /// <summary>
        /// Time limit in milliseconds; StringResult divides it by 1000 and compares it with the
        /// seconds summed from the polling deltas.
        /// </summary>
        public int RequestTimeOut { get; set; }

        [IOCConstructor]
        public IxravoCloudSession(ILog logger, IAsyncStub asyncStub)
        {
            this.CookieJar = new CookieContainer();
            this.Logger = logger;
            this.Async = asyncStub;
            this.RequestTimeOut = 300000; // 5 Minutes brah
        }

        public void JSON<T>(string url, string requestData, Action<T, Exception> responseCallback)
        {
            JSON<T>(url, requestData, IxravoCloudSessionMimes.TEXT, responseCallback);
        }

        public void JSON<T>(string url, string requestData, string contentType, Action<T, Exception> responseCallback)
        {
            // The body is encoded to UTF-8 once, up front. The delegate writes it only after the
            // request stream is open, and sets the content type first, which replaces the TEXT
            // default that StringResult applies.
            var bytes = Encoding.UTF8.GetBytes(requestData);
            JSON<T>(url, (webRequest, stream) =>
            {
                webRequest.ContentType = contentType;
                stream.Write(bytes, 0, bytes.Length);
            }, responseCallback);
        }

        public void JSON<T>(string url, Action<System.Net.WebRequest, System.IO.Stream> populateRequest, Action<T, Exception> responseCallback)
        {
            StringResult(url, populateRequest, (result, exception) =>
            {
                // Checked only when the reply is delivered, so the exception is thrown from inside
                // StringResult's callbacks rather than at call time.
                if (responseCallback == null)
                {
                    throw new ArgumentNullException("Response callback cannot be null.");
                }

                // A timeout also ends up here, because StringResult passes string.Empty, so the
                // caller sees "Response text is empty" instead of the timeout exception.
                if (String.IsNullOrEmpty(result))
                {
                    responseCallback(default(T), new Exception("Response text is empty"));
                    return;
                }

                var resultObject = default(T);
                // A parse failure is only logged. The callback still runs with default(T) and the
                // transport's exception, which is null for a delivered reply.
                try
                {
                    resultObject = JsonConvert.DeserializeObject<T>(result);
                }
                catch (Exception jsonException)
                {
                    Logger.Warn("Could not deserialize object of type {0} from string \"{1}\" with exception: {2}", typeof(T), result, jsonException);
                }
                responseCallback(resultObject, exception);
            });
        }

        public void Bytes(string url, string requestData, Action<byte[], Exception> responseCallback)
        {
            var bytes = Encoding.UTF8.GetBytes(requestData);
            // No content type is set here, so the TEXT default from StringResult stays in place.
            Bytes(url, (_, stream) =>
            {
                stream.Write(bytes, 0, bytes.Length);
            }, responseCallback);
        }

        public void Bytes(string url, string requestData, string contentType, Action<byte[], Exception> responseCallback)
        {
            var bytes = Encoding.UTF8.GetBytes(requestData);
            Bytes(url, (webRequest, stream) =>
            {
                webRequest.ContentType = contentType;
                stream.Write(bytes, 0, bytes.Length);
            }, responseCallback);
        }

        public void Bytes(string url, Action<System.Net.WebRequest, System.IO.Stream> populateRequest, Action<byte[], Exception> responseCallback)
        {
            StringResult(url, populateRequest, (result, exception) =>
            {
                if (responseCallback != null)
                {
                    // The reply text is decoded with BinaryHelper.Base64URLDecode. On timeout, the
                    // empty string is passed to it together with the exception.
                    responseCallback(result == null ? null : BinaryHelper.Base64URLDecode(result), exception);
                }
            });
        }

        public void StringResult(string url, string requestData, Action<string, Exception> responseCallback)
        {
            var bytes = Encoding.UTF8.GetBytes(requestData);
            StringResult(url, (_, stream) =>
                {
                    stream.Write(bytes, 0, bytes.Length);
                },
                responseCallback);
        }

        public void StringResult(string url, string requestData, string contentType, Action<string, Exception> responseCallback)
        {
            var bytes = Encoding.UTF8.GetBytes(requestData);
            StringResult(url, (webRequest, stream) =>
                {
                    webRequest.ContentType = contentType;
                    stream.Write(bytes, 0, bytes.Length);
                },
                responseCallback);
        }

        public void StringResult(string url, Action<System.Net.WebRequest, System.IO.Stream> populateRequest, Action<string, Exception> responseCallback)
        {
            // Every request is a POST. The content type starts as TEXT, and populateRequest may
            // override it.
            var request = (HttpWebRequest)WebRequest.Create(url);
            Logger.Diag(LoggingDiagnosticCategories.SESSION, "Making web request to {0}", url);
            request.CookieContainer = CookieJar;
            request.Method = "POST";
            request.ContentType = IxravoCloudSessionMimes.TEXT;

            // Shared between the response callback, which may run on another thread, and the
            // polling lambda below. The flag is set only after responseText has been read
            // completely.
            var requestHasFinished = false;
            var responseText = string.Empty;
            Exception requestError = null;

            try
            {
                request.BeginGetRequestStream(asyncRequest =>
                {
                    // The request itself travels as the async state, supplied as the second
                    // argument to BeginGetRequestStream.
                    var newRequest = (HttpWebRequest)asyncRequest.AsyncState;
                    Stream stream;
                    try { stream = newRequest.EndGetRequestStream(asyncRequest); }
                    catch (Exception e) { requestError = e; requestHasFinished = true; return; }

                    // Call the return requester
                    populateRequest(newRequest, stream);

                    // Closing the stream completes the body; the response is requested only after
                    // that.
                    stream.Close();

                    // Now get the response
                    newRequest.BeginGetResponse(asyncRequestInside =>
                    {
                        var insideRequest = (HttpWebRequest)asyncRequestInside.AsyncState;
                        HttpWebResponse response;
                        try { response = (HttpWebResponse)insideRequest.EndGetResponse(asyncRequestInside); }
                        catch (Exception e) { requestError = e; requestHasFinished = true; return; }
                        using (var responseStream = response.GetResponseStream())
                        {
                            using (var reader = new StreamReader(responseStream))
                            {
                                responseText = reader.ReadToEnd();
                                reader.Close();
                            }
                            if (responseStream != null)
                                responseStream.Close();
                        }

                        //don't overwrite authenticated cookies with unauthenticated ones
                        if (response.Cookies.Cast<Cookie>().Any(c => c.Name == "Auth"))
                        {
                            // The jar is updated only while it holds no Auth cookie for this URI.
                            // Once one is stored, Auth cookies in later replies are ignored.
                            if (CookieJar != null && CookieJar.GetCookies(request.RequestUri).Cast<Cookie>().All(c => c.Name != "Auth"))
                            {
                                PutAuthCookieInJar(response.Cookies);
                            }
                        }

                        Logger.Diag(LoggingDiagnosticCategories.SESSION, "Response from server {0}", responseText);
                        requestHasFinished = true;
                        response.Close();
                    }, newRequest);
                }, request);

                var elapsedTime = 0f;
                // Each call receives the time since the previous call as delta, summed as seconds.
                // The lambda returns false once it has delivered a result or the limit has passed,
                // and true while it is still waiting.
                Async.UpdateLoop(delta =>
                {
                    // With the default 300000 ms this gives 300 seconds. It is recomputed on every
                    // tick, so a change to RequestTimeOut during a request takes effect.
                    var incrResponseTimeMaxSec = (RequestTimeOut / 1000f); 

                    var retval = true;

                    if (requestHasFinished)
                    {
                        retval = false;
                        if (responseCallback != null)
                        {
                            responseCallback(responseText, requestError);
                            // Cleared so that the timeout check below, or a later tick, cannot
                            // deliver a second result.
                            responseCallback = null;
                        }
                    }

                    elapsedTime += delta;

                    // Example: with ticks of 0.5 s and no reply, the 601st tick brings elapsedTime
                    // to 300.5, which exceeds 300 and reports the timeout.
                    if (elapsedTime > incrResponseTimeMaxSec)
                    {
                        if (responseCallback != null)
                        {
                            retval = false;
                            responseCallback(string.Empty, new Exception("Login response timeout"));
                        }
                    }

                    return retval;
                });
            }
            catch (Exception e)
            {
                // Catches exceptions thrown synchronously while the request is started and passes
                // them on with an empty string.
                if (responseCallback != null)
                {
                    responseCallback(string.Empty, e);
                }
            }
        }
        public void NumberResult(string url, string requestData, Action<long, Exception> responseCallback)
        {
            NumberResult(url, requestData, IxravoCloudSessionMimes.TEXT, responseCallback);
        }

        public void NumberResult(string url, string requestData, string contentType, Action<long, Exception> responseCallback)
        {
            var dat = Encoding.UTF8.GetBytes(requestData);
            NumberResult(url, (webRequest, stream) => 
            {
                webRequest.ContentType = contentType;
                stream.Write(dat, 0, dat.Length); 
            }, responseCallback);
        }

        public void NumberResult(string url, Action<System.Net.WebRequest, System.IO.Stream> populateRequest, Action<long, Exception> responseCallback)
        {
            StringResult(url, populateRequest, (result, exception) => 
            {
                if(result != null && responseCallback != null)
                {
                    var number = 0L;
                    try
                    {
                        // Example: the reply "42" gives 42. A non-numeric or empty reply,
                        // including the empty text after a timeout, fails to convert and gives 0,
                        // so callers must check the exception rather than the number.
                        number = Convert.ToInt64(result);
                    }
                    catch
                    {
                        number = 0L;
                    }
                    responseCallback(number, exception); 
                }
            });
        }

        public void SendOnly(string url, string requestData, Action<Exception> responseCallback)
        {
            SendOnly(url, requestData, IxravoCloudSessionMimes.TEXT, responseCallback);
        }

        public void SendOnly(string url, string requestData, string contentType, Action<Exception> responseCallback)
        {
            var dat = Encoding.UTF8.GetBytes(requestData);
            SendOnly(url, (webRequest, stream) =>
            {
                webRequest.ContentType = contentType;
                stream.Write(dat, 0, dat.Length);
            }, responseCallback);
        }

        public void SendOnly(string url, Action<System.Net.WebRequest, System.IO.Stream> populateRequest, Action<Exception> responseCallback)
        {
            // The reply text is discarded; only the exception, which is null on success, reaches
            // the caller.
            StringResult(url, populateRequest, (result, exception) =>
                {
                    if (responseCallback != null)
                    {
                        responseCallback(exception);
                    }
                });
        }

        private void PutAuthCookieInJar(System.Collections.IEnumerable cookieCollection)
        {
            // Takes the first cookie named Auth; if there is none, nothing is added.
            var cookie = cookieCollection.Cast<Cookie>().Where(c => c.Name == "Auth").FirstOrDefault();
            if (cookie != null && CookieJar != null)
            {
                CookieJar.Add(cookie);
            }
        }
    }
}
