// Stands in for the update web service's plain HTTP side: the file downloads the program makes
// (/api/File/RetrieveAsync, /api/File/StreamingRetrieveAsync/) and, at the address the
// {"sku":...} query hands out, the registration form and the store page.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik.Faults;
using PrivoVik.Models;

namespace UpdateService
{
    public class Web
    {
        private readonly Catalog Catalog;
        private readonly Store Store;
        private readonly Service Service;
        private readonly HttpListener Listener = new HttpListener();

        public Web(Catalog catalog, Store store, Service service, int port)
        {
            Catalog = catalog;
            Store = store;
            Service = service;
            // "*" because Mono's ServiceHost already holds the port on every address.
            Listener.Prefixes.Add($"http://*:{port}/api/File/");
            Listener.Prefixes.Add($"http://*:{port}/Pages/");
        }

        public void Start()
        {
            Listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await Listener.GetContextAsync();
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        private void Handle(HttpListenerContext c)
        {
            var path = c.Request.Url.AbsolutePath.TrimEnd('/');
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {c.Request.HttpMethod} {c.Request.Url.PathAndQuery}");
            try
            {
                var page = Regex.Match(path, "^/Pages/([^/]+)/(Register|Registered|StoreClosed)$");
                if (path == "/api/File/RetrieveAsync" && c.Request.HttpMethod == "POST")
                {
                    var request = JObject.Parse(ReadBody(c));
                    var (name, data) = Find((string)request["Token"], (string)request["Filename"]);
                    var file = new ImmediateFile { Token = (string)request["Token"], Filename = name, Length = data.Length, Checksum = (int)Crc32.Of(data), FileData = data };
                    Send(c, 200, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(file)));
                }
                else if (path == "/api/File/StreamingRetrieveAsync" && c.Request.HttpMethod == "GET")
                {
                    var (_, data) = Find(c.Request.QueryString["token"], c.Request.QueryString["filename"]);
                    c.Response.AddHeader("checksum", ((int)Crc32.Of(data)).ToString());
                    c.Response.AddHeader("length", data.Length.ToString());
                    Send(c, 200, "application/octet-stream", data);
                }
                else if (page.Success && Catalog.Skus.ContainsKey(Uri.UnescapeDataString(page.Groups[1].Value)))
                    Page(c, Uri.UnescapeDataString(page.Groups[1].Value), page.Groups[2].Value);
                else
                    Send(c, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
            }
            catch (Exception e)
            {
                var fault = e as FaultException<UpdateFault>;
                var message = fault?.Detail.Exception ?? e.Message;
                Console.WriteLine($"  failed: {message}");
                Send(c, fault != null ? 403 : e is FileNotFoundException ? 404 : 400, "text/plain", Encoding.UTF8.GetBytes(message));
            }
        }

        /// <summary>A package file, or a file made for one installation, by its identifier.</summary>
        private (string, byte[]) Find(string token, string id)
        {
            Service.Check(token);
            var data = id != null && Catalog.Files.TryGetValue(id, out var file) ? file : Store.FindGenerated(id);
            return (id, data ?? throw new FileNotFoundException($"No file '{id}'."));
        }

        /// <summary>
        /// Register: the registration form, or the store page when opened with a UserId; a posted
        /// user name creates a user for the serial and leads to Registered?userGuid=id. The store's
        /// Done leads to StoreClosed.
        /// </summary>
        private void Page(HttpListenerContext c, string sku, string name)
        {
            var q = c.Request.QueryString;
            var e = (Func<string, string>)WebUtility.HtmlEncode;
            if (name == "Register" && c.Request.HttpMethod == "POST")
            {
                var form = HttpUtility.ParseQueryString(ReadBody(c));
                var serial = form["serialNumber"];
                var userName = form["userName"]?.Trim();
                if (string.IsNullOrEmpty(serial) || string.IsNullOrEmpty(userName))
                {
                    Html(c, 400, "Register", "<p>A user name is needed.</p>" + RegisterForm(serial, null, e));
                    return;
                }
                var id = Store.CreateUser(userName, serial, sku);
                c.Response.AddHeader("Location", $"{c.Request.Url.GetLeftPart(UriPartial.Authority)}/Pages/{Uri.EscapeDataString(sku)}/Registered?userGuid={id}");
                Send(c, 303, "text/plain", new byte[0]);
            }
            else if (name == "Register" && q["UserId"] != null)
            {
                var user = Store.FindUser(q["UserId"]);
                var done = $"StoreClosed?Serial={Uri.EscapeDataString(q["Serial"] ?? "")}&UserId={Uri.EscapeDataString(q["UserId"])}";
                Html(c, 200, "Store", $"<h1>Store for {e(q["SKU"])}</h1><p>User: {e(user?.UserName ?? q["UserId"])}</p><p>Serial: {e(q["Serial"])}</p>"
                    + $"<p>Purchased: {e(q["Purchased"])}</p><p>Tags: {e(q["Tags"])}</p><p><a href=\"{e(done)}\">Done</a></p>");
            }
            else if (name == "Register")
                Html(c, 200, "Register", RegisterForm(q["serialNumber"], q["lastUser"], e));
            else if (name == "Registered" && Store.FindUser(q["userGuid"]) is Store.User user)
                Html(c, 200, "Registered", $"<p>{e(user.UserName)} is registered for serial {e(user.Serial)}.</p>");
            else if (name == "StoreClosed")
                Html(c, 200, "Store closed", "<p>The store is closed.</p>");
            else
                Send(c, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
        }

        private static string RegisterForm(string serial, string lastUser, Func<string, string> e) =>
            $"<h1>Register your device</h1><p>Serial number: {e(serial)}</p>"
            + (string.IsNullOrEmpty(lastUser) ? "" : $"<p>Last registered to: {e(lastUser)}</p>")
            + $"<form method=\"post\" action=\"Register\"><input type=\"hidden\" name=\"serialNumber\" value=\"{e(serial)}\">"
            + "<p><label>User name <input name=\"userName\"></label></p><p><button type=\"submit\">Register</button></p></form>";

        private static void Html(HttpListenerContext c, int status, string title, string body) =>
            Send(c, status, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(
                $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body>{body}</body></html>"));

        private static string ReadBody(HttpListenerContext c)
        {
            using (var reader = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private static void Send(HttpListenerContext c, int status, string type, byte[] data)
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = type;
            c.Response.ContentLength64 = data.Length;
            c.Response.OutputStream.Write(data, 0, data.Length);
            c.Response.Close();
        }
    }
}
