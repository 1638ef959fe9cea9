/*
 * Sends web requests to a cloud service with a shared cookie container and timeout, and returns
 * each response through a callback that gets either the result or an Exception. Each result form
 * (raw bytes, a T from JSON, a long number, a string, or nothing for SendOnly) comes in three
 * overloads: the request body as a string, the body as a string with a content type, or a caller
 * delegate that writes the request through the WebRequest and its Stream.
 */
using System;
using System.IO;
using System.Net;

namespace Common.Interfaces
{
    public interface IIxravoCloudSession
    {
        /// <summary>
        /// Settable, so callers can share or replace the cookies used between requests.
        /// </summary>
        CookieContainer CookieJar { get; set; }
        int RequestTimeOut { get; set; }
        void Bytes(string url, string requestData, Action<byte[], Exception> responseCallback);
        void Bytes(string url, string requestData, string contentType, Action<byte[], Exception> responseCallback);
        void Bytes(string url, Action<WebRequest, Stream> populateRequest, Action<byte[], Exception> responseCallback);
        void JSON<T>(string url, Action<WebRequest, Stream> populateRequest, Action<T, Exception> responseCallback);
        void JSON<T>(string url, string requestData, Action<T, Exception> responseCallback);
        void JSON<T>(string url, string requestData, string contentType, Action<T, Exception> responseCallback);
        void NumberResult(string url, Action<WebRequest, Stream> populateRequest, Action<long, Exception> responseCallback);
        void NumberResult(string url, string requestData, Action<long, Exception> responseCallback);
        void NumberResult(string url, string requestData, string contentType, Action<long, Exception> responseCallback);
        void SendOnly(string url, Action<WebRequest, Stream> populateRequest, Action<Exception> responseCallback);
        void SendOnly(string url, string requestData, Action<Exception> responseCallback);
        void SendOnly(string url, string requestData, string contentType, Action<Exception> responseCallback);
        void StringResult(string url, Action<WebRequest, Stream> populateRequest, Action<string, Exception> responseCallback);
        void StringResult(string url, string requestData, Action<string, Exception> responseCallback);
        void StringResult(string url, string requestData, string contentType, Action<string, Exception> responseCallback);
    }
}
