// Stand-in for the sync web service, not the real one. It takes what SolviLix's Lib.PostRequest
// posts to report/createcimreport: the table name and the rows as Base64 of gzip of JSON. It keeps
// the rows and answers with the Trntype, Acno and Itemc of each row that has all three.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace SyncServiceStandIn
{
    static class Program
    {
        static readonly string[] Keys = { "Trntype", "Acno", "Itemc" };

        // Argument: the service address, as App.config's ServiceUrl.
        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:57702/api/";
            Dictionary<string, List<JsonNode>> received = new Dictionary<string, List<JsonNode>>();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Sync service stand-in on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                JsonObject reply;
                try
                {
                    if (context.Request.HttpMethod != "POST" || !context.Request.Url.AbsolutePath.EndsWith("/report/createcimreport"))
                        throw new InvalidOperationException("Only POST report/createcimreport is served.");
                    JsonNode body = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                    string table = (string)body["TableName"];
                    JsonArray rows;
                    using (GZipStream gzip = new GZipStream(new MemoryStream(Convert.FromBase64String((string)body["Data"])), CompressionMode.Decompress))
                        rows = JsonNode.Parse(gzip).AsArray();
                    if (!received.ContainsKey(table)) received[table] = new List<JsonNode>();
                    received[table].AddRange(rows.Select(row => row.DeepClone()));
                    JsonArray accepted = new JsonArray(rows.Where(row => Keys.All(key => row[key] != null))
                        .Select(row => (JsonNode)new JsonObject(Keys.Select(key => KeyValuePair.Create(key, row[key].DeepClone())))).ToArray());
                    Console.WriteLine("table " + table + ": " + rows.Count + " rows received, " + accepted.Count + " accepted");
                    reply = new JsonObject { ["Result"] = accepted };
                    context.Response.StatusCode = 200;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("request refused: " + ex.Message);
                    reply = new JsonObject { ["Message"] = ex.Message };
                    context.Response.StatusCode = 400;
                }
                byte[] answer = Encoding.UTF8.GetBytes(reply.ToJsonString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
