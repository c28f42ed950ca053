/*
 * Runs the plugin with dual fiscal support on and pays an order whose items come from two cooking
 * places. It checks that the order was split into two closed parts, each with one item and its own
 * payment, and that the tip was added once as a donation. It then sends a second pay request for
 * another order while a failing one is still running and waits for both errors.
 */
using System.Linq;
using Xunit;

namespace LormeDor.Front.ChoiceQr.Tests
{
    public class DualFiscalTests
    {
        [Fact]
        public void OrderOfTwoCookingPlacesIsSplitBetweenCashRegistersAndEachPartPaid()
        {
            using var run = new PluginRun(PluginRun.PluginFolderWith("DualFiscalSupport", "true"));
            run.WaitForStart();
            // Amounts are in hundredths, as the asserts show: 24000 becomes the two parts' 120 +
            // 120, and 1500 becomes the donation of 15.
            var paymentInfo = new { paymentTypeId = "40000000-0000-0000-0000-000000000002", paymentAmount = 24000, tipsInfo = new { paymentTypeId = "40000000-0000-0000-0000-000000000003", tipsAmount = 1500 } };
            run.Call("PAY_ORDER", new { orderId = "80000000-0000-0000-0000-000000000005", paymentInfo, details = (object)null, idempotencyKey = "dual" });
            run.Host.WaitFor("number '5' paid fully.");

            // The cooking places come from the back office.
            Assert.Single(run.BackOffice.With("/resto/api/v2/entities/products/list?ids=30000000-0000-0000-0000-000000000001&ids=30000000-0000-0000-0000-000000000003 -> 200"));
            // Both parts share the source order's tables, so matching on the first table id finds
            // the original order and the order split off from it.
            var parts = run.State()["orders"].Where(o => (string)o["tableIds"][0] == "11000000-0000-0000-0000-000000000010").ToList();
            // Each part reads as its status, the last character of its single item's product id,
            // that item's amount and the sum of its payments that are not donations.
            Assert.Equal(new[] { "Closed 1:1 120", "Closed 3:2 120" },
                parts.Select(o => $"{o["status"]} {((string)o["items"].Single()["productId"]).Last()}:{o["items"][0]["amount"]:0.##} {o["payments"].Where(p => p["donationTypeId"].Type == Newtonsoft.Json.Linq.JTokenType.Null).Sum(p => (decimal)p["sum"]):0.##}"));
            // The tip is stored as a single donation payment on the first listed part, apart from
            // the 120 that pays that part's sum.
            Assert.Equal(15m, (decimal)parts[0]["payments"].Single(p => (string)p["donationTypeId"] != null)["sum"]);

            // A request that waited for a failed one is refused: the tip's payment type here is no donation's.
            var failing = new { paymentTypeId = "40000000-0000-0000-0000-000000000002", paymentAmount = 57000, tipsInfo = new { paymentTypeId = "40000000-0000-0000-0000-000000000002", tipsAmount = 500 } };
            run.Call("PAY_ORDER", new { orderId = "80000000-0000-0000-0000-000000000001", paymentInfo = failing, details = (object)null, idempotencyKey = "failing" });
            // Waiting for this log line means the second request is sent only after the first one
            // has started.
            run.Host.WaitFor("number '1' fully...");
            run.Call("PAY_ORDER", new { orderId = "80000000-0000-0000-0000-000000000001", paymentInfo = failing, details = (object)null, idempotencyKey = "waiting" });
            run.Host.WaitFor("Unable to get tips payment type");
            run.Host.WaitFor("Error raised in previous pay request for order '1'.");
        }
    }
}
