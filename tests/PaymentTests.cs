/*
 * Tests of PAY_ORDER run against one shared started plugin. Each test sends payment requests
 * through Pay and waits for the host's log line that reports the outcome. It then reads a state
 * dump and checks the statuses, payments, items and discounts of the orders. Amounts are sent as
 * integers in hundredths, so 15000 shows up in the state as 150. All tests share one process and
 * one copy of the data, so each test uses its own orders. Items and Discounts reduce an order to
 * short strings that the tests compare with expected arrays.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LormeDor.Front.ChoiceQr.Tests
{
    /// <summary>
    /// PAY_ORDER on one started plugin; each test pays its own orders of the sample data.
    /// </summary>
    public class PaymentTests : IClassFixture<StartedPlugin>
    {
        /// <summary>
        /// Payment type that every Pay request sends as paymentInfo.paymentTypeId; payments created
        /// from a request carry this id in the state.
        /// </summary>
        private const string QrPayment = "40000000-0000-0000-0000-000000000002";
        /// <summary>
        /// Tip payment type; the first test expects the tip to be recorded under this type rather
        /// than under QrPayment.
        /// </summary>
        private const string QrTips = "40000000-0000-0000-0000-000000000003";
        private readonly StartedPlugin _run;

        public PaymentTests(StartedPlugin run) => _run = run;

        [Fact]
        public void FullPaymentAddsTheTipAsDonationOfItsPaymentTypeAndClosesTheOrder()
        {
            // In hundredths: a 150 payment with a 25 tip. The order is paid in full because
            // details is null.
            Pay("80000000-0000-0000-0000-000000000006", 15000, new { paymentTypeId = QrTips, tipsAmount = 2500 }, null, "full");
            // PAY_ORDER answers before the payment is finished, so the state is read only after
            // this log line appears.
            _run.Host.WaitFor("number '6' paid fully.");

            var order = PluginRun.Order(_run.State(), "80000000-0000-0000-0000-000000000006");
            Assert.Equal("Closed", (string)order["status"]);
            // The donation type takes Cash and QR tips: the tip goes with QR tips, the type it was sent with.
            Assert.Equal(new[] { "25 " + QrTips + " 41000000-0000-0000-0000-000000000001", "150 " + QrPayment + " " },
                order["payments"].Select(p => $"{(decimal)p["sum"]:0.##} {p["paymentTypeId"]} {p["donationTypeId"]}"));
        }

        [Fact]
        public void PartialPaymentPaysTheItemsInANewOrderAndKeepsTheRestWithTheSameDiscountShare()
        {
            // Lists the lines to pay: product id with amount, and modifier id with amount. Only
            // these lines move to a new order.
            var details = new
            {
                items = new[]
                {
                    new { id = "30000000-0000-0000-0000-000000000001", amount = 1, modifiers = new[] { new { id = "30000000-0000-0000-0000-000000000005", amount = 1 } } },
                    new { id = "30000000-0000-0000-0000-000000000002", amount = 1, modifiers = new[] { new { id = "30000000-0000-0000-0000-000000000006", amount = 1 } } },
                },
            };
            var tips = new { tipsIsDish = true, tipsDishId = "30000000-0000-0000-0000-000000000007", tipsSurchargeId = "50000000-0000-0000-0000-000000000004", tipsAmount = 1000 };
            Pay("80000000-0000-0000-0000-000000000001", 40500, tips, details, "partial");
            // While the payment runs, the table shows only the order being paid, and a repeated request is refused.
            var tableOrders = _run.Call("GET_TABLE_ORDERS", new { tableId = "11000000-0000-0000-0000-000000000001", idempotencyKey = "t" })["result"];
            // Same idempotency key as the running request. Pay still sees "success", so the
            // refusal shows only in the log line awaited below.
            Pay("80000000-0000-0000-0000-000000000001", 40500, tips, details, "partial");
            _run.Host.WaitFor("number '1' paid partially.");
            Assert.Equal(new[] { 1 }, tableOrders.Select(o => (int)o["number"]));
            _run.Host.WaitFor("It is repeated pay order request. Previous pay request for order '80000000-0000-0000-0000-000000000001 - 1' is running.");

            var state = _run.State();
            var source = PluginRun.Order(state, "80000000-0000-0000-0000-000000000001");
            Assert.Equal("New", (string)source["status"]);
            // The lines left on the order: Borscht with sour cream, and Latte without modifiers
            // (hence the trailing space).
            Assert.Equal(new[] { "1:1 5:1", "3:1 " }, Items(source));
            // The discount types keep the same share of the smaller sum. 19.5 is 10% and 9.75 is
            // 5% of the 195 that remains; the paid part gets 40.5 and 20.25 of its 405.
            Assert.Equal(new[] { "03 19.5", "04 9.75" }, Discounts(source));

            // The paid part is a new order on the same table. Requiring compound items tells it
            // apart from the tips order, which also sits on table 1.
            var paid = state["orders"].Single(o => (int)o["number"] != 1 && (string)o["tableIds"][0] == "11000000-0000-0000-0000-000000000001" && o["compoundItems"].Any());
            // 405 + 195 = 600, the full sum of order 1 before payment. 405 − 40.5 + 20.25 gives
            // the result sum of 384.75.
            Assert.Equal(("Closed", 405m, 384.75m), ((string)paid["status"], (decimal)paid["fullSum"], (decimal)paid["resultSum"]));
            Assert.Equal(new[] { "1:1 5:1" }, Items(paid));
            // Substring(35) keeps the last character of a 36-character id: the compound item is
            // pizza 2 with modifier 6.
            Assert.Equal(("2", "6"), (((string)paid["compoundItems"][0]["primaryProductId"]).Substring(35), ((string)paid["compoundItems"][0]["commonModifiers"][0]["productId"]).Substring(35)));
            Assert.Equal(new[] { "03 40.5", "04 20.25" }, Discounts(paid));
            // The payment equals the new order's result sum, not the 405 sent; the tip is paid
            // separately.
            Assert.Equal(384.75m, (decimal)paid["payments"].Single()["sum"]);

            // The tips order is found by its line of the tip product, whose id ends in 7.
            var tipsOrder = state["orders"].Single(o => o["items"].Any(i => ((string)i["productId"]).EndsWith("7")));
            Assert.Equal(("Closed", 10m), ((string)tipsOrder["status"], (decimal)tipsOrder["payments"].Single()["sum"]));
            Assert.Equal(new[] { "11000000-0000-0000-0000-000000000001" }, new[] { paid, tipsOrder }.Select(o => (string)o["tableIds"].Single()).Distinct());
        }

        [Fact]
        public void PartialPaymentMapsEachOrderLineOnceAndMovesCompoundItemsWithTheirAmount()
        {
            // Order 7: Borscht 1, Borscht 2 with sour cream 2, Latte 1 and Pizza 2 with cheese 2; Latte stays.
            var details = new
            {
                items = new[]
                {
                    new { id = "30000000-0000-0000-0000-000000000001", amount = 1, modifiers = new object[0] },
                    new { id = "30000000-0000-0000-0000-000000000001", amount = 1, modifiers = new object[] { new { id = "30000000-0000-0000-0000-000000000005", amount = 1 } } },
                    new { id = "30000000-0000-0000-0000-000000000002", amount = 2, modifiers = new object[] { new { id = "30000000-0000-0000-0000-000000000006", amount = 2 } } },
                },
            };
            Pay("80000000-0000-0000-0000-000000000007", 79500, new { tipsAmount = 0 }, details, "lines");
            _run.Host.WaitFor("number '7' paid partially.");

            var state = _run.State();
            Assert.Equal(new[] { "1:1 5:1", "3:1 " }, Items(PluginRun.Order(state, "80000000-0000-0000-0000-000000000007")));
            // New orders get numbers above those in the sample data; table 2 is the table of order
            // 7.
            var paid = state["orders"].Single(o => (int)o["number"] > 8 && (string)o["tableIds"][0] == "11000000-0000-0000-0000-000000000002");
            // The plain Borscht entry matched the plain line, and the sour-cream entry took one
            // unit of the line of 2, leaving 1 with modifier 1 on the source order.
            Assert.Equal(new[] { "1:1 ", "1:1 5:1" }, Items(paid));
            // The compound pizza moves whole, keeping amount 2 and modifier amount 2.
            Assert.Equal(("2", 2m, 2m), (((string)paid["compoundItems"].Single()["primaryProductId"]).Substring(35), (decimal)paid["compoundItems"][0]["amount"], (decimal)paid["compoundItems"][0]["commonModifiers"][0]["amount"]));
            Assert.Equal(("Closed", 795m), ((string)paid["status"], (decimal)paid["payments"].Single()["sum"]));
        }

        [Fact]
        public void DetailsThatCoverTheWholeOrderPayItAsItIs()
        {
            var details = new
            {
                items = new[]
                {
                    new { id = "30000000-0000-0000-0000-000000000001", amount = 1, modifiers = new object[0] },
                    new { id = "30000000-0000-0000-0000-000000000003", amount = 2, modifiers = new object[0] },
                },
            };
            var ordersBefore = _run.State()["orders"].Count();
            // Borscht 1 and Latte 2 are all of order 5. The log still reports a partial payment
            // even though the whole order is paid.
            Pay("80000000-0000-0000-0000-000000000005", 24000, new { tipsAmount = 0 }, details, "whole");
            _run.Host.WaitFor("number '5' paid partially.");
            // Order 8 has Borscht twice, once with sour cream: each entry is compared with its own line.
            details = new
            {
                items = new[]
                {
                    new { id = "30000000-0000-0000-0000-000000000001", amount = 2, modifiers = new object[] { new { id = "30000000-0000-0000-0000-000000000005", amount = 2 } } },
                    new { id = "30000000-0000-0000-0000-000000000001", amount = 1, modifiers = new object[0] },
                },
            };
            Pay("80000000-0000-0000-0000-000000000008", 39000, new { tipsAmount = 0 }, details, "whole-8");
            _run.Host.WaitFor("number '8' paid partially.");

            var state = _run.State();
            var order = PluginRun.Order(state, "80000000-0000-0000-0000-000000000005");
            Assert.Equal(("Closed", 240m), ((string)order["status"], (decimal)order["payments"].Single()["sum"]));
            order = PluginRun.Order(state, "80000000-0000-0000-0000-000000000008");
            Assert.Equal(("Closed", 390m), ((string)order["status"], (decimal)order["payments"].Single()["sum"]));
            // Both payments closed their own orders instead of creating new ones.
            Assert.Equal(ordersBefore, state["orders"].Count());
        }

        [Fact]
        public void RefusedRequestsAreLoggedAndPayNothing()
        {
            // Lines logged before this index can't satisfy the waits below, so old messages give
            // no false matches.
            var from = _run.Host.Count;
            Pay("80000000-0000-0000-0000-000000000004", 12000, new { tipsAmount = 0 }, null, "closed");
            _run.Host.WaitFor("current order '80000000-0000-0000-0000-000000000004 - 4' status is 'Closed'", from);
            // 12001 is 120.01, one hundredth above the 120.00 total of order 3.
            Pay("80000000-0000-0000-0000-000000000003", 12001, new { tipsAmount = 0 }, null, "above");
            _run.Host.WaitFor("has '120.00' total less than received payment '120.01'", from);
            // Pizza is not on order 3, so the partial payment is refused.
            var pizza = new { items = new[] { new { id = "30000000-0000-0000-0000-000000000002", amount = 1, modifiers = new object[0] } } };
            Pay("80000000-0000-0000-0000-000000000003", 100, new { tipsAmount = 0 }, pizza, "missing");
            _run.Host.WaitFor("Order '3' doesn't contain required partially paid items", from);

            var state = _run.State();
            Assert.Empty(PluginRun.Order(state, "80000000-0000-0000-0000-000000000003")["payments"]);
            Assert.Equal("New", (string)PluginRun.Order(state, "80000000-0000-0000-0000-000000000003")["status"]);
            Assert.Single(PluginRun.Order(state, "80000000-0000-0000-0000-000000000004")["payments"]);
        }

        /// <summary>
        /// Every request must answer "success", refused ones included. Details may be null, which
        /// means a full payment.
        /// </summary>
        private void Pay(string orderId, int paymentAmount, object tipsInfo, object details, string idempotencyKey) =>
            Assert.Equal("success", (string)_run.Call("PAY_ORDER", new { orderId, paymentInfo = new { paymentTypeId = QrPayment, paymentAmount, tipsInfo }, details, idempotencyKey })["result"]);

        /// <summary>
        /// Formats each line that isn't deleted as "last char of product id:amount", followed by
        /// its modifiers in the same form. Example: "1:1 5:1", or "3:1 " when there are none.
        /// Compound items are not included.
        /// </summary>
        private static string[] Items(JToken order) =>
            order["items"].Where(i => !(bool)i["deleted"])
                .Select(i => $"{((string)i["productId"]).Last()}:{(decimal)i["amount"]:0.##} {string.Join(" ", i["modifiers"].Select(m => $"{((string)m["productId"]).Last()}:{(decimal)m["amount"]:0.##}"))}").ToArray();

        /// <summary>
        /// Keeps the last two characters of the discount type id, followed by the sum, as in "03
        /// 40.5".
        /// </summary>
        private static string[] Discounts(JToken order) =>
            order["discounts"].Select(d => $"{((string)d["discountTypeId"]).Substring(34)} {(decimal)d["sum"]:0.##}").ToArray();
    }
}
