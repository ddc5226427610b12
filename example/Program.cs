// The host's part, in short: does what the integration framework does with the plug-in and no
// more. It creates BSPSpire, answers its partner configuration requests from a file, calls Connect,
// then each named method with its request file, then Disconnect, printing each response.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Int.Platform.BSPSpire;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Example PARTNER_CONFIG.xml CONNECT.xml [METHOD REQUEST.xml]...
        /// </summary>
        public static int Main(string[] args)
        {
            BSPSpire plugin = new BSPSpire();
            string partnerConfiguration = File.ReadAllText(args[0]);
            plugin.TransactionConfigurationProvider = (acctId, document) => partnerConfiguration;
            Dictionary<string, Func<XmlNode, XmlNode>> calls = new Dictionary<string, Func<XmlNode, XmlNode>>
            {
                { "GetPartnerList", plugin.GetPartnerList },
                { "GetAddressList", plugin.GetAddressList },
                { "GetItemList", plugin.GetItemList },
                { "GetTransactionList", plugin.GetTransactionList },
                { "ExportTransactions", plugin.ExportTransactions },
                { "ImportTransactions", plugin.ImportTransactions }
            };
            try
            {
                Print("Connect", plugin.Connect(Load(args[1])));
                for (int i = 2; i + 1 < args.Length; i += 2)
                {
                    Print(args[i], calls[args[i]](Load(args[i + 1])));
                }
                plugin.Disconnect();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(plugin.LogStr);
                return 1;
            }
            return 0;
        }

        private static XmlNode Load(string path)
        {
            XmlDocument request = new XmlDocument();
            request.Load(path);
            return request.DocumentElement;
        }

        private static void Print(string method, XmlNode response)
        {
            Console.WriteLine("== " + method);
            Console.WriteLine(XElement.Parse(response.OuterXml));
        }
    }
}
