/*
 * Tests the queries the QR server sends through Call (halls, users, table orders, street checks)
 * and the host events started by commands (menu, stoplist, print, delivery). Results are checked
 * in the answers, in the log lines of the host and QR server, and in the state dump. All tests
 * share one StartedPlugin, so state carries over between them; tests that change data use
 * different orders.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LormeDor.Front.ChoiceQr.Tests
{
    /// <summary>
    /// Requests of the QR-menu service and host events on one started plugin; each test touches
    /// its own orders of the sample data.
    /// </summary>
    public class QueriesAndEventsTests : IClassFixture<StartedPlugin>
    {
        private const string Table1 = "11000000-0000-0000-0000-000000000001";
        private readonly StartedPlugin _run;

        public QueriesAndEventsTests(StartedPlugin run) => _run = run;

        [Fact]
        public void MenuButtonLogsTablesFlexibleDiscountsAndOpenPriceProducts()
        {
            // Later waits search only from here, so lines from earlier tests don't count.
            var from = _run.Host.Count;
            // The menu command logs three blocks: tables, flexible discounts, and products with a
            // free price.
            _run.Command("menu");
            var tables = _run.Host.WaitFor("Tables info:", from);
            Assert.Contains("Section name: Terrace", tables);
            Assert.Contains("Table number: 10; Table Id: 11000000-0000-0000-0000-000000000010", tables);
            var discounts = _run.Host.WaitFor("Flexible discounts:", from);
            Assert.Contains("QR flexible surcharge", discounts);
            // Only some discounts are listed: "Old flexible discount" and "Lunch" must be left
            // out.
            Assert.DoesNotContain("Old flexible discount", discounts);
            Assert.DoesNotContain("Lunch", discounts);
            var products = _run.Host.WaitFor("Dishes with free price:", from);
            Assert.Contains("Product name: Tips. Id: 30000000-0000-0000-0000-000000000007", products);
            Assert.DoesNotContain("Borscht", products);
        }

        [Fact]
        public void GetHallsAnswersActiveTablesWithTheirHall()
        {
            // Three active tables in the expected order, each with its hall; the first is Table1.
            var halls = _run.Call("GET_HALLS", new { idempotencyKey = "h" })["result"];
            Assert.Equal(new[] { "1 Main hall", "Window Main hall", "T-10 Terrace" }, halls.Select(t => $"{t["name"]} {t["hallName"]}"));
            Assert.Equal(Table1, (string)halls[0]["guid"]);
        }

        [Fact]
        public void GetUsersAnswersEmployees()
        {
            var users = _run.Call("GET_USERS", new { idempotencyKey = "u" })["result"];
            Assert.Equal(new[] { "Anna", "Boris" }, users.Select(u => (string)u["name"]));
        }

        [Fact]
        public void GetTableOrdersAnswersOpenOrdersOutsideReservesAndRefusesUnknownTables()
        {
            var orders = _run.Call("GET_TABLE_ORDERS", new { tableId = Table1, idempotencyKey = "o" })["result"];
            // Table 1 has open orders 1 and 2.
            Assert.Equal(new[] { 1, 2 }, orders.Select(o => (int)o["number"]));
            var first = orders[0];
            // Order 1's result sum of 570 is 30 below its full sum of 600.
            Assert.Equal(new[] { 600m, 570m }, new[] { (decimal)first["fullSum"], (decimal)first["resultSum"] });
            // Each entry is name, amount and the sum of its modifiers' result sums, so Latte shows
            // 0.
            Assert.Equal(new[] { "Borscht 2 30", "Latte Large 1 0", "Pizza 1 20" },
                first["items"].Select(i => $"{i["name"]} {i["amount"]} {i["modifiers"].Sum(m => (decimal)m["resultSum"])}"));
            // Order 2 has no waiter and no cashier: the current user stands in.
            Assert.Equal("Anna", (string)orders[1]["waiter"]["name"]);

            // A null table id and an unknown table id both get error code -33000.
            Assert.Equal(-33000, (int)_run.Call("GET_TABLE_ORDERS", new { tableId = (string)null, idempotencyKey = "n" })["error"]["code"]);
            Assert.Equal(-33000, (int)_run.Call("GET_TABLE_ORDERS", new { tableId = "11000000-0000-0000-0000-000000000099", idempotencyKey = "x" })["error"]["code"]);
        }

        [Fact]
        public void CheckStreetCreatesTheStreetOnlyForThePlaceholderStreet()
        {
            const string kyiv = "60000000-0000-0000-0000-000000000001";
            string CheckStreet(string deliveryOrderId, string cityId, string street) =>
                (string)_run.Call("CHECK_STREET", new { deliveryOrderId, cityId, street })["result"];

            // A missing street is refused with "Incorrect params."
            Assert.StartsWith("Incorrect params.", CheckStreet("90000000-0000-0000-0000-000000000001", kyiv, null));
            Assert.Equal("404: City not found in iiko.", CheckStreet("90000000-0000-0000-0000-000000000001", "60000000-0000-0000-0000-000000000099", "Sadova"));
            Assert.Equal("200: The street already exists in iiko.", CheckStreet("90000000-0000-0000-0000-000000000002", kyiv, "Sadova"));
            // Only this call creates a street, because order 1 has the placeholder street. The new
            // street gets the name and city that were sent.
            Assert.Equal("200: Street success created.", CheckStreet("90000000-0000-0000-0000-000000000001", kyiv, "Sadova"));

            var state = _run.State();
            var street = StreetOf(state, "90000000-0000-0000-0000-000000000001");
            Assert.Equal(("Sadova", kyiv), ((string)street["name"], (string)street["cityId"]));
            Assert.Equal("61000000-0000-0000-0000-000000000003", (string)PluginRun.Order(state, "90000000-0000-0000-0000-000000000002")["address"]["streetId"]);
        }

        [Fact]
        public void StopListChangesSendOnlyTheProductsWhoseStateChanged()
        {
            // Waiting for the start list first keeps it out of the count taken on the next line.
            _run.Qr.WaitFor("\"method\":\"sync-stop-list\""); // the whole list, sent at start
            var from = _run.Qr.Count;
            _run.Command("stoplist 30000000-0000-0000-0000-000000000003 1");    // Latte 5 -> 1: sold out
            _run.Command("stoplist 30000000-0000-0000-0000-000000000004 none"); // Lemonade off the list
            _run.Command("stoplist 30000000-0000-0000-0000-000000000001 1");    // Borscht added with 1
            _run.Command("stoplist 30000000-0000-0000-0000-000000000002 3");    // Pizza added with 3: not sent
            _run.Command("stoplist 30000000-0000-0000-0000-000000000001 1");    // no change: nothing sent
            _run.Command("stoplist 30000000-0000-0000-0000-000000000006 0");    // Cheese added with 0: sold out
            // Each list is sent on its own task, so they may come in any order.
            foreach (var product in "1346")
                _run.Qr.WaitFor($"\"id\":\"30000000-0000-0000-0000-00000000000{product}\"", from);

            // Each sent message becomes a string of "last id character:soldOut" items. Four
            // single-item strings mean each change went out in its own message.
            var sent = _run.Qr.With("\"method\":\"sync-stop-list\"", from)
                .Select(l => string.Join(",", JObject.Parse(l.Substring("Received: ".Length))["params"][0]["items"].Select(i => $"{((string)i["id"]).Last()}:{i["soldOut"]}")))
                .OrderBy(l => l);
            Assert.Equal(new[] { "1:False", "3:True", "4:False", "6:True" }, sent);
        }

        [Fact]
        public void PrintedChequeGetsTheRroPairsOnlyForAnOrderWithRro()
        {
            var from = _run.Host.Count;
            // Order 2 is printed first and gets nothing; only order 1 has the payment pairs.
            _run.Command("print 80000000-0000-0000-0000-000000000002");
            _run.Command("print 80000000-0000-0000-0000-000000000001");
            var printed = _run.Host.WaitFor("Printed after the cheque", from);
            Assert.Single(_run.Host.With("Printed after the cheque", from));
            // The XML starts at the first '<' of the logged line; each pair element has left and
            // right attributes.
            var pairs = System.Xml.Linq.XElement.Parse(printed.Substring(printed.IndexOf('<'))).Descendants("pair");
            Assert.Equal(new[] { "TerminalId=T0042", "TransactionId=TX-981", "Authcode=A7C1", "MerchantId=M-77", "RrnDebit=000123456789", "MaskedCard=4242********4242", "CardType=VISA" },
                pairs.Select(p => $"{p.Attribute("left").Value}={p.Attribute("right").Value}"));
        }

        [Fact]
        public void AddedDeliveryOrdersGetTheirExternalDiscountAndTheStreetOfTheirAdditionalInfo()
        {
            var from = _run.Host.Count;
            _run.Command("delivery 90000000-0000-0000-0000-000000000003");
            _run.Command("delivery 90000000-0000-0000-0000-000000000004");
            _run.Command("delivery 90000000-0000-0000-0000-000000000005");
            // This log line is taken as the sign that the three commands are done before the state
            // is read.
            _run.Host.WaitFor("for order number : 105", from);
            var state = _run.State();

            var withDiscount = PluginRun.Order(state, "90000000-0000-0000-0000-000000000003");
            // The external discount becomes a single discount of type ...005 for 150.50.
            Assert.Equal(("50000000-0000-0000-0000-000000000005", 150.50m), ((string)withDiscount["discounts"].Single()["discountTypeId"], (decimal)withDiscount["discounts"][0]["sum"]));
            Assert.Equal(134.50m, (decimal)withDiscount["resultSum"]);
            var street = StreetOf(state, "90000000-0000-0000-0000-000000000003");
            Assert.Equal(("Shevchenka", "60000000-0000-0000-0000-000000000002"), ((string)street["name"], (string)street["cityId"]));
            // The additional info keeps its trailing newline.
            Assert.Equal(("12", "5", "2", "Call on arrival\n"), ((string)withDiscount["address"]["house"], (string)withDiscount["address"]["flat"], (string)withDiscount["address"]["floor"], (string)withDiscount["address"]["additionalInfo"]));

            var withoutDiscount = PluginRun.Order(state, "90000000-0000-0000-0000-000000000004");
            Assert.Empty(withoutDiscount["discounts"]);
            // "Brovary" is no city of the front: the street goes to the city of the order's street.
            street = StreetOf(state, "90000000-0000-0000-0000-000000000004");
            Assert.Equal(("Franka", "60000000-0000-0000-0000-000000000001"), ((string)street["name"], (string)street["cityId"]));
            // Only the city in front of the street is taken out of "Lviv Lvivska 3".
            street = StreetOf(state, "90000000-0000-0000-0000-000000000005");
            Assert.Equal(("Lvivska", "60000000-0000-0000-0000-000000000002"), ((string)street["name"], (string)street["cityId"]));
        }

        /// <summary>
        /// Finds the street record whose id is the order's address streetId; Single throws if there
        /// is none.
        /// </summary>
        private static JToken StreetOf(JObject state, string deliveryOrderId) =>
            state["streets"].Single(s => (string)s["id"] == (string)PluginRun.Order(state, deliveryOrderId)["address"]["streetId"]);
    }
}
