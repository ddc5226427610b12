using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSpire.Tests
{
    /// <summary>
    /// Does the framework's part: a Spire stand-in on a free loopback port with fresh seed data,
    /// and a BSPSpire whose partner configuration comes through the base class's host hook.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly int Port;
        public readonly BSPSpire Plugin = new BSPSpire();
        /// <summary>
        /// The provider set in the constructor reads this field at each request, so a test may
        /// replace it after construction and the plug-in sees the new text on its next lookup.
        /// </summary>
        public string PartnerConfiguration = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "samples", "partner.xml"));
        private readonly SpireServer.SpireServer _server;

        public Host(bool connect = true)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new SpireServer.SpireServer(Port);
            _server.Start();
            Plugin.TransactionConfigurationProvider = (acctId, document) => PartnerConfiguration;
            // Pass false to test Connect itself on a plug-in that has not yet connected.
            if (connect)
            {
                Plugin.Connect(Sample("connect.xml"));
            }
        }

        /// <summary>
        /// A request of example/samples, pointed at this host's stand-in.
        /// </summary>
        public XmlDocument Sample(string name)
        {
            XmlDocument request = new XmlDocument();
            request.LoadXml(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "samples", name)).Replace("127.0.0.1:8090", "127.0.0.1:" + Port));
            return request;
        }

        /// <summary>
        /// A request carrying the given parameter names and values.
        /// </summary>
        public static XmlDocument Request(params string[] namesAndValues)
        {
            XmlDocument request = new XmlDocument();
            // Names and values are taken in pairs, and an odd last name is dropped by the integer
            // division: Request("A", "1", "B") yields one Parameter, A, with text 1. Both go in as
            // raw markup, so they must already be escaped XML. With no arguments the Parameters
            // element is empty.
            request.LoadXml("<TcBspFrameworkRequest><RequestData Mode=\"Xml\"><Parameters>"
                + string.Concat(Enumerable.Range(0, namesAndValues.Length / 2).Select(i =>
                    "<Parameter Type=\"Parameter\" Name=\"" + namesAndValues[2 * i] + "\">" + namesAndValues[2 * i + 1] + "</Parameter>"))
                + "</Parameters></RequestData></TcBspFrameworkRequest>");
            return request;
        }

        public static string Partner(string usePartnerLevelSettings, string priceVerification)
        {
            return "<Parameters><Parameter Type=\"Parameter\" Name=\"UsePartnerLevelSettings\">" + usePartnerLevelSettings + "</Parameter>"
                + "<Parameter Type=\"Parameter\" Name=\"CHECKDUPPONUMBER\">true</Parameter>"
                + "<Parameter Type=\"Parameter\" Name=\"PRICEVERIFICATION\">" + priceVerification + "</Parameter></Parameters>";
        }

        public SpireStructures.SpireEndpoint Endpoint(string path)
        {
            return new SpireStructures.SpireEndpoint("127.0.0.1:" + Port, "", "ACME", path, true);
        }

        /// <summary>
        /// Reads the stand-in's records through the plug-in's own HTTP client.
        /// </summary>
        public JObject Get(string path)
        {
            return SpireStructures.HttpRequests.Get(Plugin.SpireCredentials, Endpoint(path));
        }

        public static string[] Texts(XmlNode node, string xpath)
        {
            return node.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        public static string[] Statuses(XmlNode response)
        {
            // Severities and messages are paired in document order, and Zip stops at the shorter
            // list, giving strings like "Success: Partner Sync Successful".
            return Texts(response, "ResponseStatus/Status/@StatusSeverity").Zip(Texts(response, "ResponseStatus/Status/@StatusMessage"), (s, m) => s + ": " + m).ToArray();
        }

        public void Dispose()
        {
            // Closing the listener makes the serving thread's GetContext throw, which ends that
            // thread.
            _server.Dispose();
        }
    }
}
