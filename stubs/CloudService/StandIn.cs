// Stand-in for the NorvoRio cloud service, for running and testing Seam Uploader where the real
// service cannot be had. Users and settings come from users.json and settings.json beside it.
// Every user's licence is refused unless a test's own call to MarkLicensed, in its own process,
// marks that user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using JalnebexCommon.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudService
{
    public static class StandIn
    {
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly Dictionary<string, JObject> Users = Load<Dictionary<string, JObject>>("users.json");
        private static readonly Dictionary<string, string> Settings = Load<Dictionary<string, string>>("settings.json");
        private static readonly HashSet<string> Licensed = new HashSet<string>();
        private static readonly Dictionary<string, UploadStatus> Files = new Dictionary<string, UploadStatus>();
        private static readonly Dictionary<string, string> Incoming = new Dictionary<string, string>();

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            Start(prefix);
            Console.WriteLine("NorvoRio cloud service stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Handle(listener.GetContext());
                    }
                    catch (Exception ex)
                    {
                        // After Stop, GetContext throws; that ends the loop quietly.
                        if (listener.IsListening)
                        {
                            Console.Error.WriteLine(ex.Message);
                        }
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        public static void MarkLicensed(string userName)
        {
            lock (Files)
            {
                Licensed.Add(userName);
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            var status = 200;
            string body;
            lock (Files)
            {
                switch (context.Request.Url.AbsolutePath.ToLowerInvariant())
                {
                    case "/seamfile":
                        body = HandleSeamFile(context.Request, out status);
                        break;
                    case "/user":
                        status = Users.TryGetValue(query["username"] ?? "", out var record) ? 200 : 404;
                        body = status == 200 ? record.ToString() : "\"Unknown user\"";
                        break;
                    case "/setting":
                        status = Settings.TryGetValue(query["key"] ?? "", out var value) ? 200 : 404;
                        body = JsonConvert.SerializeObject(status == 200 ? value : "Unknown setting");
                        break;
                    case "/installers/upl/current/current":
                        body = File.ReadAllText(Path.Combine(Folder, "current"));
                        break;
                    default:
                        status = 404;
                        body = "\"Not found\"";
                        break;
                }
            }

            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string HandleSeamFile(HttpListenerRequest request, out int status)
        {
            var user = request.QueryString["username"] ?? "";
            var filename = request.QueryString["filename"] ?? "";
            var result = !Users.ContainsKey(user) ? UploadStatus.UserNotFound
                : !Licensed.Contains(user) ? UploadStatus.JalnebexLicenseExpired
                : Files.TryGetValue(filename, out var known) ? known : UploadStatus.FileNotFound;
            status = 200;
            if (request.HttpMethod == "PUT")
            {
                if (result == UploadStatus.UserNotFound || result == UploadStatus.JalnebexLicenseExpired || request.QueryString["dest"] != "incoming")
                {
                    status = 403;
                    return "false";
                }

                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    Incoming[filename] = reader.ReadToEnd();
                }

                Files[filename] = UploadStatus.FoundInIncomingFolder;
                return "true";
            }

            // The query after an upload processes the file: text goes to the database, an empty
            // file to the error folder.
            if (result == UploadStatus.FoundInIncomingFolder)
            {
                Files[filename] = Incoming[filename].Length == 0 ? UploadStatus.FoundInErrorFolder : UploadStatus.FoundInDatabase;
            }

            return ((int)result).ToString();
        }

        private static T Load<T>(string name)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(Path.Combine(Folder, name)));
        }
    }
}
