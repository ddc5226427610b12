/*
 * Exercises the plugin through a Host fixture against sample XML requests, and checks the exact
 * error messages, status lines and stored orders that each rule produces. The helpers build export
 * requests from the export.xml sample and count the orders the server holds. A refused export is
 * shown to leave that count at three, and a successful one raises it to four. Each test opens its
 * own Host in a using block. Some tests set PartnerConfiguration before the first export so that
 * the rule under test is in force.
 */
using System;
using System.Net;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Obdalia.Int.Platform.BSPSpire.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Partner price setting that turns a price difference into an error; two tests share it,
        /// one to see it applied and one to see it ignored.
        /// </summary>
        private const string Validate = "Validate EDI/Spire Price (Error if Different)";

        private static int Orders(Host host)
        {
            // Counts the records in the sales/orders/ listing; a fresh host reports 3, which the
            // refusal tests compare against.
            return host.Get("sales/orders/").Value<JArray>("records").Count;
        }

        /// <summary>
        /// removed is an XPath into the sample and must match a node, because the result is used
        /// without a null check.
        /// </summary>
        private static XmlDocument Export(Host host, string removed = null, string customerPO = "PO-7003")
        {
            // Each call loads a fresh copy, so one test's edits do not leak into the next request.
            XmlDocument export = host.Sample("export.xml");
            if (removed != null)
            {
                XmlNode node = export.SelectSingleNode(removed);
                node.ParentNode.RemoveChild(node);
            }
            // The PO is always overwritten, with PO-7003 by default, so exporting Export(host)
            // twice gives a duplicate PO.
            export.SelectSingleNode("//customerPO").InnerText = customerPO;
            return export;
        }

        [Fact]
        public void ConnectAndTransactionListFailWithTheReason()
        {
            using (Host host = new Host(connect: false))
            {
                XmlDocument connect = host.Sample("connect.xml");
                connect.SelectSingleNode("//Parameter[@Name='Spire Password']").InnerText = "wrong";
                Assert.Equal("Invalid username or password", Assert.Throws<WebException>(() => host.Plugin.Connect(connect)).Message);

                host.Plugin.Connect(host.Sample("connect.xml"));
                // The correct sample connects; a Credit Note document type is then refused with
                // the same message that import gives for an unknown type.
                Assert.Equal("The transaction key is invalid",
                    Assert.ThrowsAny<Exception>(() => host.Plugin.GetTransactionList(Host.Request("DocumentType", "Credit Note"))).Message);
            }
        }

        [Fact]
        public void MatchCriteriaAndDateRangeSelectTheRecords()
        {
            using (Host host = new Host())
            {
                // "-l" matches "BRACKET-L", so Ends With ignores case.
                XmlNode items = host.Plugin.GetItemList(Host.Request("Match Name.Criteria", "Ends With", "Match Name.Value", "-l"));
                Assert.Equal(new[] { "BRACKET-L" }, Host.Texts(items, "//ItemCode"));

                // A range with only an upper bound of C150 keeps C100 and drops the partners above
                // it.
                XmlNode partners = host.Plugin.GetPartnerList(Host.Request("Match Name.Criteria", "Range", "Match Name.RangeTo", "C150"));
                Assert.Equal(new[] { "C100" }, Host.Texts(partners, "//PartnerNo"));

                XmlNode invoices = host.Plugin.GetTransactionList(host.Sample("invoices.xml"));
                // invoices.xml selects a single invoice, whose key 02_5002_2 pairs with associated
                // document number 1003.
                Assert.Equal(new[] { "02_5002_2" }, Host.Texts(invoices, "//TransactionKey"));
                Assert.Equal(new[] { "1003" }, Host.Texts(invoices, "//TransactionAssociatedDocNum"));
            }
        }

        [Fact]
        public void ExportRefusesAMissingCustomerWarehouseOrPart()
        {
            using (Host host = new Host())
            {
                // Each missing piece throws before an order is posted, which is why the count is
                // still 3 afterwards.
                Assert.Equal("Customer ID not found", Assert.ThrowsAny<Exception>(() => host.Plugin.ExportTransactions(Export(host, "//customerNo"))).Message);
                // Only the second item loses its warehouse, and that alone is enough to refuse the
                // whole export.
                Assert.Equal("A default warehouse code must be entered for 'Defaults' under Translations for this trading partner.",
                    Assert.ThrowsAny<Exception>(() => host.Plugin.ExportTransactions(Export(host, "//items[2]/inventory/whse"))).Message);
                Assert.Equal("Spire Part Number not found", Assert.ThrowsAny<Exception>(() => host.Plugin.ExportTransactions(Export(host, "//items[1]/inventory/partNo"))).Message);
                // The host reads what went wrong from LogStr.
                Assert.Contains("Spire Part Number not found", host.Plugin.LogStr);
                Assert.Equal(3, Orders(host));
            }
        }

        [Fact]
        public void ExportOfAPurchaseOrderTheCustomerUsedAlreadyIsRefused()
        {
            using (Host host = new Host())
            {
                // An earlier list's number range does not hide order 1001 from the check.
                host.Plugin.GetTransactionList(host.Sample("orders.xml"));
                Assert.Equal(new[] { "Error: Duplicate Purchase Order Number PO-7001" }, Host.Statuses(host.Plugin.ExportTransactions(Export(host, customerPO: "PO-7001"))));
                // This first PO-7003 export succeeds as the fourth order, and the repeat below is
                // refused, so the count stays at 4.
                host.Plugin.ExportTransactions(Export(host));
                Assert.Equal(new[] { "Error: Duplicate Purchase Order Number PO-7003" }, Host.Statuses(host.Plugin.ExportTransactions(Export(host))));
                Assert.Equal(4, Orders(host));

                // Another customer may use the same PO.
                XmlDocument other = Export(host);
                other.SelectSingleNode("//customerNo").InnerText = "C200";
                // Entry 1 of the statuses carries the new id; the same PO under customer C200 is
                // accepted as 1006.
                Assert.Equal("Info: Export Successful: Spire ID = 1006", Host.Statuses(host.Plugin.ExportTransactions(other))[1]);

                // An order without a PO is no duplicate of an earlier one without a PO.
                host.Plugin.ExportTransactions(Export(host, customerPO: ""));
                // The ids go from 1006 to 1008, so the first empty-PO export was also created, as
                // 1007.
                Assert.Equal("Info: Export Successful: Spire ID = 1008", Host.Statuses(host.Plugin.ExportTransactions(Export(host, customerPO: "")))[1]);
            }
        }

        [Fact]
        public void PriceVerificationRefusesADifferenceOrWarnsAndKeepsTheEdiPrice()
        {
            using (Host host = new Host())
            {
                // The first argument switches partner-level settings on, and the second picks the
                // action taken on a price difference.
                host.PartnerConfiguration = Host.Partner("true", Validate);
                // NUT-10 comes in at 0.10 against a Spire price of 0.12, so the export is refused
                // and no order is added.
                Assert.Equal(new[] { "Error: Price Difference for Item: (00, NUT-10) EDI price: 0.10 Spire price: 0.12." },
                    Host.Statuses(host.Plugin.ExportTransactions(Export(host))));
                Assert.Equal(3, Orders(host));
            }
            using (Host host = new Host())
            {
                host.PartnerConfiguration = Host.Partner("true", "Assign the EDI Unit Price (Warning)");
                // The warning is followed by the success line at both Warning and Info level.
                Assert.Equal(new[] { "Warning: Price Difference for Item: (00, NUT-10) EDI price: 0.10 Spire price: 0.12. EDI price has been assigned.",
                    "Warning: Export Successful: Spire ID = 1005", "Info: Export Successful: Spire ID = 1005" },
                    Host.Statuses(host.Plugin.ExportTransactions(Export(host))));
                // items[1] is the NUT-10 line, stored with the EDI price rather than Spire's 0.12.
                Assert.Equal("0.10", (string)host.Get("sales/orders/4")["items"][1]["retailPrice"]);
            }
        }

        [Fact]
        public void PartnerSettingsAreLeftUnreadWithoutUsePartnerLevelSettings()
        {
            using (Host host = new Host())
            {
                // With "false", neither the price rule nor the duplicate-PO refusal seen earlier
                // for PO-7001 is applied: PO-7001 is stored and 0.10 is kept.
                host.PartnerConfiguration = Host.Partner("false", Validate);
                host.Plugin.ExportTransactions(Export(host, customerPO: "PO-7001"));
                Assert.Equal("PO-7001", (string)host.Get("sales/orders/4")["customerPO"]);
                Assert.Equal("0.10", (string)host.Get("sales/orders/4")["items"][1]["retailPrice"]);
            }
        }

        [Fact]
        public void ASingleItemIsPaddedSoThatItemsIsPostedAsAnArray()
        {
            using (Host host = new Host())
            {
                // Removing the second item leaves one line, which is posted as an array padded
                // with a null entry.
                host.Plugin.ExportTransactions(Export(host, "//items[2]"));
                JToken items = host.Get("sales/orders/4")["items"];
                Assert.Equal(JTokenType.Array, items.Type);
                Assert.Equal("BOLT-10", (string)items[0]["inventory"]["partNo"]);
                Assert.Equal(JTokenType.Null, items[1].Type);
            }
        }

        [Fact]
        public void ImportFailsOnAMalformedKeyAnUnknownTypeOrAnUnknownId()
        {
            using (Host host = new Host())
            {
                // Wraps the key in a Key element whose TransactionType attribute carries type, and
                // returns the message of the exception that import throws.
                Func<string, string, string> import = (type, key) => Assert.ThrowsAny<Exception>(() => host.Plugin.ImportTransactions(
                    Host.Request("TransactionKey", "<Key TransactionType=\"" + type + "\">" + key + "</Key>"))).Message;
                // A two-segment key cannot be parsed, and an unknown type is refused; the third
                // segment, 77, is the record that the not-found message names.
                Assert.Equal("The transaction key is unable to be parsed", import("Sales Order", "01_1001"));
                Assert.Equal("The transaction key is invalid", import("Credit Note", "01_1001_1"));
                Assert.Equal("Record 77 not found", import("Sales Order", "01_1001_77"));
            }
        }

        [Fact]
        public void StatusesOfOneResponseAreNotRepeatedInTheNext()
        {
            using (Host host = new Host())
            {
                // The export runs first, so that any of its statuses carried over would show up in
                // the item list's response.
                host.Plugin.ExportTransactions(Export(host));
                Assert.Equal(new[] { "Success: Item Sync Successful" }, Host.Statuses(host.Plugin.GetItemList(host.Sample("items.xml"))));
            }
        }
    }
}
