// Stand-in for the vendor's web back end (version check, licence middleware, news, terms, tracking,
// AI-extension downloads): an HTTP server on loopback answering from the files of its data directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace BackEnd
{
    public class BackEndServer
    {
        private const string Refusal = "This license key cannot be activated: the license server refused it.";
        private static readonly string[] LicencePaths =
        {
            "/license-middleware/activate", "/license-middleware/deactivate", "/license-middleware/check-license",
            "/license-middleware/trial-status", "/license-middleware/start-trial",
        };
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataDirectory;
        private readonly object trackingLock = new object();

        public BackEndServer(int port, string dataDirectory)
        {
            this.dataDirectory = Path.GetFullPath(dataDirectory);
            BaseAddress = "http://localhost:" + port;
            listener.Prefixes.Add(BaseAddress + "/");
        }

        public string BaseAddress { get; }

        public string TrackingLogPath => Path.Combine(dataDirectory, "tracking.log");

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "BackEnd listener" }.Start();
        }

        public void Stop()
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    if (!listener.IsListening)
                    {
                        return;
                    }
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                Answer(context.Response, context.Request.HttpMethod.ToUpperInvariant(), path, body);
            }
            catch (Exception e)
            {
                try
                {
                    Reply(context.Response, 500, "text/plain", e.Message);
                }
                catch (Exception)
                {
                    // The client has gone; nothing left to answer.
                }
            }
        }

        private void Answer(HttpListenerResponse response, string method, string path, string body)
        {
            if (method == "POST" && LicencePaths.Contains(path))
            {
                Reply(response, 403, "application/json", JsonConvert.SerializeObject(new { message = Refusal }));
                return;
            }
            switch (method + " " + path)
            {
                case "GET /alttester-desktop-versions":
                    Reply(response, 200, "text/plain", ReadData("versions-page.txt"));
                    break;
                case "POST /license-middleware/check-version":
                    Form(body).TryGetValue("desktopVersion", out string version);
                    if (string.IsNullOrWhiteSpace(version))
                    {
                        Reply(response, 400, "text/plain", "desktopVersion is required.");
                    }
                    else if (CompareVersions(version, ReadData("min-desktop-version.txt").Trim()) >= 0)
                    {
                        Reply(response, 210, "text/plain", "Version supported.");
                    }
                    else
                    {
                        Reply(response, 211, "text/plain", "Version not supported.");
                    }
                    break;
                case "POST /license-middleware/get-latest-news":
                    Reply(response, 210, "application/json", JsonConvert.SerializeObject(new { message = ReadData("news.txt").Trim() }));
                    break;
                case "GET /license-middleware/terms-version":
                    Reply(response, 200, "text/plain", ReadData("terms-version.txt").Trim());
                    break;
                case "GET /license-middleware/supported-sdk-versions":
                    Reply(response, 200, "application/json", ReadData("supported-sdk-versions.json").Trim());
                    break;
                case "POST /tracking":
                    lock (trackingLock)
                    {
                        File.AppendAllText(TrackingLogPath, body.Replace("\r", " ").Replace("\n", " ") + Environment.NewLine);
                    }
                    Reply(response, 200, "text/plain", "Tracked.");
                    break;
                case "GET /ai-extension/configuration":
                    string configuration = JsonConvert.SerializeObject(new
                    {
                        Version = ReadData(Path.Combine("ai-extension", "version.txt")).Trim(),
                        DownloadUrl = BaseAddress + "/ai-extension/download",
                    });
                    Reply(response, 200, "application/json", configuration);
                    break;
                case "GET /ai-extension/download":
                    Reply(response, 200, "application/zip", ZipExtension());
                    break;
                default:
                    Reply(response, 404, "text/plain", "Not found: " + method + " " + path);
                    break;
            }
        }

        private string ReadData(string name)
        {
            return File.ReadAllText(Path.Combine(dataDirectory, name));
        }

        private byte[] ZipExtension()
        {
            string root = Path.Combine(dataDirectory, "ai-extension", "files");
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        string entry = file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, '/').Replace(Path.DirectorySeparatorChar, '/');
                        zip.CreateEntryFromFile(file, entry);
                    }
                }
                return stream.ToArray();
            }
        }

        private static Dictionary<string, string> Form(string body)
        {
            var fields = new Dictionary<string, string>();
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                fields[Decode(parts[0])] = parts.Length > 1 ? Decode(parts[1]) : "";
            }
            return fields;
        }

        private static string Decode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        /// <summary>Compares dotted versions part by part as numbers; a missing part counts as 0 and a part's non-digit tail is ignored.</summary>
        private static int CompareVersions(string left, string right)
        {
            long[] a = VersionParts(left), b = VersionParts(right);
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                long x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
                if (x != y)
                {
                    return x.CompareTo(y);
                }
            }
            return 0;
        }

        private static long[] VersionParts(string version)
        {
            return version.Trim().TrimStart('v', 'V').Split('.').Select(p => new string(p.TakeWhile(char.IsDigit).ToArray()))
                .Select(d => d.Length == 0 ? 0 : long.Parse(d.Length > 18 ? d.Substring(0, 18) : d)).ToArray();
        }

        private static void Reply(HttpListenerResponse response, int status, string contentType, string text)
        {
            Reply(response, status, contentType + "; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        private static void Reply(HttpListenerResponse response, int status, string contentType, byte[] content)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
            response.OutputStream.Close();
        }
    }
}
