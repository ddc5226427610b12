using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Obdalia.Int.Platform.BSPSpire.Tests
{
    /// <summary>
    /// One test a job, each call made on the sample request as the framework makes it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void ConnectReadsTheConfigurationGivenDirectlyOrNested()
        {
            // The Host does not connect, so this Connect is the first one the plug-in sees.
            using (Host host = new Host(connect: false))
            {
                XmlNode response = host.Plugin.Connect(host.Sample("connect.xml"));
                Assert.Equal("true", response.SelectSingleNode("SkipUpdateConfiguration").InnerText);

                // The framework may also nest the configuration in a Configuration parameter; a fresh
                // plug-in then reaches the stand-in only if it read it from there.
                XmlDocument nested = new XmlDocument();
                // Each Replace acts on every occurrence, so this wraps the whole parameter list in
                // a Configuration parameter only while the sample has a single Parameters element.
                nested.LoadXml(host.Sample("connect.xml").OuterXml
                    .Replace("<Parameters>", "<Parameters><Parameter Type=\"Parameter\" Name=\"Configuration\"><Parameters>")
                    .Replace("</Parameters>", "</Parameters></Parameter></Parameters>"));
                Assert.NotNull(new BSPSpire().Connect(nested).SelectSingleNode("ResponseStatus"));
            }
        }

        [Fact]
        public void GetPartnerListAnswersTheMatchingCustomers()
        {
            using (Host host = new Host())
            {
                XmlNode response = host.Plugin.GetPartnerList(host.Sample("partners.xml"));
                Assert.Equal(new[] { "C100", "C200" }, Host.Texts(response, "//Partner/PartnerNo"));
                Assert.Equal(new[] { "1", "2" }, Host.Texts(response, "//Partner/PartnerID"));
                Assert.Equal("Contoso Retail", Host.Texts(response, "//Partner/PartnerName")[1]);
                Assert.Equal(new[] { "Success: Partner Sync Successful" }, Host.Statuses(response));
            }
        }

        [Fact]
        public void GetAddressListAnswersTheShippingAddresses()
        {
            using (Host host = new Host())
            {
                XmlNode response = host.Plugin.GetAddressList(host.Sample("addresses.xml"));
                Assert.Equal(new[] { "C200", "D310" }, Host.Texts(response, "//Partner/PartnerNo"));
                // The XPath takes the first partner's children whose names start with ShipTo, in
                // document order; a field with no text appears as an empty string.
                Assert.Equal(new[] { "DC1", "Lee Park", "800 Lakeshore Blvd", "", "Toronto", "ON", "M5V 2T6", "CAN" },
                    Host.Texts(response, "//Partner[1]/*[starts-with(name(), 'ShipTo')]"));
                Assert.Equal("", Host.Texts(response, "//Partner[2]/ShipToName")[0]);
            }
        }

        [Fact]
        public void GetItemListAnswersTheMatchingItems()
        {
            using (Host host = new Host())
            {
                XmlNode response = host.Plugin.GetItemList(host.Sample("items.xml"));
                Assert.Equal(new[] { "BOLT-10", "NUT-10", "WASHER-10" }, Host.Texts(response, "//Item/ItemCode"));
                Assert.Equal(new[] { "N", "1", "BOLT-10", "Hex bolt 10 mm" }, Host.Texts(response, "//Item[1]/*"));
                Assert.Equal(new[] { "Success: Item Sync Successful" }, Host.Statuses(response));

                // A list takes no filter over from an earlier request.
                host.Plugin.GetTransactionList(host.Sample("orders.xml"));
                // Host.Request() sends an empty parameter list, so all four seeded items are
                // expected, not the three that the sample's filter matched.
                Assert.Equal(4, Host.Texts(host.Plugin.GetItemList(Host.Request()), "//Item/ItemCode").Length);
            }
        }

        [Fact]
        public void GetTransactionListAnswersTheOrdersInTheNumberRange()
        {
            using (Host host = new Host())
            {
                XmlNode response = host.Plugin.GetTransactionList(host.Sample("orders.xml"));
                Assert.Equal(new[] { "01_1002_2", "01_1004_3" }, Host.Texts(response, "//TransactionKey"));
                // All nine children of the second transaction are checked in order, so adding,
                // dropping or reordering a field breaks this test.
                Assert.Equal(new[] { "SALESORDER", "C100", "PO-7002", "3", "01_1004_3", "1004", "12.00", "2026-11-20", "1004" },
                    Host.Texts(response, "//Transactions/Transactions[2]/*"));
            }
        }

        [Fact]
        public void ExportTransactionsPostsTheOrderWithSpirePrices()
        {
            using (Host host = new Host())
            {
                XmlNode response = host.Plugin.ExportTransactions(host.Sample("export.xml"));
                Assert.Equal(new[] { "Warning: Export Successful: Spire ID = 1005", "Info: Export Successful: Spire ID = 1005" }, Host.Statuses(response));
                // Both statuses carry the same key; here its middle part matches the Spire ID 1005
                // in the message, and its last part matches the record id 4 read back below.
                Assert.Equal(new[] { "01_1005_4", "01_1005_4" }, Host.Texts(response, "//Status/@TransactionKey"));

                JObject order = host.Get("sales/orders/4");
                Assert.Equal("PO-7003", (string)order["customerPO"]);
                Assert.Equal("C100", (string)order["customer"]["customerNo"]);
                Assert.Equal(new[] { "BOLT-10", "NUT-10" }, order["items"].Select(i => (string)i["inventory"]["partNo"]));
                // The partner's PRICEVERIFICATION assigns the Spire price over the EDI price 0.10.
                Assert.Equal(new[] { "0.12", "0.12" }, new[] { (string)order["items"][1]["unitPrice"], (string)order["items"][1]["retailPrice"] });

                // An invoice is keyed by its invoice number, as the invoice list keys it.
                XmlDocument invoice = host.Sample("export.xml");
                // Only the transaction type changes; the rest of the export sample is sent
                // unchanged.
                invoice.SelectSingleNode("//Transaction/@TransactionType").Value = "Sales Invoice";
                response = host.Plugin.ExportTransactions(invoice);
                // Index 1 is the second status, the Info line; the Warning line comes first.
                Assert.Equal("Info: Export Successful: Spire ID = 5003", Host.Statuses(response)[1]);
                Assert.Equal(new[] { "02_5003_3", "02_5003_3" }, Host.Texts(response, "//Status/@TransactionKey"));
            }
        }

        [Fact]
        public void ImportTransactionsAnswersTheOrderOfTheKey()
        {
            using (Host host = new Host())
            {
                XmlNode transaction = host.Plugin.ImportTransactions(host.Sample("import.xml")).SelectSingleNode("ResponseData/Transaction");
                Assert.Equal("01_1001_1", transaction.Attributes["TransactionKey"].Value);
                Assert.Equal("1001", transaction.Attributes["TransactionID"].Value);
                Assert.Equal("PO-7001", transaction.SelectSingleNode("SALESORDER/Result/customerPO").InnerText);
                Assert.Equal("BOLT-10", transaction.SelectSingleNode("SALESORDER/Result/items/inventory/partNo").InnerText);
            }
        }

        [Fact]
        public void PutUpdatesAndDeleteRemovesARecord()
        {
            using (Host host = new Host())
            {
                SpireStructures.HttpRequests.Put(host.Plugin.SpireCredentials, host.Endpoint("customers/2"), new JObject { ["name"] = "Contoso Outlet" });
                Assert.Equal("Contoso Outlet", (string)host.Get("customers/2")["name"]);
                Assert.Equal("C200", (string)host.Get("customers/2")["customerNo"]);

                SpireStructures.HttpRequests.Delete(host.Plugin.SpireCredentials, host.Endpoint("customers/2"), new JObject());
                Assert.Equal(new[] { 1, 3 }, host.Get("customers/").Value<JArray>("records").Select(c => (int)c["id"]));
            }
        }
    }
}
