/*
 * Each test creates its own PluginRun instead of sharing a fixture, because it checks starting,
 * stopping and reconnecting. A using block quits the host, kills the servers and deletes the data
 * after each run.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace LormeDor.Front.ChoiceQr.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartConnectsSendsStopListOnceAndDisposeClosesSocket()
        {
            string configXml;
            using (var run = new PluginRun())
            {
                run.WaitForStart();
                // The back office must see exactly an auth request and then a logout; the query
                // and earlier path segments are cut off.
                Assert.Equal(new[] { "auth", "logout" }, run.BackOffice.With("/resto/api/").Select(l => l.Split('?')[0].Split('/').Last()));
                Assert.Contains("Plugin connected", run.Qr.With("Plugin"));
                run.Qr.WaitFor("Answered");
                // Exactly one full stop list is sent at start.
                Assert.Single(run.Qr.With("\"method\":\"sync-stop-list\""));
                // Read before Dispose deletes the data folder.
                configXml = File.ReadAllText(Path.Combine(run.DataFolder, "config.xml"));
                // Quit is sent here so the shutdown lines can be awaited; Dispose sends it again.
                run.Command("quit");
                run.Host.WaitFor("Plugin Disposed");
                run.Qr.WaitFor("Plugin disconnected");
                run.Host.WaitFor("Plugin disposed.");
                Assert.Empty(run.Host.With("still subscribed"));
            }
            Assert.Contains("<joinDuplicateRowsInOrder>false</joinDuplicateRowsInOrder>", configXml);
        }

        [Fact]
        public void StartStopsWhenDuplicateRowsWereJoinedOrBackOfficeRefusesAndGoesOnWithoutTheSetting()
        {
            // A setting of true makes the start stop; the file is set back to false, and the QR
            // server is never connected.
            using (var run = new PluginRun(prepareData: folder =>
                       File.WriteAllText(Path.Combine(folder, "config.xml"), File.ReadAllText(Path.Combine(folder, "config.xml")).Replace(">false<", ">true<"))))
            {
                run.Host.WaitFor("Перезагрузите iiko.");
                Assert.Contains("<joinDuplicateRowsInOrder>false</joinDuplicateRowsInOrder>", File.ReadAllText(Path.Combine(run.DataFolder, "config.xml")));
                Assert.Empty(run.Qr.With("Plugin connected"));
            }

            // The back office refuses the changed password, so the start stops before connecting.
            using (var run = new PluginRun(officePassword: "another-password"))
            {
                run.Host.WaitFor("Проверьте настройки подключения в конфиге плагина.");
                Assert.Empty(run.Qr.With("Plugin connected"));
            }

            // A config.xml without the setting keeps the POS program's default, and the start goes through.
            using (var run = new PluginRun(prepareData: folder => File.WriteAllText(Path.Combine(folder, "config.xml"), "<config>\n</config>\n")))
                run.WaitForStart();
        }

        [Fact]
        public void PluginReconnectsAfterTheServiceDropsTheConnection()
        {
            using var run = new PluginRun();
            run.WaitForStart();
            var (qrFrom, hostFrom) = (run.Qr.Count, run.Host.Count);
            run.QrCommand("drop");
            run.Qr.WaitFor("Plugin connected", qrFrom, 30);
            run.Host.WaitFor("Listening...", hostFrom);
            // After reconnecting, the plugin answers queries again: GET_HALLS returns the three
            // active tables.
            Assert.Equal(3, run.Call("GET_HALLS", new { idempotencyKey = "k" })["result"].Count());
            Assert.Empty(run.Host.With("Something went wrong in Websocket service.", hostFrom));
        }
    }
}
