// Stand-in of the QMS catalogue service (geoservices search and details), on 127.0.0.1, over qms-data.json beside
// this program. GET /api/v1/geoservices/?search=&limit=&offset= answers {count, next, previous, results} where the
// name contains the text (short records); GET /api/v1/geoservices/{id}/ answers the whole record, or 404.
// Start: `mono bin/QmsServer.exe [port]` (default 8481); tests create StandIn.Servers.QmsServer with a free port.
using System.Globalization;
using System.Net;
using System.Text.Json;

namespace StandIn.Servers
{
    public sealed class QmsServer : LocalServer
    {
        private static readonly string[] ShortFields = { "id", "name", "type", "epsg", "submitter", "cumulative_status" };
        private readonly List<JsonElement> _records;

        public QmsServer(int port) : base(port)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(QmsServer).Assembly.Location), "qms-data.json");
            _records = JsonDocument.Parse(File.ReadAllText(path)).RootElement.EnumerateArray().ToList();
        }

        protected override void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            const string prefix = "/api/v1/geoservices";
            if (path == prefix)
            {
                Send(response, "application/json", Search(request));
                return;
            }
            var record = path.StartsWith(prefix + "/") && int.TryParse(path.Substring(prefix.Length + 1), out int id)
                ? _records.FirstOrDefault(r => r.GetProperty("id").GetInt32() == id)
                : default;
            if (record.ValueKind != JsonValueKind.Object)
            {
                response.StatusCode = 404;
                return;
            }
            Send(response, "application/json", JsonSerializer.SerializeToUtf8Bytes(record));
        }

        private byte[] Search(HttpListenerRequest request)
        {
            string text = request.QueryString["search"] ?? "";
            int limit = int.TryParse(request.QueryString["limit"], out int l) ? l : 20;
            int offset = int.TryParse(request.QueryString["offset"], out int o) ? o : 0;
            var found = _records.Where(r => r.GetProperty("name").GetString().IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            var stream = new MemoryStream();
            using (var json = new Utf8JsonWriter(stream))
            {
                json.WriteStartObject();
                json.WriteNumber("count", found.Count);
                WritePage(json, "next", text, limit, offset + limit, offset + limit < found.Count);
                WritePage(json, "previous", text, limit, Math.Max(0, offset - limit), offset > 0);
                json.WriteStartArray("results");
                foreach (var record in found.Skip(offset).Take(limit))
                {
                    json.WriteStartObject();
                    foreach (var field in ShortFields)
                    {
                        json.WritePropertyName(field);
                        record.GetProperty(field).WriteTo(json);
                    }
                    json.WriteEndObject();
                }
                json.WriteEndArray();
                json.WriteEndObject();
            }
            return stream.ToArray();
        }

        private void WritePage(Utf8JsonWriter json, string name, string text, int limit, int offset, bool exists)
        {
            if (!exists)
            {
                json.WriteNull(name);
                return;
            }
            json.WriteString(name, BaseUrl + "/api/v1/geoservices/?search=" + Uri.EscapeDataString(text)
                + "&limit=" + limit.ToString(CultureInfo.InvariantCulture) + "&offset=" + offset.ToString(CultureInfo.InvariantCulture));
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8481;
            using (var server = new QmsServer(port))
            {
                server.Start();
                Console.WriteLine("Каталог QMS: " + server.BaseUrl + "/api/v1/geoservices/ . Enter - выход.");
                Console.ReadLine();
            }
        }
    }
}
