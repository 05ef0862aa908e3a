// Stand-in for the Sitecore AI config, score and logging services and for AWS Kinesis PutRecord, which can't be had
// here: serves one tenant from a JSON data file on 127.0.0.1 and records what it was sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIService
{
    public class AIServiceServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        private readonly JObject _data;

        public AIServiceServer(string dataFile, int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port;
            _data = JObject.Parse(File.ReadAllText(dataFile).Replace("$(BaseUrl)", Url));
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        public string TenantId => (string)_data["TenantId"];

        public string Token => (string)_data["Token"];

        public List<string> Requests { get; } = new List<string>();

        public List<JToken> Logs { get; } = new List<JToken>();

        public List<JToken> Variations { get; } = new List<JToken>();

        public List<JObject> ScoreRequests { get; } = new List<JObject>();

        public List<JObject> KinesisRecords { get; } = new List<JObject>();

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception ex) { Reply(context.Response, 500, new JObject { ["Message"] = ex.Message }); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = request.Url.AbsolutePath;
            lock (Requests) { Requests.Add(request.HttpMethod + " " + request.Url.PathAndQuery); }

            // Stores and answers any PutRecord, whatever stream it names and without checking the
            // request's signature, unlike Kinesis, which rejects unsigned requests and streams
            // that do not exist.
            if (path == "/" && request.HttpMethod == "POST" && request.Headers["X-Amz-Target"] == "Kinesis_20131202.PutRecord")
            {
                var put = JObject.Parse(body);
                lock (KinesisRecords)
                {
                    KinesisRecords.Add(new JObject
                    {
                        ["StreamName"] = put["StreamName"],
                        ["PartitionKey"] = put["PartitionKey"],
                        ["Data"] = Encoding.UTF8.GetString(Convert.FromBase64String((string)put["Data"]))
                    });
                    // The sequence number here is the count of stored records, starting at 1,
                    // unlike Kinesis, whose sequence numbers are long numeric strings.
                    Reply(context.Response, 200, new JObject { ["SequenceNumber"] = KinesisRecords.Count.ToString(), ["ShardId"] = "shardId-000000000000" });
                }
                return;
            }
            if (path == "/records" && request.HttpMethod == "GET")
            {
                Reply(context.Response, 200, JToken.FromObject(new { Requests, Logs, Variations, KinesisRecords, ScoreRequests }));
                return;
            }
            if (path.StartsWith("/api/") && (request.Headers["TenantId"] != TenantId || request.Headers["Authorization"] != "Bearer " + Token))
            {
                Reply(context.Response, 401, new JObject { ["Message"] = "Authorization has been denied for this request." });
                return;
            }

            JToken answer = null;
            switch (request.HttpMethod + " " + path)
            {
                case "GET /api/getSettings/Plugin": answer = _data["Settings"]; break;
                case "GET /api/getComponentTests": answer = _data["ComponentTests"]; break;
                case "GET /api/getDefaultScore": answer = _data["DefaultScore"]; break;
                case "GET /api/getComponentMapping": answer = _data["ComponentMapping"]; break;
                case "POST /api/getScore":
                    var scoreRequest = JObject.Parse(body);
                    lock (ScoreRequests) { ScoreRequests.Add(scoreRequest); }
                    var score = _data["Scores"]?.FirstOrDefault(s => (string)s["TestId"] == (string)scoreRequest["TestId"] && (string)s["CellNumber"] == (string)scoreRequest["CellNumber"]);
                    if (score != null)
                    {
                        answer = score["Response"].DeepClone();
                        answer["Expired"] = DateTime.UtcNow.AddHours(1);
                    }
                    break;
                case "POST /api/getDashboardData": answer = _data["Dashboard"]?[(string)JObject.Parse(body)["Type"]]; break;
                case "POST /api/updateComponentVariation":
                    lock (Variations) { Variations.Add(JToken.Parse(body)); }
                    answer = new JObject { ["Message"] = "Component variation updated" };
                    break;
                case "POST /api/postlog":
                    lock (Logs) { Logs.AddRange(JArray.Parse(body)); }
                    answer = new JObject();
                    break;
                default:
                    Reply(context.Response, 404, new JObject { ["Message"] = "No HTTP resource was found that matches the request URI " + request.Url });
                    return;
            }
            if (answer == null)
            {
                Reply(context.Response, 404, new JObject { ["Message"] = "No data found for the request" });
                return;
            }
            Reply(context.Response, 200, answer);
        }

        private static void Reply(HttpListenerResponse response, int status, JToken json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
