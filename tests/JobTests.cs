using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using EvreBex.Lab;
using EvreBex.Server;
using EvreBex.Utils;
using Newtonsoft.Json.Linq;
using Label = Xamarin.Forms.Label;
using Xunit;
using static Tests.Server;

namespace Tests {
    /// <summary>One short test a job of JOBS.md, through the running app and the printer stand-in.</summary>
    public class JobTests {
        public JobTests() {
            Up();
        }

        /// <summary>
        /// This finds the client by IP and asks whether it holds a port; the default IP is the
        /// address the tests call from.
        /// </summary>
        static bool LinkOpen(string ip = "127.0.0.1") => Client.Find(ip).HasPort();

        [Fact]
        public void J01_StartLoadsTheDefinitionsAndListens() {
            Assert.NotNull(ServMgr.I);
            // Command.All keys are lowercase, as J13 also shows for posted names.
            Assert.Contains("readstatus", Command.All.Keys);
            Assert.Equal("0", Get("list").Code());
        }

        [Fact]
        public void J02_MainPageShowsTheTime() {
            // This is the MainPage that App's constructor set.
            var page = Assert.IsType<xfapp.MainPage>(App.MainPage);
            Assert.True(DateTime.TryParse(((Label) page.FindByName("lbl")).Text, out _));
        }

        [Fact]
        public void J03_Settings() {
            var set = Get("settings(tcp=1,ip=127.0.0.1,port=8001,password=111111)").Element("settings");
            Assert.Equal(new[] { "1", "127.0.0.1", "8001", "111111" },
                new[] { "tcp", "ip", "port", "password" }.Select(n => set.Element(n).Value));
            // settings() with no arguments leaves the stored settings unchanged.
            Assert.Equal(set.ToString(), Get("settings()").Element("settings").ToString());
            // An unparsable IP is rejected with code 32.
            Assert.Equal("32", Get("settings(tcp=1,ip=999.1.1.1)").Code());
        }

        [Fact]
        public void J04_ListShowsEveryDefinitionAndTheInternalCommands() {
            var list = Get("list").ToString();
            Assert.All(Command.All.Values, c => Assert.Contains(c.GetGetRepresentation(), list));
            // The internal settings command is listed along with the definitions.
            Assert.Contains("settings(com=", list);
        }

        [Fact]
        public void J05_GetcmdsIsJsonOfTheDefinitions() {
            var cmds = JArray.Parse(Text("getcmds"));
            Assert.Equal(Command.All.Count, cmds.Count);
            var sell = cmds.Single(c => (string) c["Name"] == "SellPLU");
            // Url is the GET form, with each argument left empty.
            Assert.Equal("SellPLU(NamePLU=,Price=,Quantity=)", (string) sell["Url"]);
            Assert.Contains("NamePLU - Name of the sold item", (string) sell["Args"]);
            Assert.Equal("Registers a sale in the open receipt.", (string) sell["FpOperation"]);
        }

        [Fact]
        public void J06_HelpPageInlinesItsScript() {
            var page = Text("api");
            Assert.Contains("<script>", page);
            Assert.Contains("/getcmds", page);
            // The script is inlined, not referenced by src, and the empty path serves the same
            // page.
            Assert.DoesNotContain("src=\"js.js\"", page);
            Assert.Equal(page, Text(""));
        }

        [Fact]
        public void J07_ClientsShowsLinkAndSettings() {
            Get(Lan);
            Get("ReadStatus()");
            // The client whose Item1 is empty is taken to be the caller; its Item3 holds the
            // settings and its Item4 is "true" after ReadStatus.
            var me = Get("clients()").Element("Tree").Elements("Client").Single(c => c.Element("Item1").Value == "");
            Assert.Equal("true", me.Element("Item4").Value);
            Assert.Equal("8000", me.Element("Item3").Element("port").Value);
        }

        [Fact]
        public void J08_ClientremoveClosesLinks() {
            Get(Lan);
            Get("ReadStatus()");
            // The three forms of clientremove (by ip, who=me, who=all) are each checked against a
            // link that ReadStatus has just opened.
            Assert.Equal("0", Get("clientremove(ip=127.0.0.1)").Code());
            Assert.False(LinkOpen());
            Get("ReadStatus()");
            Get("clientremove(who=me)");
            Assert.False(LinkOpen());
            // A second address gets its own client, here with Bluetooth settings, so that who=all
            // is seen to close more than the caller's link.
            Get("settings(com=Other,tcp=0)", "127.0.0.5");
            Get("ReadStatus()", "127.0.0.5");
            Assert.True(LinkOpen("127.0.0.5"));
            Get("clientremove(who=all)");
            Assert.False(LinkOpen("127.0.0.5"));
            // An ip that is not an address gives code 52.
            Assert.Equal("52", Get("clientremove(ip=abc)").Code());
        }

        [Fact]
        public void J09_FinddeviceFindsNone() {
            var found = Get("finddevice(usefound=1)").Element("object");
            // No device is found: the name is empty and the count is 0.
            Assert.Equal("", found.Element("Item1").Value);
            Assert.Equal("0", found.Element("Item2").Value);
        }

        [Fact]
        public void J10_LogSwitchesAndShowsLines() {
            try {
                // The request sent while the log is off must leave no line behind.
                Get("log(on=0)");
                Get("finddevice(usefound=quiet)");
                Get("log(on=1)");
                Get("finddevice(usefound=loud)");
                var log = Get("log").Element("Log").ToString();
                Assert.DoesNotContain("usefound=quiet", log);
                Assert.Contains("usefound=loud", log);
            } finally {
                // This runs even when an assert fails before log(on=1), so later tests such as J11
                // still find lines in Log.
                Log.On = true;
            }
        }

        [Fact]
        public void J11_RestartAnswersThenListensAgain() {
            // Restart answers first and stops the server 200 ms later on a pool thread. The 500 ms
            // sleep covers the stop and the new Start before Listening checks.
            Assert.Equal("0", Get("restart").Code());
            Thread.Sleep(500);
            Listening();
            var log = Log.GetAll();
            Assert.Contains(log, l => l.Contains("Stopping:"));
            // The prefix is the one ServMgr.Start builds from port 4444.
            Assert.EndsWith("listening on: http://+:4444/", log.Last(l => l.Contains("listening on")));
        }

        [Fact]
        public void J12_ExitStopsTheServer() {
            // exitservice is refused with 25, while exit answers 0.
            Assert.Equal("25", Get("exitservice").Code());
            Assert.Equal("0", Get("exit").Code());
            var exited = new Thread(ServMgr.I.WaitForExit);
            exited.Start();
            // WaitForExit returns once Exit has set the event.
            Assert.True(exited.Join(5000));
            Assert.Throws<AggregateException>(() => Text("list"));
            // Start resets the event, so the server runs again for the tests that follow.
            ServMgr.I.Start();
            Listening();
        }

        [Fact]
        public void J13_PostedDefsReplaceTheDefinitions() {
            try {
                var stamp = Guid.NewGuid().ToString();
                var defs = "<Defs><ServerStartupSettings><GenerationTimeStamp>" + stamp + "</GenerationTimeStamp></ServerStartupSettings>";
                // Posting definitions with a ServerStartupSettings block replaces the whole set.
                Post(defs + "<Command Name=\"One\" CmdByte=\"20\"/><Command Name=\"Two\" CmdByte=\"21\"/><Command Name=\"Three\" CmdByte=\"22\"/></Defs>");
                Assert.Equal(new[] { "one", "three", "two" }, Command.All.Keys.OrderBy(k => k));
                // The GenerationTimeStamp comes back as defVer.
                Assert.Equal(stamp, Get("settings()").Element("settings").Element("defVer").Value);
                // A second post with the same stamp, and a post without ServerStartupSettings
                // (which still answers 0), both leave the three commands in place.
                Post(defs + "<Command Name=\"Four\" CmdByte=\"23\"/></Defs>");
                Assert.Equal("0", Post("<Defs><Command Name=\"Five\" CmdByte=\"24\"/></Defs>").Code());
                Assert.Equal(3, Command.All.Count);
            } finally {
                // Reload brings back the bundled definitions for the other tests.
                Reload();
            }
        }

        [Fact]
        public void J14_PrinterCommandByGetOverLan() {
            Assert.Equal("0", Get(Lan).Code());
            Assert.Equal("OK", Get("SetDateTime(DateTime=01-02-2025 10:20:30)").Element("Status").Value);
            Assert.StartsWith("01-02-2025 10:20:", Get("ReadDateTime()").Val("DateTime"));
            Assert.Equal("1", Get("ReadStatus()").Val("DateTime_Set"));
        }

        [Fact]
        public void J14_PrinterCommandErrors() {
            // An address with no settings gives 53.
            Assert.Equal("53", Get("ReadStatus()", "127.0.0.3").Code());
            Get("settings(tcp=1,ip=127.0.0.1,port=8000,password=000000)");
            Assert.Equal("31", Get("ReadStatus()").Code());
            Get(Lan);
            Assert.Equal("10", Get("NoSuchCommand()").Code());
            // An unknown command name gives 10, and a price that is not a number gives 12.
            Assert.Equal("12", Get("SellPLU(NamePLU=Tea,Price=cheap)").Code());
        }

        [Fact]
        public void J15_PrinterCommandByPost() {
            Get(Lan);
            // A receipt left open by another test would make OpenReceipt fail with
            // ReceiptAlreadyOpen, so it is closed first and that answer is ignored.
            Get("CloseReceipt()");
            Assert.Equal("0", Post("<Command Name=\"OpenReceipt\"><Args><Arg Name=\"OperNum\" Value=\"1\"/><Arg Name=\"OperPass\" Value=\"0\"/>"
                + "<Arg Name=\"OptionPrintType\" Value=\"1\"/></Args></Command>").Code());
            Post("<Command Name=\"SellPLU\"><Args><Arg Name=\"NamePLU\" Value=\"Tea\"/><Arg Name=\"Price\" Value=\"2,5\"/>"
                + "<Arg Name=\"Quantity\" Value=\"2\"/></Args></Command>");
            var info = Post("<Command Name=\"ReadCurrentReceiptInfo\"/>");
            // The expected values are: open, one sale, a total of 5.00 (2,5 × 2) and print type 1.
            Assert.Equal(new[] { "1", "1", "5.00", "1" }, info.Elements("Res").Select(r => r.Attribute("Value").Value));
            Assert.Equal("0", Get("CloseReceipt()").Code());
            // A body that is not XML gives 63.
            Assert.Equal("63", Post("not xml").Code());
        }

        [Fact]
        public void J16_PrinterCommandOverBluetooth() {
            Get("settings(com=MyPrinter,tcp=0)");
            Assert.Equal("0", Get("ReadDateTime()").Code());
            Assert.True(LinkOpen());
            var openBT = Client.OpenBT;
            try {
                Client.OpenBT = device => {
                    // This pipe has no reader left, because its client handle is disposed, so the
                    // link is broken from the start.
                    var link = new AnonymousPipeServerStream(PipeDirection.Out);
                    link.DisposeLocalCopyOfClientHandle();
                    return Tuple.Create<Stream, Stream, Func<bool>, Func<bool>, Action>(link, link, () => true, () => false, link.Dispose);
                };
                // A new com name makes the replacement opener the one used for the link.
                Get("settings(com=Unplugged,tcp=0)");
                // The broken link gives 30.
                Assert.Equal("30", Get("CloseReceipt()").Code());
            } finally {
                Client.OpenBT = openBT;
            }
        }

        [Fact]
        public void J17_PrinterErrorAnswers40() {
            Get(Lan);
            Get("CloseReceipt()");
            var err = Get("SellPLU(NamePLU=Tea,Price=1)").Element("Err");
            // STE1 0x40 means ready. The code 03 is below 0x100, so FPException marks it as the
            // printer's own error.
            Assert.Equal(new[] { "FPException", "40", "03", "03" },
                new[] { "Type", "STE1", "STE2", "FPLibErrorCode" }.Select(a => err.Attribute(a).Value));
        }

        [Fact]
        public void J18_DirectCommand() {
            Get(Lan);
            Assert.Matches(@"^\d\d-\d\d-\d\d \d\d:\d\d:\d\d$", Get("DirectCommand(Input=h)").Val("Output"));
            // [0x20] is the status command: each of its two characters is 0x40 plus flag bits,
            // three possible in the first and one in the second.
            Assert.Matches("^[@-G][@A]$", Get("DirectCommand(Input=[0x20])").Val("Output"));
        }

        [Fact]
        public void J19_RawWriteAndRead() {
            Get(Lan);
            // The write and the read are one byte each.
            Assert.Equal("0", Get("RawWrite(Bytes=CQ==)").Code());
            Assert.Equal("QA==", Get("RawRead(Count=1)").Val("Bytes"));
            // This frame is command 'h' with no data, sequence 0x20 and CS 0x20+0x68 = 0x88.
            var frame = new byte[] { 0x02, 0x20, 0x68, 0, 0, 0x88, 0x03 };
            Get("RawWrite(Bytes=" + Convert.ToBase64String(frame) + ")");
            // EndChar %03 reads up to the ETX.
            var reply = Convert.FromBase64String(Get("RawRead(EndChar=%03)").Val("Bytes"));
            Assert.Equal(new byte[] { 0x02, 0x20, 0x40, 0 }, reply.Take(4));
            // The 17 characters of the clock text plus the 8 framing bytes (STX, SEQ, STE1, STE2,
            // LENH, LENL, CS, ETX) give 25.
            Assert.Equal(17 + 8, reply.Length);
        }

        [Fact]
        public void J20_TestCommandAnswersWithoutPrinter() {
            try {
                // This loads definitions with empty startup settings and one command whose
                // Response has ACK false.
                Defs("", "<Command Name=\"SelfTest\" CmdByte=\"AB\"><Response ACK=\"false\"><Res Name=\"A\" Type=\"Text\"/><Res Name=\"B\" Type=\"Decimal\"/>"
                    + "<Res Name=\"C\" Type=\"Text\"/></Response></Command>");
                var res = Get("SelfTest()", "127.0.0.6");
                Assert.Equal(new[] { "01", "1", "namesale" }, res.Elements("Res").Select(r => r.Attribute("Value").Value));
            } finally {
                Reload();
            }
        }

        [Fact]
        public void J21_InProcessRequestAnswersAsHttp() {
            Get(Lan);
            // An in-process request must give the same text as the same request over HTTP.
            Assert.Equal(Text("settings()"), ServMgr.I.Process(new Request { Method = "GET", PathAndQuery = "/settings()" }));
            var post = "<Command Name=\"ReadStatus\"/>";
            Assert.Equal(Text("", body: post), ServMgr.I.Process(new Request { Method = "POST", Body = post }));
        }

        [Fact]
        public void J22_SecondClientTakesThePrinterOver() {
            Get(Lan);
            Get("ReadStatus()");
            Get(Lan, "127.0.0.2");
            Assert.Equal("0", Get("ReadStatus()", "127.0.0.2").Code());
            Assert.False(LinkOpen());
            Assert.True(LinkOpen("127.0.0.2"));
        }

        [Fact]
        public void J23_IdleLinksCloseOrGetPinged() {
            // These static values are kept to be restored in finally, because every later test
            // runs on the same server.
            var (timeout, interval) = (FPSettings.ReleaseCOMInactiveTimeOut, FPSettings.ReleaseCOMChecInterval);
            try {
                FPSettings.ReleaseCOMInactiveTimeOut = FPSettings.ReleaseCOMChecInterval = 1;
                // The restart lets the one-unit timeout and check interval take effect.
                Get("restart");
                Thread.Sleep(500);
                Listening();
                Get("settings(com=Idle,tcp=0)");
                Get("ReadStatus()");
                Assert.True(LinkOpen());
                // After nine seconds idle, the link has been closed.
                Thread.Sleep(9000);
                Assert.False(LinkOpen());
                // The check interval stays at 1, so the keep-alive below acts quickly.
                FPSettings.ReleaseCOMInactiveTimeOut = timeout;

                // KeepFDAlive=1 reaches ServMgr through the posted ServerStartupSettings.
                Defs("<KeepFDAlive>1</KeepFDAlive>");
                Reload();
                Get("ReadStatus()");
                Thread.Sleep(1000);
                Get("restart");
                var pings = Printer.Pings;
                for (int i = 0; i < 40 && Printer.Pings == pings; i++)
                    Thread.Sleep(1000);
                Assert.True(Printer.Pings > pings);
                Assert.True(LinkOpen());
            } finally {
                (FPSettings.ReleaseCOMInactiveTimeOut, FPSettings.ReleaseCOMChecInterval) = (timeout, interval);
                // Reload set the flag from the definitions, so it is cleared here by hand.
                ServMgr.KeepFDAlive = false;
                Get("restart");
                Thread.Sleep(500);
                Listening();
            }
        }
    }
}
