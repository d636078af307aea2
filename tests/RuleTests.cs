using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using EvreBex.Common;
using EvreBex.Common.type;
using EvreBex.Lab;
using EvreBex.Server;
using EvreBex.Utils;
using Xunit;
using static Tests.Server;

namespace Tests {
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests : IDisposable {
        public RuleTests() {
            Up();
        }

        public void Dispose() {
            // This is reset before Reload so that a test which set it cannot change the print type
            // that later OpenReceipt strings carry.
            ServMgr.OverridePostponedPrinting = false;
            Reload();
        }

        /// <summary>
        /// A fresh Guid time stamp goes into every call, so ParseAndReplaceAll rebuilds the table
        /// instead of keeping the previous set.
        /// </summary>
        static void Load(params string[] commands) =>
            Command.ParseAndReplaceAll(XElement.Parse("<Defs><ServerStartupSettings><GenerationTimeStamp>" + Guid.NewGuid()
                + "</GenerationTimeStamp></ServerStartupSettings>" + string.Concat(commands) + "</Defs>"));

        /// <summary>
        /// Pairs are read as name, value, name, value; with an odd count the last name is dropped,
        /// e.g. 3 strings give one Arg.
        /// </summary>
        static Command With(string name, params string[] nameValues) =>
            Command.ClientXml2CmdWithVals(new XElement("Command", new XAttribute("Name", name), new XElement("Args",
                Enumerable.Range(0, nameValues.Length / 2).Select(i =>
                    new XElement("Arg", new XAttribute("Name", nameValues[2 * i]), new XAttribute("Value", nameValues[2 * i + 1]))))));

        /// <summary>
        /// Assert.Throws fails the test unless exactly a ServException is thrown, and it hands that
        /// exception back so its code can be compared.
        /// </summary>
        static ErrorCode Code(Action action) => Assert.Throws<ServException>(action).ErrCode;

        /// <summary>
        /// Each element from FillResponse carries its decoded value in a Value attribute, returned
        /// here in definition order.
        /// </summary>
        static string[] Values(Command cmd, string reply) => cmd.FillResponse(reply).Select(r => (string) r.Attribute("Value")).ToArray();

        [Fact]
        public void GetCmdStringBuildsEveryArgumentType() {
            // The expected string is traced per argument: Lead has no value and is not compulsory,
            // so it is left out. Hard adds H with no separator. Txt turns [0x42] into B and pads
            // to MaxLen 5. Dec writes "1,5" as 1.5. Fmt and Fmt2 apply their Format, keeping the
            // trailing "!". Flg 65 becomes A. Dt is read day first and written yyMMdd. Absent is
            // left out, and Present is written after its marker "*".
            Load("<Command Name=\"T\" CmdByte=\"7B\"><Args><Arg Name=\"Lead\" Type=\"Text\"><Meta Compulsory=\"false\"/></Arg>"
                + "<Arg Name=\"Hard\" Type=\"OptionHardcoded\" Value=\"H\"><Meta Compulsory=\"true\" NoSemiColumnSeparatorAfterIt=\"true\"/></Arg>"
                + "<Arg Name=\"Txt\" Type=\"Text\" MaxLen=\"5\"/><Arg Name=\"Dec\" Type=\"Decimal\"/><Arg Name=\"D80\" Type=\"Decimal_plus_80h\"/>"
                + "<Arg Name=\"Fmt\" Type=\"Decimal_with_format\" Format=\"0.00\"/><Arg Name=\"Fmt2\" Type=\"Decimal_with_format\" Format=\"0.00!\"/>"
                + "<Arg Name=\"Opt\" Type=\"Option\"/><Arg Name=\"Flg\" Type=\"Flags\"/><Arg Name=\"Dt\" Type=\"DateTime\" Format=\"yyMMdd\"/>"
                + "<Arg Name=\"Absent\" Type=\"Text\"><Meta ValIndicatingPresence=\"#\"/></Arg>"
                + "<Arg Name=\"Present\" Type=\"Decimal\"><Meta ValIndicatingPresence=\"*\"/></Arg></Args></Command>");
            var cmd = With("T", "Txt", "a[0x42]", "Dec", "1,5", "D80", "5", "Fmt", "3", "Fmt2", "3", "Opt", "2", "Flg", "65",
                "Dt", "01-02-2025 10:20:30", "Present", "2");
            Assert.Equal("{{HaB   ;1.5;\u2026;3.00;3.00!;2;A;250201*2", cmd.GetCmdString());
        }

        [Fact]
        public void GetCmdStringOverridesPrintTypeWithPostponedFor0x30() {
            var open = new[] { "OperNum", "1", "OperPass", "0", "OptionPrintType", "0" };
            // OperNum 1 is written as 01 and OperPass as 0 padded to six characters; only the last
            // field, the print type, changes once the override is on.
            Assert.Equal("01;0     ;0", With("OpenReceipt", open).GetCmdString());
            ServMgr.OverridePostponedPrinting = true;
            Assert.Equal("01;0     ;1", With("OpenReceipt", open).GetCmdString());
        }

        [Fact]
        public void GetCmdStringOfServerSideCommandsAndInvalidValues() {
            // DirectCommand input is passed on with braces doubled and [0x41] turned into A,
            // RawWrite returns its Base64 text as given, and RawRead yields a fixed marker.
            Assert.Equal("{{a}}A", With("DirectCommand", "Input", "{a}[0x41]").GetCmdString());
            Assert.Equal("CQ==", With("RawWrite", "Bytes", "CQ==").GetCmdString());
            Assert.Equal("ReadRaw", With("RawRead", "Count", "1").GetCmdString());
            // A Price that is not a number makes building the string fail with ServCreateCmdString
            // rather than writing the text.
            Assert.Equal(ErrorCode.ServCreateCmdString, Code(() => With("SellPLU", "NamePLU", "a", "Price", "abc").GetCmdString()));
        }

        [Fact]
        public void FillResponseConvertsEveryResultType() {
            Load("<Command Name=\"R\" CmdByte=\"60\"><Response ACK=\"false\"><Res Name=\"Txt\" Type=\"Text\"/><Res Name=\"Dec\" Type=\"Decimal\"/>"
                + "<Res Name=\"D80\" Type=\"Decimal_plus_80h\"/><Res Name=\"Flg\" Type=\"Flags\"/><Res Name=\"Dt\" Type=\"DateTime\" Format=\"dd-MM-yy HH:mm\"/>"
                + "<Res Name=\"Zero\" Type=\"DateTime\" Format=\"dd-MM-yy HH:mm\"/><Res Name=\"Opt\" Type=\"Option\"/></Response></Command>");
            Assert.Equal(new[] { "ab", "12.50", "5", "65", "31-12-2025 10:20:00", "01-01-0001 00:00:00", "1" },
                Values(Command.All["r"], "ab;12.50 EUR;\u2026;A;31.12.25 10:20;00-00-00 00:00;1;"));
            // Reload restores the bundled ReadStatus that the test's own Load replaced.
            Reload();
            Assert.Equal(new[] { "1", "0", "0", "0" }, Values(Command.All["readstatus"], "A@;x"));
        }

        [Fact]
        public void FillResponseOfOtherReplyLengths() {
            Load("<Command Name=\"R\" CmdByte=\"60\"><Response ACK=\"false\"><Res Name=\"A\" Type=\"Text\"/><Res Name=\"B\" Type=\"Decimal\"/></Response></Command>",
                "<Command Name=\"O\" CmdByte=\"61\"><Response ACK=\"false\"><Res Name=\"A\" Type=\"Text\"/><Res Name=\"B\" Type=\"Decimal\"/>"
                + "<ResFormatRaw>&lt;A&gt; {&lt;;&gt; &lt;B&gt;}</ResFormatRaw></Response></Command>");
            var r = Command.All["r"];
            // A one-field reply is still decoded into the first result. Extra fields, as in
            // "a;1;2", are ignored, but a reply with too few fields is a
            // ServMismatchBetweenDefinitionAndFPResult.
            Assert.Equal("@", Values(r, "@")[0]);
            Assert.Equal(new[] { "a", "1" }, Values(r, "a;1;2"));
            Assert.Equal(ErrorCode.ServMismatchBetweenDefinitionAndFPResult, Code(() => r.FillResponse("a")));
            // With ResFormatRaw, the part in braces is optional, so the missing B decodes as 0
            // instead of raising the mismatch.
            Assert.Equal(new[] { "a", "0" }, Values(Command.All["o"], "a"));
        }

        [Fact]
        public void ClientXmlErrors() {
            // The error codes separate a Command element with no Name, an unknown command, an
            // unknown argument, and a compulsory argument left out.
            Assert.Equal(ErrorCode.ClientAttrDefMissing, Code(() => Command.ClientXml2CmdWithVals(new XElement("Command"))));
            Assert.Equal(ErrorCode.ServDefMissing, Code(() => With("Nope")));
            Assert.Equal(ErrorCode.ServArgDefMissing, Code(() => With("SellPLU", "Nope", "1")));
            Assert.Equal(ErrorCode.ClientArgDefMissing, Code(() => With("SellPLU")));
        }

        [Fact]
        public void ToCommandReadsHexByteMetaOptionsAndFormats() {
            Load("<Command Name=\"X\" CmdByte=\"2B\"><Args><Arg Name=\"A\" Type=\"Option\"><Options><Option Name=\"One\" Value=\"1\"/></Options>"
                + "<Meta Compulsory=\"false\" ValIndicatingPresence=\"$\" NoSemiColumnSeparatorAfterIt=\"true\"/></Arg>"
                + "<Arg Name=\"D\" Type=\"Decimal\" Format=\"0.0\"/><Arg Name=\"F\" Type=\"Decimal_with_format\" Format=\"0.0\"/></Args></Command>");
            var x = Command.All["x"];
            // CmdByte is read as hex text, so "2B" gives 0x2B.
            Assert.Equal(0x2B, x.CmdByte);
            var (a, d, f) = (x.Args[0], x.Args[1], x.Args[2]);
            Assert.Equal((false, "$", true), (a.Compulsory, a.ValIndicatingPresence, a.NoSemiColumnSeparatorAfterIt));
            Assert.Equal("One=1", string.Join(",", a.Choices.Select(c => c.Item1 + "=" + c.Item2)));
            // Compulsory defaults to true when no Meta is given, and Format is kept as
            // DecimalFormat only for Decimal_with_format, not for plain Decimal.
            Assert.Equal((true, null, "0.0"), (d.Compulsory, d.DecimalFormat, f.DecimalFormat));
        }

        [Fact]
        public void ParseAndReplaceAllKeepsOrRebuilds() {
            var stamp = "<Defs><ServerStartupSettings><GenerationTimeStamp>" + Guid.NewGuid() + "</GenerationTimeStamp></ServerStartupSettings>";
            Command.ParseAndReplaceAll(XElement.Parse(stamp + "<Command Name=\"A\" CmdByte=\"20\"/></Defs>"));
            // The second load has a new stamp compared with the first, so A is dropped. B is
            // absent too, because its CmdByte is not hex, leaving only c.
            Command.ParseAndReplaceAll(XElement.Parse(stamp + "<Command Name=\"B\" CmdByte=\"ZZ\"/><Command Name=\"C\" CmdByte=\"21\"/></Defs>"));
            Assert.Equal(new[] { "c" }, Command.All.Keys);
            // Without a GenerationTimeStamp the Defs are not applied, and c stays the only
            // command.
            Command.ParseAndReplaceAll(XElement.Parse("<Defs><ServerStartupSettings/><Command Name=\"D\" CmdByte=\"22\"/></Defs>"));
            Assert.Equal(new[] { "c" }, Command.All.Keys);
        }

        [Fact]
        public void InterceptParsesGetRequests() {
            var cl = Client.Get(null, new Request());
            // A ? value and an empty value both come out empty, spaces inside a value are kept,
            // and the trailing &_= query part is ignored.
            var cmd = (XElement) GetCmds.Intercept("/SellPLU(NamePLU=a b,Price=?,Quantity=)&_=123", cl);
            Assert.Equal("SellPLU", cmd.Attribute("Name").Value);
            Assert.Equal(new[] { "NamePLU=a b", "Price=", "Quantity=" }, cmd.Descendants("Arg").Select(a => a.Attribute("Name").Value + "=" + a.Attribute("Value").Value));
            Assert.Null(((XElement) GetCmds.Intercept("/ReadStatus?_=99", cl)).Element("Args"));
            // An empty ip in a later settings request keeps the address the first request stored
            // for this client.
            GetCmds.Intercept("/settings(tcp=1,ip=127.0.0.9,port=8000)", cl);
            Assert.Equal("127.0.0.9", ((XElement) GetCmds.Intercept("/settings(ip=,port=8000)", cl)).Element("ip").Value);
            // An argument without "=" is rejected as ClientInvalidGetFormat.
            Assert.Equal(ErrorCode.ClientInvalidGetFormat, Code(() => GetCmds.Intercept("/ReadStatus(x)", cl)));
        }

        [Fact]
        public void ValidateSettings() {
            // A _tcp that is not a number and an IP octet of 256 are both TCP setting errors,
            // while a default instance with no com port fails as a serial setting error.
            Assert.Equal(ErrorCode.ServWrongTcpConnSettings, Code(() => new FPSettings { _tcp = "x" }.Validate()));
            Assert.Equal(ErrorCode.ServWrongTcpConnSettings, Code(() => new FPSettings { _tcp = "1", ip = "1.2.3.256" }.Validate()));
            Assert.Equal(ErrorCode.ServWrongSerialPortConnSettings, Code(() => new FPSettings().Validate()));
            var s = new FPSettings { com = "BT", _keepPortOpen = "x", _test = "1", _keepPortOpenAlways = "1" };
            s.Validate();
            // The test expects all four flags to end up true after validation, including
            // keepPortOpen given as "x".
            Assert.Equal((true, true, true, true), (s.Valid, s.keepPortOpen, s.test, s.keepPortOpenAlways));
        }

        [Fact]
        public void SameSettingsMeanSamePrinter() {
            // Each source address is its own client, so the two settings are stored apart and then
            // compared.
            bool same(string first, string second) {
                Get("settings(" + first + ")", "127.0.0.7");
                Get("settings(" + second + ")", "127.0.0.8");
                return Client.Find("127.0.0.7").HasTheSameFpSettingsAs(Client.Find("127.0.0.8"));
            }
            Assert.True(same("tcp=1,ip=127.0.0.1,port=8000", "tcp=1,ip=127.0.0.1,port=8000"));
            Assert.False(same("tcp=1,ip=127.0.0.1,port=8000", "tcp=1,ip=127.0.0.1,port=8001"));
            // The com port names differ only in case and still count as the same printer.
            Assert.True(same("tcp=0,com=Dev", "tcp=0,com=DEV"));
            Assert.False(same("tcp=1,ip=127.0.0.1,port=8000", "tcp=0,com=Dev"));
        }

        [Fact]
        public void ServExceptionMessageJoinsInnerAndOwn() {
            // The inner message and the own message are joined with CRLF, and with neither given
            // the message is empty.
            Assert.Equal("in\r\nown", new ServException(ErrorCode.ServUndefined, new Exception("in"), "own").Message);
            Assert.Equal("own", new ServException(ErrorCode.ServUndefined, "own").Message);
            Assert.Equal("", new ServException(ErrorCode.ServUndefined, null, null).Message);
        }

        [Fact]
        public void ExtHelpers() {
            // fix_len pads with spaces up to the length and cuts text that is longer.
            Assert.Equal(("abc  ", "abc"), ("abc".fix_len(5), "abcdef".fix_len(3)));
            Assert.True("12,5".TryParseDec(out var dec));
            Assert.Equal(12.5m, dec);
            // ToXml writes Item2 before Item1, writes array items as NameChild elements, and nests
            // inner tuples the same way.
            Assert.Equal("<x><Item2><Item2><Item2Child>2</Item2Child><Item2Child>3</Item2Child></Item2><Item1>1</Item1></Item2><Item1>a</Item1></x>",
                new dt<string, dt<int, int[]>>("a", new dt<int, int[]>(1, new[] { 2, 3 })).ToXml("x").ToString(SaveOptions.DisableFormatting));
            // A null inner tuple is left out, a null array item becomes an empty element, an enum
            // is written by its name, and the root defaults to object.
            Assert.Equal("<object><Item1>a</Item1></object>", new dt<string, dt<int, int>>("a", null).ToXml().ToString(SaveOptions.DisableFormatting));
            Assert.Equal("<object><Item2>1</Item2><Item1><Item1Child>a</Item1Child><Item1Child /></Item1></object>",
                new dt<string[], int>(new[] { "a", null }, 1).ToXml().ToString(SaveOptions.DisableFormatting));
            Assert.Equal("<object><Item2>1</Item2><Item1>ServDefMissing</Item1></object>",
                new dt<ErrorCode, int>(ErrorCode.ServDefMissing, 1).ToXml().ToString(SaveOptions.DisableFormatting));
            // Starting and then stopping the listener gives a loopback port with nothing
            // listening, so the timed Connect returns false instead of throwing.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            closed.Stop();
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                Assert.False(s.Connect("127.0.0.1", ((IPEndPoint) closed.LocalEndpoint).Port, 2000));
            // A control character, a byte order mark and a lone surrogate are all removed.
            Assert.Equal("abc", "a\u0001b\uFEFFc\uD800".RemoveInvalidXMLChars());
        }
    }
}
