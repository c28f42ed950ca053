/*
 * Runs the plugin end to end for tests. PluginRun copies the sample data to a new temp folder and
 * reads the plugin's .dll.config settings. It then starts the back-office and QR-menu servers as
 * dotnet processes on those settings, waiting for each to report listening, and finally runs the
 * host program on a background task. Output from both servers and the host is collected in Lines
 * objects, which tests poll with WaitFor. Call and QrCommand write to the QR server's standard
 * input, and Command queues a line for the host to read. Every run starts its servers on the
 * addresses from the same settings, which is why the assembly attribute turns off parallel test
 * runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeDor.Front.ChoiceQr.Tests
{
    /// <summary>
    /// One start of the plugin as a user makes it: the back-office and QR-menu stand-ins are started
    /// as processes on the plugin's settings, and the plugin in the POS host stand-in, behind its
    /// licence check, on a copy of the sample data. Dispose quits the host.
    /// </summary>
    public class PluginRun : IDisposable
    {
        /// <summary>
        /// Folder of the test assembly: holds the plugin and its config file, and is the starting
        /// point for finding the repository.
        /// </summary>
        public static readonly string TestFolder = Path.GetDirectoryName(new Uri(typeof(PluginRun).Assembly.CodeBase).LocalPath);

        /// <summary>
        /// A new folder for each run, deleted in Dispose.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "choiceqr-" + Guid.NewGuid().ToString("N"));
        public readonly Lines Host;
        public readonly Lines Qr = new Lines();
        public readonly Lines BackOffice = new Lines();

        private readonly Process _qr;
        private readonly Process _backOffice;
        /// <summary>
        /// Feeds the host's input: CommandReader.ReadLine blocks on Take until Command adds a line.
        /// </summary>
        private readonly BlockingCollection<string> _commands = new BlockingCollection<string>();
        private readonly Task _host;
        /// <summary>
        /// Incremented with Interlocked, so request ids stay unique even if calls overlap.
        /// </summary>
        private int _requestId;

        public PluginRun(string pluginFolder = null, Action<string> prepareData = null, string officePassword = null)
        {
            pluginFolder ??= TestFolder;
            // The copy is made before prepareData runs, so callbacks edit only this run's data.
            CopyFolder(Path.Combine(RepositoryFolder, "stubs", "sample"), DataFolder);
            prepareData?.Invoke(DataFolder);
            // Maps each add element's key to its value; a duplicate key would make ToDictionary
            // throw.
            var settings = XDocument.Load(Path.Combine(pluginFolder, "LormeDor.Front.ChoiceQr.dll.config"))
                .Descendants("add").ToDictionary(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"));
            // Arguments: address:port/, login, password, and the path of front.json.
            // officePassword replaces the configured password so a test can provoke a refused
            // login.
            _backOffice = StartServer("BackOffice", BackOffice,
                $"{settings["IikoOfficeServerAddress"]}:{settings["IikoOfficeServerPort"]}/ {settings["IikoOfficeLogin"]} {officePassword ?? settings["IikoOfficePassword"]} \"{DataFolder}/front.json\"");
            try
            {
                // If the QR server doesn't start, the back office that is already running is
                // killed before the exception goes on.
                _qr = StartServer("QrMenuService", Qr,
                    $"{settings["WebSocketAddress"].Replace("ws://", "http://")} {settings["AuthHeaderName"]} {settings["AuthHeaderValue"]}");
            }
            catch
            {
                _backOffice.Kill();
                throw;
            }
            var output = new LineWriter();
            Host = output.Lines;
            // Started only after both servers report listening. The host reads commands from the
            // queue and writes through LineWriter into Host.
            _host = Task.Run(() => FrontHost.Program.Run(pluginFolder, Path.Combine(DataFolder, "front.json"), new CommandReader(_commands), output));
        }

        /// <summary>
        /// Found by walking up from the test folder to the folder that holds ChoiceQr.sln.
        /// </summary>
        public static string RepositoryFolder { get; } = FindRepositoryFolder();

        public void WaitForStart() => Host.WaitFor("Плагин запущен!", seconds: 40);

        public void Command(string command) => _commands.Add(command);

        /// <summary>
        /// Sends a JSON-RPC request from the QR-menu stand-in and returns the plugin's answer.
        /// </summary>
        public JObject Call(string method, object parameters)
        {
            var id = "t" + Interlocked.Increment(ref _requestId);
            // Written as one line, so the server takes one request per line.
            _qr.StandardInput.WriteLine(new JObject { ["id"] = id, ["method"] = method, ["params"] = JToken.FromObject(parameters) }.ToString(Newtonsoft.Json.Formatting.None));
            // The answer is the first "Received:" line with this id. The match relies on "jsonrpc"
            // coming before "id" in that output.
            return JObject.Parse(Qr.WaitFor($"Received: {{\"jsonrpc\":\"2.0\",\"id\":\"{id}\"").Substring("Received: ".Length));
        }

        public void QrCommand(string line) => _qr.StandardInput.WriteLine(line);

        public JObject State()
        {
            // Counted before the command, so an earlier state dump can't be returned.
            var from = Host.Count;
            Command("state");
            // The first line containing "orders" after that point is taken as the JSON state.
            return JObject.Parse(Host.WaitFor("\"orders\"", from));
        }

        /// <summary>
        /// Searches table and delivery orders; Single throws if the id is missing or appears twice.
        /// </summary>
        public static JObject Order(JObject state, string id) =>
            (JObject)state["orders"].Concat(state["deliveryOrders"]).Single(o => (string)o["id"] == id);

        public void Dispose()
        {
            Command("quit");
            // Waits up to 30 seconds for the host to quit; Wait returns false on timeout, and
            // cleanup goes on.
            _host.Wait(TimeSpan.FromSeconds(30));
            foreach (var server in new[] { _qr, _backOffice })
            {
                server.Kill();
                server.WaitForExit();
            }
            Directory.Delete(DataFolder, true);
        }

        /// <summary>
        /// A copy of the plugin folder whose settings file has the given values.
        /// </summary>
        public static string PluginFolderWith(string key, string value)
        {
            // The folder name depends only on the key, so a later call with the same key
            // overwrites the same copy.
            var folder = Path.Combine(Path.GetTempPath(), "choiceqr-plugin-" + key);
            CopyFolder(TestFolder, folder);
            var configFile = Path.Combine(folder, "LormeDor.Front.ChoiceQr.dll.config");
            var config = XDocument.Load(configFile);
            // The key must appear exactly once in the settings, or Single throws.
            config.Descendants("add").Single(e => (string)e.Attribute("key") == key).SetAttributeValue("value", value);
            config.Save(configFile);
            return folder;
        }

        private static Process StartServer(string name, Lines lines, string arguments)
        {
            // The test folder sits in bin/<configuration>/<framework>, so its parent's name
            // selects the matching server build.
            var configuration = new DirectoryInfo(TestFolder).Parent.Name;
            var server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(RepositoryFolder, "stubs", name, "bin", configuration, "net10.0", name + ".dll")}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // A null Data marks the end of the stream and is not added.
            server.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
            server.ErrorDataReceived += (_, e) => { if (e.Data != null) lines.Add(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            try
            {
                // Waits for the server's "listening" line (20 seconds by default); on timeout the
                // process is killed so it doesn't outlive the failed run.
                lines.WaitFor("listening");
            }
            catch
            {
                server.Kill();
                throw;
            }
            return server;
        }

        private static void CopyFolder(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Gets the relative path by cutting off the source folder plus one separator.
                var target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        private static string FindRepositoryFolder()
        {
            var folder = new DirectoryInfo(TestFolder);
            while (!File.Exists(Path.Combine(folder.FullName, "ChoiceQr.sln")))
                folder = folder.Parent;
            return folder.FullName;
        }

        /// <summary>
        /// Host input that never reaches end of file: each ReadLine waits for the next queued
        /// command.
        /// </summary>
        private sealed class CommandReader : TextReader
        {
            private readonly BlockingCollection<string> _commands;

            public CommandReader(BlockingCollection<string> commands) => _commands = commands;

            public override string ReadLine() => _commands.Take();

            public override object InitializeLifetimeService() => null;
        }

        /// <summary>
        /// Takes what the host prints; each WriteLine of a string is one entry.
        /// </summary>
        private sealed class LineWriter : TextWriter
        {
            /// <summary>
            /// Collects characters written one at a time until a newline ends the line.
            /// </summary>
            private readonly StringBuilder _pending = new StringBuilder();

            public readonly Lines Lines = new Lines();

            public override Encoding Encoding => Encoding.UTF8;

            /// <summary>
            /// A whole string from WriteLine becomes one entry without passing through the buffer.
            /// </summary>
            public override void WriteLine(string value) => Lines.Add(value);

            /// <summary>
            /// TextWriter's other writes end up here character by character. '\n' ends an entry,
            /// and the '\r' of a CRLF is trimmed.
            /// </summary>
            public override void Write(char value)
            {
                // The host may write from several threads, and the buffer is shared.
                lock (_pending)
                {
                    if (value != '\n')
                    {
                        _pending.Append(value);
                        return;
                    }
                    Lines.Add(_pending.ToString().TrimEnd('\r'));
                    _pending.Clear();
                }
            }

            public override object InitializeLifetimeService() => null;
        }
    }

    /// <summary>
    /// A started plugin shared by the tests of a class.
    /// </summary>
    public sealed class StartedPlugin : PluginRun
    {
        /// <summary>
        /// If the start line never appears, Dispose is called here, because no caller gets the
        /// object to dispose and the servers would otherwise keep running.
        /// </summary>
        public StartedPlugin()
        {
            try
            {
                WaitForStart();
            }
            catch
            {
                Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// An append-only, thread-safe list of output lines. Add wakes every thread waiting in WaitFor.
    /// </summary>
    public sealed class Lines
    {
        private readonly List<string> _lines = new List<string>();

        public int Count
        {
            get { lock (_lines) return _lines.Count; }
        }

        public void Add(string line)
        {
            lock (_lines)
            {
                _lines.Add(line);
                Monitor.PulseAll(_lines);
            }
        }

        /// <summary>
        /// Returns a snapshot of the lines from index from on that contain the text.
        /// </summary>
        public List<string> With(string text, int from = 0)
        {
            lock (_lines) return _lines.Skip(from).Where(l => l.Contains(text)).ToList();
        }

        /// <summary>
        /// Returns the first line at or after from that contains the text, scanning the whole range
        /// again on each wake-up. Throws TimeoutException with the last 40 lines, or all lines if
        /// there are fewer.
        /// </summary>
        public string WaitFor(string text, int from = 0, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (_lines)
            {
                while (true)
                {
                    var found = _lines.Skip(from).FirstOrDefault(l => l.Contains(text));
                    if (found != null)
                        return found;
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException($"'{text}' not seen; last lines:{Environment.NewLine}{string.Join(Environment.NewLine, _lines.Skip(_lines.Count - 40))}");
                    // Releases the lock while waiting so Add can append and pulse. It wakes on a
                    // pulse or when the remaining time runs out.
                    Monitor.Wait(_lines, left);
                }
            }
        }
    }
}
