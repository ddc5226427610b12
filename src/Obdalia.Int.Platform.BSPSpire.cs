/*
 * Builds request URLs for a versioned REST API, composes the query-string filter syntax that API
 * accepts, and sends authenticated HTTP requests whose responses come back as JObject values. A
 * caller first builds a SpireEndpoint from host, link, company and an optional extra path. That
 * extra path is usually made from ExtraPathOptions paths and ExtraPathParameters query fragments,
 * including a filter from GetCompleteFilter. The endpoint is then passed with credentials to
 * HttpRequests.Get, Post, Put or Delete. Server error bodies carrying a "message" field are turned
 * into WebException messages. Log is a static front over one shared LogMgr instance.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Obdalia.Int.Pub.Log;

namespace Obdalia.Int.Platform.BSPSpire
{
    /// <summary>
    /// Acts only as a container for the nested endpoint, request and logging types, and has no
    /// members of its own.
    /// </summary>
    public class SpireStructures
    {
        /// <summary>
        /// Holds one finished URL string, exposed through Endpoint. It is fully computed in the
        /// constructor and never changed afterwards.
        /// </summary>
        public class SpireEndpoint
        {
            /// <summary>
            /// Positional pattern of scheme, host, API version and link. With both flags false and
            /// link "companies", it yields scheme https, version v2 and the path api/v2/companies.
            /// </summary>
            private const String BASE_URL = "{0}://{1}/api/{2}/{3}";

            private String _endpoint;
            private String _host;
            private String _company;
            private String _apiVersion;
            private String _httpType;

            /// <summary>
            /// The only value HttpRequests reads from an endpoint. It is passed straight to
            /// WebRequest.Create.
            /// </summary>
            public String Endpoint { get { return this._endpoint; } }
            // defaults to companies list endpoint
            private String _link = "companies";

            /// <summary>
            /// A non-blank link replaces the default "companies" and drops the company segment. The
            /// company only appears in the URL when link is blank. For example, link "" with
            /// company "c1" and extraPath "customers/" gives a path ending
            /// api/v2/companies/c1/customers/.
            /// </summary>
            public SpireEndpoint(String host, String link, String company, String extraPath = "", Boolean useHTTP = false, Boolean useAPIV1 = false)
            {
                _host = host;
                _company = company;

                // Whitespace-only or null links count as blank here, so they keep the "companies"
                // default and the company segment.
                if (!String.IsNullOrWhiteSpace(link))
                {
                    _link = link;
                    // no company required here so we empty it
                    _company = String.Empty;
                }

                if (useHTTP)
                {
                    _httpType = "http";
                }
                else
                {
                    _httpType = "https";
                }

                if (useAPIV1)
                {
                    _apiVersion = "v1";
                }
                else
                {
                    _apiVersion = "v2";
                }

                StringBuilder stringBuilder = new StringBuilder(String.Format(BASE_URL, _httpType, _host, _apiVersion, _link));

                // The company segment is wrapped in slashes on both sides, so extraPath must not
                // start with "/". ExtraPathOptions values are written to be appended directly
                // after it.
                stringBuilder.Append(String.IsNullOrWhiteSpace(_company) ? "" : "/" + _company + "/");
                stringBuilder.Append(String.IsNullOrWhiteSpace(extraPath) ? "" : extraPath);

                this._endpoint = stringBuilder.ToString();
            }

            /// <summary>
            /// Takes a complete URL verbatim. Host, company, version and scheme fields stay unset
            /// because only Endpoint is ever read.
            /// </summary>
            public SpireEndpoint(String endpoint)
            {
                _endpoint = endpoint;
            }

            /// <summary>
            /// Format strings for query fragments whose {0} is START_CHAR for the first parameter
            /// and AND_CHAR for each later one. For example, String.Format(LIMIT, START_CHAR, 50)
            /// gives ?limit=50. FILTER's tripled braces emit literal braces around the text from
            /// GetCompleteFilter.
            /// </summary>
            public struct ExtraPathParameters
            {
                public const String START_CHAR = "?";
                public const String AND_CHAR = "&";
                public const String MAX_LIMIT = "{0}limit=10000";
                public const String LIMIT = "{0}limit={1}";
                public const String ORDER_BY = "{0}sort={1}";
                public const String ORDER_BY_DESC = "{0}sort=-{1}";
                public const String START = "{0}start={1}";
                public const String FILTER = "{0}filter={{{1}}}";

                /// <summary>
                /// Turns a list of three-element entries (field, value, operator) into the
                /// comma-joined body placed inside FILTER's braces. Values are inserted as given,
                /// so string values must already carry their own JSON quotes. An empty list returns
                /// an empty string. For example, [name,"\"A\"",""], [qty,"5",GREATER_THAN],
                /// [qty,"9",LESS_THAN] produces name:"A",qty:{"$gt":5,"$lt":9}.
                /// </summary>
                public static String GetCompleteFilter(List<String[]> filterData)
                {
                    // filter data structure:
                    // first parameter count 3
                    // [0] field name
                    // [1] field value
                    // [2] filter operator
                    // [2] can be ``, OR, NOT, LIKE, CONTAINS,
                    // LESS_THAN, GREATER_THAN, LESS_THAN_EQUAL
                    // and GREATER_THAN_EQUAL


                    StringBuilder completeFilter = new StringBuilder();

                    // Set by any comparison operator so the loop below can merge following
                    // comparisons on the same field into one object, and then close the brace that
                    // the comparison format left open.
                    Boolean isCompare = false;
                    // first checking structure of filter
                    foreach (String[] filterParameters in filterData)
                    {
                        // Every entry is validated before any output is built. One malformed entry
                        // anywhere throws without producing a partial filter.
                        if (filterParameters.Length != 3)
                        {
                            throw new ArgumentException("The filter data has the wrong dimensions!");
                        }
                    }

                    // The index i can be advanced inside the body by the comparison-merging loop,
                    // so merged entries are skipped by this for loop.
                    for (int i = 0; i < filterData.Count; i++)
                    {
                        // only needed after the first one
                        if (completeFilter.Length > 0)
                        {
                            // The comma goes before every fragment except the first, which is
                            // detected by the builder still being empty.
                            completeFilter.Append(FilterParameters.AND);
                        }

                        switch (filterData[i][2])
                        {
                            case "":
                                {
                                    completeFilter.Append(String.Format(FilterParameters.BASE_PARAM, filterData[i][0], filterData[i][1]));
                                    break;
                                }
                            // Runs of consecutive OR entries become one "$or" array. For three OR
                            // entries a:1, b:2, c:3 the first is opened, the middle is wrapped
                            // alone, and the last closes the array, giving
                            // "$or":[{a:1},{b:2},{c:3}]. An OR with no OR neighbour throws.
                            case "OR":
                                {
                                    // invalid scenarios
                                    // OR isn't bounded in either direction (else case)
                                    if (i > 0 && i < filterData.Count - 1
                                        && filterData[i + 1][2] == "OR"
                                        && filterData[i - 1][2] == "OR")
                                    {
                                        completeFilter.Append(String.Format(FilterParameters.OR_MIDDLE, String.Format(FilterParameters.BASE_PARAM, filterData[i][0], filterData[i][1])));
                                    }
                                    else if (i < filterData.Count - 1
                                        && filterData[i + 1][2] == "OR")
                                    {
                                        completeFilter.Append(String.Format(FilterParameters.OR_OPENING, String.Format(FilterParameters.BASE_PARAM, filterData[i][0], filterData[i][1])));
                                    }
                                    else if (i > 0 && filterData[i - 1][2] == "OR")
                                    {
                                        completeFilter.Append(String.Format(FilterParameters.OR_CLOSING, String.Format(FilterParameters.BASE_PARAM, filterData[i][0], filterData[i][1])));
                                    }
                                    else
                                    {
                                        throw new ArgumentException("Cannot have OR with only one field");
                                    }
                                    break;
                                }
                            case "NOT":
                                {

                                    // Wraps the plain field:value pair, giving
                                    // "$not":{field:value}.
                                    completeFilter.Append(String.Format(FilterParameters.NOT, String.Format(FilterParameters.BASE_PARAM, filterData[i][0], filterData[i][1])));
                                    break;
                                }
                            case "LIKE":
                                {
                                    // Unlike NOT, the operator sits inside the value, giving
                                    // field:{"$like":value}. CONTAINS below follows the same
                                    // shape.
                                    completeFilter.Append(String.Format(FilterParameters.BASE_PARAM, filterData[i][0], String.Format(FilterParameters.LIKE, filterData[i][1])));
                                    break;
                                }
                            case "CONTAINS":
                                {
                                    completeFilter.Append(String.Format(FilterParameters.BASE_PARAM, filterData[i][0]
                                        , String.Format(FilterParameters.CONTAINS, filterData[i][1])));
                                    break;
                                }
                            case "LESS_THAN":
                                {
                                    // LESS_THAN and the other three comparison formats
                                    // deliberately leave their object brace open. CLOSE is
                                    // appended later by the while loop once no further comparison
                                    // on this field follows.
                                    completeFilter.Append(String.Format(FilterParameters.BASE_PARAM, filterData[i][0]
                                        , String.Format(FilterParameters.LESS_THAN, filterData[i][1])));
                                    isCompare = true;
                                    break;
                                }
                            case "GREATER_THAN":
                                {
                                    completeFilter.Append(String.Format(FilterParameters.BASE_PARAM, filterData[i][0]
                                        , String.Format(FilterParameters.GREATER_THAN, filterData[i][1])));
                                    isCompare = true;
                                    break;
                                }
                            case "LESS_THAN_EQUAL":
                                {
                                    completeFilter.Append(String.Format(FilterParameters.BASE_PARAM, filterData[i][0]
                                        , String.Format(FilterParameters.LESS_THAN_EQUAL, filterData[i][1])));
                                    isCompare = true;
                                    break;
                                }
                            case "GREATER_THAN_EQUAL":
                                {
                                    completeFilter.Append(String.Format(FilterParameters.BASE_PARAM, filterData[i][0]
                                        , String.Format(FilterParameters.GREATER_THAN_EQUAL
                                        , filterData[i][1])));
                                    isCompare = true;
                                    break;
                                }
                            default:
                                {
                                    throw new ArgumentException("Invalid filter operation");
                                }
                        }

                        // Consumes following entries that name the same field and whose operator
                        // contains "THAN", adding each as another key in the open object. It then
                        // appends the closing brace. Bounds such as GREATER_THAN then LESS_THAN
                        // can come in either order.
                        while (isCompare)
                        {
                            // can be stacked in any order
                            if (i + 1 < filterData.Count
                                && filterData[i + 1][0] == filterData[i][0]
                                && filterData[i + 1][2].Contains("THAN"))
                            {
                                // These middle formats omit the opening brace because the object
                                // was already opened by the first comparison.
                                switch (filterData[i + 1][2])
                                {
                                    case "LESS_THAN":
                                        completeFilter.Append(FilterParameters.AND
                                            + String.Format(FilterParameters.LESS_THAN_MIDDLE
                                            , filterData[i + 1][1]));
                                        break;
                                    case "GREATER_THAN":
                                        completeFilter.Append(FilterParameters.AND
                                            + String.Format(FilterParameters.GREATER_THAN_MIDDLE
                                            , filterData[i + 1][1]));
                                        break;
                                    case "LESS_THAN_EQUAL":
                                        completeFilter.Append(FilterParameters.AND
                                            + String.Format(FilterParameters.LESS_THAN_EQUAL_MIDDLE
                                            , filterData[i + 1][1]));
                                        break;
                                    case "GREATER_THAN_EQUAL":
                                        completeFilter.Append(FilterParameters.AND
                                            + String.Format(FilterParameters.GREATER_THAN_EQUAL_MIDDLE
                                            , filterData[i + 1][1]));
                                        break;
                                    default:
                                        throw new ArgumentException("Invalid filter operation");
                                }
                                // Moving i onto the merged entry means the for loop will not emit
                                // it again as a separate field.
                                i++;
                            }
                            else
                            {
                                // Runs exactly once per comparison group, closing the brace left
                                // open by the first comparison format.
                                completeFilter.Append(FilterParameters.CLOSE);
                                isCompare = false;
                            }
                        }
                    }

                    return completeFilter.ToString();
                }

                /// <summary>
                /// Doubled braces in these patterns are String.Format escapes for literal braces,
                /// so each pattern emits single braces in its output.
                /// </summary>
                public struct FilterParameters
                {
                    public const String BASE_PARAM = "{0}:{1}";
                    public const String AND = ",";
                    public const String OR_OPENING = "\"$or\":[{{{0}}}";
                    public const String OR_CLOSING = "{{{0}}}]";
                    public const String OR_MIDDLE = "{{{0}}}";
                    public const String NOT = "\"$not\":{{{0}}}";
                    public const String LIKE = "{{\"$like\":{0}}}";
                    public const String CONTAINS = "{{\"$contains\":{0}}}";
                    public const String LESS_THAN = "{{\"$lt\":{0}";
                    public const String GREATER_THAN = "{{\"$gt\":{0}";
                    public const String LESS_THAN_EQUAL = "{{\"$lte\":{0}";
                    public const String GREATER_THAN_EQUAL = "{{\"$gte\":{0}";
                    public const String LESS_THAN_MIDDLE = "\"$lt\":{0}";
                    public const String GREATER_THAN_MIDDLE = "\"$gt\":{0}";
                    public const String LESS_THAN_EQUAL_MIDDLE = "\"$lte\":{0}";
                    public const String GREATER_THAN_EQUAL_MIDDLE = "\"$gte\":{0}";
                    public const String CLOSE = "}";

                }

            }

            /// <summary>
            /// Relative resource paths appended as extraPath after the company segment. Query
            /// fragments from ExtraPathParameters can follow directly after them.
            /// </summary>
            public struct ExtraPathOptions
            {
                public const String CUSTOMER_LIST = "customers/";
                public const String ADDRESS_LIST = "addresses/";
                // fields, inventory/fields
                public const String ITEM_LIST = "inventory/items/";
                // fields, inventory/item_price_matrix
                public const String PRICE_MATRIX = "inventory/price_matrix";

                public const String SALES_ORDERS = "sales/orders/";
                public const String SALES_INVOICES = "sales/invoices/";
            }
        }

        /// <summary>
        /// Each call creates a new HttpWebRequest with the given credentials and accepts gzip or
        /// deflate compressed responses.
        /// </summary>
        public static class HttpRequests
        {
            /// <summary>
            /// Shared body for Post, Put and Delete. The JObject is serialized and UTF-8 encoded
            /// first, so ContentLength is the byte count rather than the character count. The body
            /// is fully written and its stream disposed before GetResponse is called.
            /// </summary>
            private static JObject Write(NetworkCredential credentials, SpireEndpoint endPoint, JObject data, String contentType, String method)
            {
                JObject responseData;
                var dataBytes = System.Text.Encoding.UTF8.GetBytes(data.ToString());

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endPoint.Endpoint);
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                request.Credentials = credentials;
                request.ContentLength = dataBytes.Length;
                request.ContentType = contentType;
                request.Method = method;

                using (var stream = request.GetRequestStream())
                {
                    stream.Write(dataBytes, 0, dataBytes.Length);
                }

                try
                {
                    // A WebException raised while getting the response, such as one for an error
                    // status code, is caught below and converted.
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        using (var stream = response.GetResponseStream())
                        {
                            using (var sr = new StreamReader(stream))
                            {
                                try
                                {
                                    // this catch line is here because when we want to create or modify an object,
                                    // the only response we get from Spire is its location
                                    responseData = JObject.Parse(sr.ReadToEnd());
                                }
                                catch (JsonReaderException)
                                {

                                    // we know that if we come into this statement, we are dealing
                                    // with a response from Spire not in json format but with
                                    // the Location of an item that we recently created or edited
                                    var field = "Location";
                                    // Builds a one-field object from the Location response header.
                                    // If the header is absent, String.Format writes null as empty
                                    // text and the result is {"Location":""}.
                                    var locationValue = response.Headers.Get("Location");

                                    responseData = JObject.Parse(String.Format("{{\"{0}\":\"{1}\"}}", field, locationValue));
                                }
                            }
                        }
                    }
                }
                catch (WebException ex)
                {
                    // get JSON response
                    throw GetJSONErrorMessage(ex);
                }
                return responseData;
            }

            /// <summary>
            /// Sends no body. Unlike Write, a response that is not a JSON object is not handled
            /// here, so JObject.Parse's exception propagates to the caller.
            /// </summary>
            public static JObject Get(NetworkCredential credentials, SpireEndpoint endPoint)
            {
                JObject responseData;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endPoint.Endpoint);
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                request.Credentials = credentials;

                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        using (var stream = response.GetResponseStream())
                        {
                            using (var sr = new StreamReader(stream))
                            {
                                responseData = JObject.Parse(sr.ReadToEnd());
                            }
                        }
                    }
                }
                catch (WebException ex)
                {
                    // get JSON response
                    throw GetJSONErrorMessage(ex);
                }
                return responseData;
            }

            // contentType is optional so that json is used by default
            public static JObject Post(NetworkCredential credentials, SpireEndpoint endPoint, JObject data, String contentType = "application/json")
            {
                // Post, Put and Delete differ only in the HTTP method passed to Write. Each sends
                // a JSON body by default.
                return Write(credentials, endPoint, data, contentType, "POST");
            }

            // contentType is optional so that json is used by default
            public static JObject Put(NetworkCredential credentials, SpireEndpoint endPoint, JObject data, String contentType = "application/json")
            {
                return Write(credentials, endPoint, data, contentType, "PUT");
            }

            // contentType is optional so that json is used by default
            public static JObject Delete(NetworkCredential credentials, SpireEndpoint endPoint, JObject data, String contentType = "application/json")
            {
                return Write(credentials, endPoint, data, contentType, "DELETE");
            }

            /// <summary>
            /// Returns the exception for the caller to throw. It is a new WebException holding only
            /// the server's "message" text when the error body is JSON with that field; otherwise
            /// it is the original exception unchanged.
            /// </summary>
            private static WebException GetJSONErrorMessage(WebException ex)
            {
                var result = new JObject();

                try
                {
                    // The catch below swallows every failure here, such as a missing response or a
                    // body that is not JSON. In those cases result stays an empty object and the
                    // original exception is returned.
                    using (var stream = ((HttpWebResponse)ex.Response).GetResponseStream())
                    {
                        using (var sr = new StreamReader(stream))
                        {
                            result = JObject.Parse(sr.ReadToEnd());
                        }
                    }
                }
                catch { }

                JToken jtokenMsg = null;
                // TryGetValue leaves jtokenMsg null when the key is missing, which selects the
                // fallback branch.
                result.TryGetValue("message", out jtokenMsg);
                if (jtokenMsg != null)
                {
                    // The new exception keeps only the message. The original status, response and
                    // stack are not attached.
                    return new WebException(jtokenMsg.ToString());
                }
                else
                {
                    return ex;
                }
            }
        }

        /// <summary>
        /// Every call goes through the single LogMgr built once in the static constructor, shared
        /// by all callers in the process.
        /// </summary>
        public static class Log
        {
            private static LogMgr _logMgr;

            static Log()
            {
                _logMgr = new LogMgr();
            }

            public static void Trace(String message)
            {
                _logMgr.LogMessage(message);
            }

            public static void Trace(String message, Boolean isDetailed)
            {
                // A false isDetailed drops the message entirely, so detailed tracing is opt-in at
                // each call site.
                if (isDetailed)
                {
                    _logMgr.LogMessage(message);
                }
            }

            public static void Exception(Exception ex)
            {
                _logMgr.LogException(ex);
            }

            public static void MethodStarted(String methodName, params Object[] args)
            {
                // The first argument is passed as an empty string, and method name and arguments
                // are forwarded as given. MethodEnded below does the same.
                _logMgr.LogMethodStarted("", methodName, args);
            }

            public static void MethodEnded(String methodName, params Object[] args)
            {
                _logMgr.LogMethodEnded("", methodName, args);
            }
        }
    }
}
