// Stand-in for the tax authority's live server, which this machine cannot reach. It answers the calls of
// IMSProcessor.IMSService and keeps what it receives in its data folder: Invoices/<number>.json, Logs.txt,
// Heartbeats.txt and Backups/; api/Version serves the version in <data folder>/Version.txt.
// Usage: mono LiveServer.exe http://127.0.0.1:8086/ [data folder] [newest version]
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace LiveServer
{
    public static class Program
    {
        static void Main(string[] args)
        {
            string data = args.Length > 1 ? args[1] : "LiveData";
            Start(args[0], data);
            if (args.Length > 2)
                File.WriteAllText(Path.Combine(data, "Version.txt"), args[2]);
            Console.WriteLine("Live server stand-in on " + args[0] + ", keeping what it receives in " + Path.GetFullPath(data));
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string url, string data)
        {
            Directory.CreateDirectory(Path.Combine(data, "Invoices"));
            Directory.CreateDirectory(Path.Combine(data, "Backups"));
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    try
                    {
                        Answer(context, data);
                    }
                    catch (Exception ex)
                    {
                        context.Response.StatusCode = 400;
                        Console.Error.WriteLine(ex.Message);
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string data)
        {
            var request = context.Request;
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            string text = Encoding.UTF8.GetString(body.ToArray());
            object answer;
            switch (request.Url.AbsolutePath.TrimEnd('/'))
            {
                case "/api/Invoices":
                    var invoices = JArray.Parse(text).Where(x => !string.IsNullOrEmpty((string)x["InvoiceNumber"])).ToList();
                    invoices.ForEach(x => File.WriteAllText(Path.Combine(data, "Invoices", Path.GetFileName((string)x["InvoiceNumber"]) + ".json"), x.ToString()));
                    answer = invoices.Select(x => (string)x["InvoiceNumber"]);
                    break;
                case "/api/Logs":
                    var logs = JArray.Parse(text).Where(x => x["Id"] != null).ToList();
                    File.AppendAllLines(Path.Combine(data, "Logs.txt"), logs.Select(x => x.ToString(Formatting.None)));
                    answer = logs.Select(x => (long)x["Id"]);
                    break;
                case "/api/Heartbeat":
                    File.AppendAllLines(Path.Combine(data, "Heartbeats.txt"), new[] { JObject.Parse(text).ToString(Formatting.None) });
                    answer = "Alive";
                    break;
                case "/api/Backup":
                    answer = Path.GetFileName(request.QueryString["posId"] + "_" + request.QueryString["name"]);
                    File.WriteAllBytes(Path.Combine(data, "Backups", (string)answer), body.ToArray());
                    break;
                case "/api/Version":
                    string version = Path.Combine(data, "Version.txt");
                    answer = File.Exists(version) ? File.ReadAllText(version).Trim() : "0.0";
                    break;
                default:
                    context.Response.StatusCode = 404;
                    return;
            }
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(json, 0, json.Length);
        }
    }
}
