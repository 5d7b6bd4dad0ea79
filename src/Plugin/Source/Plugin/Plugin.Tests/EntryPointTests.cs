/*
 * Tests the plugin's EntryPoint with the test class acting as the iiko Front host. The constructor
 * installs it in Resto.Front.Api.PluginContext as both the log and the operation service, so every
 * line the plugin writes to the iiko log is captured in lines. GetHostTerminal either returns the
 * test itself or throws terminalFailure. Each test starts and disposes an EntryPoint, then checks
 * the captured lines, the Sentry event seen by a scope processor, or the request that reaches a
 * local listener. xUnit creates a new instance for each test, so this state starts fresh every
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Resto.Front.Api;
using Sentry;
using Xunit;
using Log = Serilog.Log;

namespace Plugin.Tests
{
    public class EntryPointTests : ILog, IOperationService, ITerminal, IRestaurant
    {
        /// <summary>
        /// Captured iiko log lines in call order, each prefixed with its level, such as "Warn
        /// warn".
        /// </summary>
        private readonly List<string> lines = new List<string>();
        /// <summary>
        /// Null means the host terminal is available; StartFailureIsLoggedAndDoesNotEscape sets it
        /// to make startup fail.
        /// </summary>
        private Exception terminalFailure;

        public EntryPointTests()
        {
            PluginContext.Log = this;
            PluginContext.Operations = this;
        }

        public Guid Id => Guid.Empty;
        public string Name => "Front";
        public string DepartmentCode => "D1";
        void ILog.Info(string message) => lines.Add("Info " + message);
        void ILog.Warn(string message) => lines.Add("Warn " + message);
        void ILog.Error(string message) => lines.Add("Error " + message);
        /// <summary>
        /// Appends only the exception's type name, so Log.Error(new TimeoutException(), "failed")
        /// is captured as "Error failed TimeoutException".
        /// </summary>
        void ILog.Error(string message, Exception exception) => lines.Add("Error " + message + " " + exception.GetType().Name);
        public ITerminal GetHostTerminal() => terminalFailure == null ? this : throw terminalFailure;
        public IRestaurant GetHostRestaurant() => this;

        [Fact]
        public void StartWritesToIikoLogByLevel()
        {
            using (new EntryPoint())
            {
                Log.Information("info");
                Log.Warning("warn");
                Log.Error("error");
                Log.Error(new TimeoutException(), "failed");
            }

            // Take(5) leaves out the stop lines that disposal appends after these.
            Assert.Equal(new[] { "Info SailPlay plugin started: iiko-sailplay 1.4.2 dev", "Info info", "Warn warn", "Error error", "Error failed TimeoutException" }, lines.Take(5));
        }

        [Fact]
        public void WarningsBecomeSentryEventsWithTags()
        {
            using (new EntryPoint())
            {
                SentryEvent sent = null;
                // The processor is added after startup, so it sees only events raised inside this
                // block and keeps the latest one.
                SentrySdk.ConfigureScope(scope => scope.AddEventProcessor(e => sent = e));
                Log.Information("crumb");
                // An Information event becomes only a breadcrumb, so no event has been sent yet.
                Assert.Null(sent);
                Log.Warning("warn");
                // The tag values come from this class's Name "Front" and DepartmentCode "D1", and
                // the earlier "crumb" is attached as the last breadcrumb.
                Assert.Equal(new[] { "1.4.2", "dev", "Front", "D1", "crumb" }, new[] { sent.Release, sent.Environment, sent.Tags["TerminalName"], sent.Tags["DepartmentCode"], sent.Breadcrumbs.Last().Message });
            }
        }

        [Fact]
        public async Task EventsArePostedToElk()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // below.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            var request = Task.Run(() =>
            {
                using (var client = proxy.AcceptTcpClient())
                {
                    // Stopping after the first accept means only one connection is ever taken.
                    proxy.Stop();
                    // A client using an HTTPS proxy first sends a "CONNECT host:443" line, which
                    // is the only part read here.
                    return new StreamReader(client.GetStream()).ReadLine();
                }
            });
            // Routes the plugin's HTTPS log posts through the listener acting as a proxy. The
            // variable is cleared right after the EntryPoint is disposed so that later tests are
            // not affected.
            Environment.SetEnvironmentVariable("https_proxy", "http://localhost:" + ((IPEndPoint)proxy.LocalEndpoint).Port);
            new EntryPoint().Dispose();
            Environment.SetEnvironmentVariable("https_proxy", null);
            // Waits at most 5 seconds, so the test fails instead of hanging when no request
            // arrives.
            Assert.Same(request, await Task.WhenAny(request, Task.Delay(5000)));
            Assert.StartsWith("CONNECT logs.example:443", await request);
        }

        [Fact]
        public void StartFailureIsLoggedAndDoesNotEscape()
        {
            terminalFailure = new TimeoutException("no terminal");
            // The setter is private, so reflection is used to clear it. With Log null, Plugin.Stop
            // writes nothing, which leaves only the two expected lines.
            typeof(SailPlayPlugin.PluginContext).GetProperty("Log").SetValue(null, null);
            new EntryPoint().Dispose();
            Assert.Equal(new[] { "Error no terminal TimeoutException", "Info Plugin stopped." }, lines);
        }

        [Fact]
        public void StopWritesStoppedLines()
        {
            new EntryPoint().Dispose();
            // Skip(1) drops the startup line.
            Assert.Equal(new[] { "Info SailPlay plugin stopped.", "Info Plugin stopped." }, lines.Skip(1));
        }
    }
}
