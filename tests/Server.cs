using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using EvreBex.Lab;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests {
    /// <summary>
    /// Starts the printer stand-in and the app once, as the README's two commands do, and talks to
    /// the server over HTTP on loopback.
    /// </summary>
    static class Server {
        /// <summary>
        /// Guards the once-only start, so that concurrent callers of Up cannot start a second
        /// printer or app.
        /// </summary>
        static readonly object sync = new object();
        public static xfapp.App App;
        public static FiscalPrinter.Printer Printer;
        /// <summary>
        /// Settings for a TCP printer on loopback port 8000 with a password, in the form a settings
        /// request takes.
        /// </summary>
        public const string Lan = "settings(tcp=1,ip=127.0.0.1,port=8000,password=123456)";

        public static void Up() {
            lock (sync) {
                if (App != null)
                    return;
                Printer = new FiscalPrinter.Printer();
                Printer.Start();
                App = AppHost.Program.Start();
            }
        }

        public static string Text(string cmd, string from = "127.0.0.1", string body = null) {
            var handler = new SocketsHttpHandler {
                ConnectCallback = async (ctx, ct) => {
                    var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    s.Bind(new IPEndPoint(IPAddress.Parse(from), 0));
                    await s.ConnectAsync(IPAddress.Loopback, 4444, ct);
                    return new NetworkStream(s, true);
                }
            };
            using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) }) {
                var url = "http://127.0.0.1:4444/" + cmd;
                // Blocking on .Result turns a refused connection into an AggregateException, which
                // Listening catches while it waits.
                var resp = body == null ? http.GetAsync(url).Result : http.PostAsync(url, new StringContent(body)).Result;
                return resp.Content.ReadAsStringAsync().Result;
            }
        }

        public static XElement Get(string cmd, string from = "127.0.0.1") => XElement.Parse(Text(cmd, from));
        public static XElement Post(string body) => XElement.Parse(Text("", body: body));
        public static string Code(this XElement res) => res.Attribute("Code").Value;
        public static string Val(this XElement res, string name) =>
            res.Elements("Res").Single(r => (string) r.Attribute("Name") == name).Attribute("Value").Value;

        /// <summary>Waits until the server answers again, after a restart or a new start.</summary>
        public static void Listening() {
            // At most 50 tries with 100 ms between them, so about five seconds before it gives up.
            for (int i = 0; i < 50; i++) {
                try {
                    Get("settings()");
                    return;
                } catch (AggregateException) {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("the server does not listen");
        }

        /// <summary>Posts Defs: a fresh time stamp, the startup settings given, and the commands.</summary>
        public static XElement Defs(string startup, params string[] commands) =>
            Post("<Defs><ServerStartupSettings><GenerationTimeStamp>" + Guid.NewGuid() + "</GenerationTimeStamp>" + startup
                + "</ServerStartupSettings>" + string.Concat(commands) + "</Defs>");

        /// <summary>Loads the bundled definitions again, after a test replaced them.</summary>
        public static void Reload() {
            // Both caches are cleared first, so ReadAndParseAll parses the bundled files into
            // empty tables rather than onto what a test left.
            Command.All.Clear();
            Command.AllXmlRaw.Clear();
            Command.ReadAndParseAll();
        }
    }
}
