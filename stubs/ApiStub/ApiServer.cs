// Stand-in for the cloud API at p38: the two routes that the service calls, served over HTTPS on port 443
// by Mono's HttpListener, with the certificate that stubs/setup puts under ~/.config/.mono/httplistener/.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace ApiStub
{
    public class ApiServer : IDisposable
    {
        private const string Route = "/api/v1/dispositivo/legado/";
        private readonly HttpListener listener = new HttpListener();

        /// <summary>The posted devices' data by serial, under their uuid; a known plan's uuid starts with none.</summary>
        public Dictionary<string, Dictionary<string, JObject>> Devices { get; } = new Dictionary<string, Dictionary<string, JObject>>();

        public ApiServer(IEnumerable<string> plans)
        {
            foreach (string plan in plans) Devices[plan] = new Dictionary<string, JObject>();
            listener.Prefixes.Add("https://*:443/");
            listener.Start();
            new Thread(() => { while (listener.IsListening) try { Handle(listener.GetContext()); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        /// <summary>Serves the plans of a seed file (the database stand-in's) as known uuids.</summary>
        public static void Main(string[] args)
        {
            new ApiServer(JObject.Parse(File.ReadAllText(args[0]))["plans"].Select(plan => (string)plan["id"]));
            Console.WriteLine("API stand-in on https://p38.example/");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath, body = "";
            int status = 404;
            lock (Devices)
            {
                if (context.Request.HttpMethod == "POST" && path == Route + "device")
                {
                    var form = new Dictionary<string, string>();
                    foreach (string pair in new StreamReader(context.Request.InputStream).ReadToEnd().Split('&'))
                    {
                        string[] parts = pair.Split(new[] { '=' }, 2).Select(p => Uri.UnescapeDataString(p.Replace('+', ' '))).ToArray();
                        if (parts.Length == 2) form[parts[0]] = parts[1];
                    }
                    string Field(string name) => form.TryGetValue(name, out string value) ? value : null;
                    JObject data = null;
                    try { data = JsonConvert.DeserializeObject<JObject>(Field("data"), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }); } catch (Exception) { }
                    status = 400;
                    if (!string.IsNullOrEmpty(Field("type")) && !string.IsNullOrEmpty(Field("uuid")) && data != null)
                    {
                        if (!Devices.ContainsKey(Field("uuid"))) Devices[Field("uuid")] = new Dictionary<string, JObject>();
                        Devices[Field("uuid")][(string)data["serial_prefix"] + (string)data["serial_number"]] = data;
                        status = 200;
                    }
                }
                else if (context.Request.HttpMethod == "GET" && path.StartsWith(Route + "vlink/")
                    && Devices.TryGetValue(path.Substring((Route + "vlink/").Length), out var devices))
                {
                    status = 200;
                    body = new JArray(devices.Values).ToString();
                }
            }
            context.Response.StatusCode = status;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose() => listener.Close();
    }
}
