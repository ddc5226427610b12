// Stand-in for the Spire ERP server: a small working replacement of the part of its REST API that
// BSPSpire calls, served on 127.0.0.1 from a seed file, with the records kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SpireServer
{
    /// <summary>
    /// Serves /api/{v1|v2}/status and /api/{v1|v2}/companies/{company}/{collection}/[{id}] with
    /// Basic authentication. The seed holds "version", "users" (name: password) and "companies"
    /// (company: collection: records).
    /// </summary>
    public sealed class SpireServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _data;

        public SpireServer(int port, string seedFile = null)
        {
            _data = ParseJson(File.ReadAllText(seedFile ?? Path.Combine(AppContext.BaseDirectory, "seed.json")));
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        #region HTTP
        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // The listener was closed.
                    return;
                }
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Answer(context.Response, 400, Message(ex.Message));
                }
                context.Response.Close();
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string authorization = request.Headers["Authorization"];
            if (authorization == null || !authorization.StartsWith("Basic "))
            {
                response.AddHeader("WWW-Authenticate", "Basic realm=\"Spire\"");
                Answer(response, 401, Message("Authentication required"));
                return;
            }
            string[] login = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2);
            if (login.Length != 2 || (string)_data["users"][login[0]] != login[1])
            {
                Answer(response, 401, Message("Invalid username or password"));
                return;
            }

            string[] path = request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (path.Length < 3 || path[0] != "api" || (path[1] != "v1" && path[1] != "v2"))
            {
                Answer(response, 404, Message("Not found"));
            }
            else if (path.Length == 3 && path[2] == "status" && request.HttpMethod == "GET")
            {
                Answer(response, 200, new JObject { ["version"] = _data["version"] });
            }
            else if (path.Length > 4 && path[2] == "companies")
            {
                HandleCompany(request, response, path[3], string.Join("/", path.Skip(4)));
            }
            else
            {
                Answer(response, 404, Message("Not found"));
            }
        }

        private void HandleCompany(HttpListenerRequest request, HttpListenerResponse response, string companyName, string rest)
        {
            JObject company = _data["companies"][companyName] as JObject;
            if (company == null)
            {
                Answer(response, 404, Message("Company " + companyName + " not found"));
                return;
            }
            JProperty collection = company.Properties().FirstOrDefault(p => rest == p.Name || rest.StartsWith(p.Name + "/"));
            string id = collection == null ? null : rest.Substring(collection.Name.Length).Trim('/');
            if (collection == null || id.Contains('/'))
            {
                Answer(response, 404, Message("Not found: " + rest));
                return;
            }
            JArray records = (JArray)collection.Value;
            JObject record = records.Children<JObject>().FirstOrDefault(r => (string)r["id"] == id);
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();

            if (id == "" && request.HttpMethod == "GET")
            {
                Answer(response, 200, new JObject { ["records"] = new JArray(Query(records, request)) });
            }
            else if (id == "" && request.HttpMethod == "POST")
            {
                record = ParseJson(body);
                record["id"] = records.Children<JObject>().Select(r => (int)r["id"]).DefaultIfEmpty(0).Max() + 1;
                foreach (string field in DocumentNumberFields(collection.Name))
                {
                    if (record[field] == null)
                    {
                        record[field] = NextNumber(company, field);
                    }
                }
                records.Add(record);
                Located(response, 201, request, record["id"].ToString());
            }
            else if (id == "")
            {
                Answer(response, 405, Message("Method not allowed"));
            }
            else if (record == null)
            {
                Answer(response, 404, Message("Record " + id + " not found"));
            }
            else if (request.HttpMethod == "GET")
            {
                Answer(response, 200, record);
            }
            else if (request.HttpMethod == "PUT")
            {
                record.Merge(ParseJson(body));
                Located(response, 200, request, "");
            }
            else if (request.HttpMethod == "DELETE")
            {
                record.Remove();
                Answer(response, 204, null);
            }
            else
            {
                Answer(response, 405, Message("Method not allowed"));
            }
        }

        private static void Located(HttpListenerResponse response, int status, HttpListenerRequest request, string id)
        {
            response.AddHeader("Location", request.Url.GetLeftPart(UriPartial.Path).TrimEnd('/') + (id == "" ? "" : "/" + id));
            Answer(response, status, null);
        }

        private static void Answer(HttpListenerResponse response, int status, JToken body)
        {
            response.StatusCode = status;
            byte[] bytes = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            if (body != null)
            {
                response.ContentType = "application/json";
            }
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static JObject Message(string message)
        {
            return new JObject { ["message"] = message };
        }
        #endregion

        #region records
        private static IEnumerable<string> DocumentNumberFields(string collection)
        {
            switch (collection)
            {
                case "sales/orders":
                    return new[] { "orderNo" };
                case "sales/invoices":
                    // An invoice carries the number of its order as well.
                    return new[] { "invoiceNo", "orderNo" };
                default:
                    return new string[0];
            }
        }

        /// <summary>
        /// One more than the highest numeric value of the field across the company's records, so
        /// orders and invoices share the order numbers.
        /// </summary>
        private static string NextNumber(JObject company, string field)
        {
            long highest = 0, number;
            foreach (JObject record in company.Properties().SelectMany(p => p.Value.Children<JObject>()))
            {
                if (long.TryParse((string)record[field], out number) && number > highest)
                {
                    highest = number;
                }
            }
            return (highest + 1).ToString();
        }

        /// <summary>
        /// Applies the query's filter, sort ("-" for descending), start and limit.
        /// </summary>
        private static IEnumerable<JObject> Query(JArray records, HttpListenerRequest request)
        {
            JObject filter = ParseJson(request.QueryString["filter"] ?? "{}");
            IEnumerable<JObject> found = records.Children<JObject>().Where(r => Matches(r, filter)).ToList();
            string sort = request.QueryString["sort"];
            if (!string.IsNullOrEmpty(sort))
            {
                string field = sort.TrimStart('-');
                found = sort.StartsWith("-")
                    ? found.OrderByDescending(r => r[field], Comparer<JToken>.Create(Compare))
                    : found.OrderBy(r => r[field], Comparer<JToken>.Create(Compare));
            }
            found = found.Skip(int.Parse(request.QueryString["start"] ?? "0"));
            return request.QueryString["limit"] == null ? found : found.Take(int.Parse(request.QueryString["limit"]));
        }

        private static bool Matches(JObject record, JObject filter)
        {
            foreach (JProperty condition in filter.Properties())
            {
                bool matches;
                switch (condition.Name)
                {
                    case "$or":
                        matches = condition.Value.Children<JObject>().Any(f => Matches(record, f));
                        break;
                    case "$not":
                        matches = !Matches(record, (JObject)condition.Value);
                        break;
                    default:
                        matches = Test(record[condition.Name], condition.Value);
                        break;
                }
                if (!matches)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A plain value means equality; an object holds operators that must all hold. Text is
        /// compared ignoring case.
        /// </summary>
        private static bool Test(JToken field, JToken condition)
        {
            if (field == null || field.Type == JTokenType.Null)
            {
                return false;
            }
            if (condition.Type != JTokenType.Object)
            {
                return Compare(field, condition) == 0;
            }
            string text = field.ToString();
            foreach (JProperty op in ((JObject)condition).Properties())
            {
                int order = Compare(field, op.Value);
                bool holds;
                switch (op.Name)
                {
                    case "$like":
                        holds = Regex.IsMatch(text, "^" + Regex.Escape((string)op.Value).Replace("%", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        break;
                    case "$contains":
                        holds = text.IndexOf((string)op.Value, StringComparison.OrdinalIgnoreCase) >= 0;
                        break;
                    case "$gt":
                        holds = order > 0;
                        break;
                    case "$gte":
                        holds = order >= 0;
                        break;
                    case "$lt":
                        holds = order < 0;
                        break;
                    case "$lte":
                        holds = order <= 0;
                        break;
                    default:
                        throw new ArgumentException("Unknown filter operator " + op.Name);
                }
                if (!holds)
                {
                    return false;
                }
            }
            return true;
        }

        private static int Compare(JToken a, JToken b)
        {
            bool numbers = a != null && b != null
                && (a.Type == JTokenType.Integer || a.Type == JTokenType.Float)
                && (b.Type == JTokenType.Integer || b.Type == JTokenType.Float);
            return numbers
                ? ((decimal)a).CompareTo((decimal)b)
                : string.Compare(a == null ? null : a.ToString(), b == null ? null : b.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps dates as the text they were sent in.
        /// </summary>
        private static JObject ParseJson(string json)
        {
            return JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }
        #endregion
    }

    public static class Program
    {
        /// <summary>
        /// SpireServer PORT [SEED_FILE]: serves until the process is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            using (SpireServer server = new SpireServer(int.Parse(args[0]), args.Length > 1 ? args[1] : null))
            {
                server.Start();
                Console.WriteLine("Spire stand-in listening on http://127.0.0.1:" + args[0] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
