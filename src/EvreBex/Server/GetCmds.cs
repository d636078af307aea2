/*
 * Turns the path and query of an HTTP GET request into a Command XML element and answers a fixed
 * set of server-side commands itself; any other command name is handed back as that element for
 * the caller to run. Intercept unescapes the text, strips the cache-buster parameter, splits the
 * name at '(' and the arguments at ',' and '=', then switches on the lowercased name. The built-in
 * handlers read or change shared state: the calling Client's settings, the Log, the client list
 * and the ServMgr instance used for restart and exit. Settings changes are written out through
 * Client.SaveSettings whenever it is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Threading;
using System.Net;
using System.Reflection;
using System.IO;
using EvreBex.UI;
using EvreBex.Common;
using EvreBex.Utils;
using Normevio;
using Newtonsoft.Json;
using EvreBex.Lab;
using EvreBex.Common.type;

namespace EvreBex.Server
{
    internal static class GetCmds
    {
        /// <summary>
        /// Returns null for icon and png requests, a string for getcmds and api, and an XElement
        /// otherwise. Any parsing failure is rethrown as a ServException with
        /// ClientInvalidGetFormat.
        /// </summary>
        internal static object Intercept(string req_Url_PathAndQuery, Client cl)
        {
            XElement el = null;
            var req = req_Url_PathAndQuery;

            // Unescaping happens first so that an encoded "%28" becomes '(' before the split below
            // looks for it.
            req = Uri.UnescapeDataString(req);

            try
            {
                // Requests for favicons and images are answered with null and are not logged;
                // Contains(".ico") matches anywhere in the text, not only at the end.
                if (req.Contains(".ico") || req.EndsWith(".png"))
                    return null;

                if (Runtime.HasGUI()) UCAdminPanel.I.log_req(req);
                Log.Info($"{cl}{req}");

                // Every ')' and '"' is removed, so "ProgramPLU(PLUNum=4)" becomes
                // "ProgramPLU(PLUNum=4", leaving only the '(' to split on; quoted values lose
                // their quotes here.
                req = Regex.Replace(req, @"[)""]", "");
                req = req.TrimStart('/');

                // Cuts off the "_=" parameter and everything after it, e.g. "list?_=1700" becomes
                // "list"; the "> 0" test means a match at position 0 is left alone.
                if (req.IndexOf("&_=") > 0)
                    req = req.Substring(0, req.IndexOf("&_="));
                if (req.IndexOf("?_=") > 0)
                    req = req.Substring(0, req.IndexOf("?_="));

                string[] firstSplit = null;
                // Empty or blank text gives the command name "", which the switch below routes to
                // api().
                if (req == "" || req.Trim() == "")
                    firstSplit = new[] { "" };
                else
                    firstSplit = req.Split(new[] { '(' }, StringSplitOptions.RemoveEmptyEntries);

                var cmdName = firstSplit[0].Trim();
                string[] args = null;
                // Only a split into exactly two parts yields arguments; text with a second '('
                // gives three or more parts and args stays null.
                if (firstSplit.Length == 2)
                    args = firstSplit[1].Split(new[] { ',' });

                el = new XElement("Command",
                    new XAttribute("Name", cmdName),
                    args != null ? new XElement("Args",
                    args.Select((p) => {
                        // Splitting at the first '=' only lets a value contain '=', e.g. "a=b=c"
                        // gives ["a","b=c"]; an argument with no '=' has no index 1 and throws,
                        // which the catch below reports as a format error.
                        var splitted = p.Split(new[] { '=' }, 2);
                        // "?" and an empty value both mean an empty value. For settings the
                        // argument is dropped entirely (a null item adds nothing to the XElement),
                        // so settings(com=,baud=9600) changes only baud.
                        if (splitted[1] == "?" || splitted[1] == "") {
                            if (cmdName.ToLower() == "settings") return null;
                            splitted[1] = "";
                        }
                        return new XElement("Arg",
                                new XAttribute("Name", splitted[0]),
                                new XAttribute("Value", splitted[1])
                            ); } ).ToArray())
                    : null);
            }
            catch (Exception er)
            {
                throw new ServException(ErrorCode.ClientInvalidGetFormat, er,
                    "Format of get request is not valid. " + U.nl
                    + "Example:" + "http://localhost:4444/ProgramPLU(PLUNum=4,Barcode=123456)");
            }

            // The name is compared against lowercase labels, so "LIST" and "list" reach the same
            // handler.
            var cmdName_lowercase = el.GetAttributeValue2Lower("Name");

            switch (cmdName_lowercase)
            {
                case "list":
                    return list();
                case "getcmds":
                    return getcmds();
                case "clients":
                    return clients();
                case "clientremove":
                    return clientremove(el.Descendants("Arg"), cl);
                case "settings":
                    return settings(el.Descendants("Arg"), cl);
                case "finddevice":
                    return finddevice(el.Descendants("Arg"), cl);
                case "log":
                    return log(el.Descendants("Arg"), cl);
                case "restart":
                    return restart();
                case "exit":
                    return exit();
                case "exitservice":
                    return exitservice();
                case "":
                case "api":
                    return api();
                default:
                    // Unknown names are returned as the parsed element for the caller to execute.
                    if (Runtime.HasGUI())
                        UCAdminPanel.I.log_req(req + U.nl + "--->" + U.nl + el);
                    return el;
            }
        }

        /// <summary>
        /// Each argument must be named "on"; any other name throws and is wrapped as
        /// ClientArgValueWrongFormat. "log(on=0)" turns logging off, while "log(on=?)" arrives with
        /// an empty value, which is not "0", so it turns logging on.
        /// </summary>
        private static XElement log(IEnumerable<XElement> args, Client cl)
        {
            try
            {
                foreach (var arg in args)
                {
                    var val = arg.GetAttributeValue2Lower("Value");
                    var name = arg.GetAttributeValue2Lower("Name");

                    switch (name)
                    {
                        case "on":
                            Log.On = val != "0";
                            break;
                        default:
                            throw new Exception(def_log);
                    }
                }
            }
            catch (Exception er)
            {
                throw new ServException(ErrorCode.ClientArgValueWrongFormat, er, "Wrong format of command log. ");
            }

            // With arguments the call only switches logging and returns null; with none it returns
            // the whole log as a multiline XML comment.
            if (args.Any())
                return null;

            return (XElement)Log.GetAll().ToMultilineXmlComment("Log");
        }

        /// <summary>
        /// Lists the GET form of every registered device command, followed by the internal command
        /// templates; only the exit variant that fits the current mode (service or not) is
        /// included.
        /// </summary>
        private static XElement list()
        {
            XNode names = Command.All.Values.Select(cmd => cmd.GetGetRepresentation()).ToMultilineXmlComment("ZfpCommands");
            XNode internalCmds = new[] {def_finddevice, def_settings, def_api,
                    def_monkeys,def_killmonkey,def_log, def_restart,
                    Runtime.IsWinService ? def_exitservice : def_exit}
                .ToMultilineXmlComment("InternalCmds");
            return new XElement("CmdList", names, internalCmds);
        }

        /// <summary>
        /// Builds a JSON array with one entry per command that has raw XML. An entry whose XML
        /// fails to parse, or whose listed Arg or Res lacks a Name, becomes a null item in the
        /// array instead of failing the whole call.
        /// </summary>
        private static string getcmds()
        {
            var cmds = Command.All.Values
                .Where(cm => !string.IsNullOrEmpty(cm.XmlRaw))
                .Select(cmd =>
                {
                    try
                    {
                        var doc = XElement.Parse(cmd.XmlRaw);

                        string docArgs = null;
                        string docReses = null;

                        // Only arguments that carry a Type attribute other than "OptionHardcoded"
                        // are listed, one per line, as name and optional description.
                        foreach (var arg in doc.Descendants("Arg").Where(
                            f => f.Attribute("Type") != null 
                                && f.Attribute("Type").Value != "OptionHardcoded")){
                            // Concatenating onto a null string yields the appended text, so
                            // docArgs stays null only when nothing matches; that null becomes
                            // "None" below.
                            docArgs += arg.Attribute("Name").Value;
                            docArgs += (arg.Element("Desc") != null
                                ? " - " + arg.Element("Desc").Value
                                : "");
                            docArgs += U.nl;
                        }

                        foreach (var res in doc.Descendants("Res").Where(
                            f => f.Attribute("Type") != null 
                                && f.Attribute("Type").Value != "OptionHardcoded")){
                            docReses += "- " + res.Attribute("Name").Value;
                            docReses += (res.Element("Desc") != null
                                ? " - " + res.Element("Desc").Value
                                : "");
                            docReses += U.nl;
                        }

                        return new Cmdjson()
                        {
                            Name = cmd.Name,
                            Url = cmd.GetGetRepresentation(),
                            Doc = cmd.XmlRaw,
                            FpOperation = doc.Element("FPOperation") != null
                                ? doc.Element("FPOperation").Value
                                : "",
                            Args = docArgs ?? "None",
                            Reses = docReses ?? "None"
                        };
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                });

            // The Select is lazy, so the parsing above actually runs while the serializer walks
            // the sequence.
            return JsonConvert.SerializeObject(cmds);
        }

        /// <summary>
        /// Returns the embedded index page with the embedded script inlined; the replacement needs
        /// the exact tag text, and if it is absent the page comes back without the script.
        /// </summary>
        private static object api()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            using (Stream rsIndex = assembly.GetManifestResourceStream("QuaviToMobileServer.index.html"))
                using (Stream rsJs = assembly.GetManifestResourceStream("QuaviToMobileServer.js.js"))
                    using (StreamReader reader = new StreamReader(rsIndex))
                    {
                        var index = reader.ReadToEnd();
                        var js = "";

                        using (StreamReader reader2 = new StreamReader(rsJs))
                            js = reader2.ReadToEnd();

                        return index.Replace(@"<script src=""js.js""></script>", "<script>" + js + "</script>");
                    }
        }
        /// <summary>
        /// Templates shown by list(); "?" or an empty value marks an argument for the caller to
        /// fill in.
        /// </summary>
        private static string def_log = "log(on=?)";
        private static string def_api = "api()";

        private static string def_finddevice = "finddevice(usefound=1)";
        private static string def_settings = "settings(com=,baud=,tcp=,ip=,port=,password=,keepportopen=)";
        private static string def_killmonkey = @"clientremove(ip=?) " + U.nl + "clientremove(who = me|all)  ";
        private static string def_monkeys = "clients()";
        private static string def_restart = "restart()";
        private static string def_exit = "exit()";
        private static string def_exitservice = "exitservice()";

        /// <summary>
        /// Argument errors are swallowed here. The result is always the pair of an empty string and
        /// 0, and the call is logged as device not found.
        /// </summary>
        private static XElement finddevice(IEnumerable<XElement> args, Client cl)
        {
            bool usefound_computerport = false;

            try
            {
                foreach (var arg in args)
                {
                    var val = arg.GetAttributeValue("Value");
                    var name = arg.GetAttributeValue2Lower("Name");

                    switch (name)
                    {
                        case "usefound":
                            usefound_computerport = val.Trim() == "1";
                            break;
                    }
                }
            }
            catch
            {
            }

            Log.Info(cl + "Device can not be found");
            return new dt<string, int>("", 0).ToXml();
        }

        /// <summary>
        /// Changes the caller's last FPSettings object in place. Only com, baud, tcp, ip, port and
        /// password count toward changed; the keep-open flags and the two timeouts do not, and
        /// unknown names are ignored.
        /// </summary>
        private static XElement settings(IEnumerable<XElement> args, Client cl)
        {
            FPSettings fps = cl.fpSettingsLast;

            bool changed = false;
            try
            {
                foreach (var arg in args)
                {
                    var val = arg.GetAttributeValue("Value");
                    var name = arg.GetAttributeValue2Lower("Name");

                    switch (name.Trim())
                    {
                        case "com":
                            // The OR keeps changed true once any earlier argument has set it.
                            changed = changed || fps.com != val;
                            fps.com = val;
                            break;
                        case "baud":
                            changed = changed || fps._baud != val;
                            fps._baud = val;
                            break;
                        case "tcp":
                            changed = changed || fps._tcp != val;
                            fps._tcp = val;
                            break;
                        case "ip":
                            changed = changed || fps.ip != val;
                            fps.ip = val;
                            break;
                        case "port":
                            changed = changed || fps._port != val;
                            fps._port = val;
                            break;
                        case "password":
                            changed = changed || fps.password != val;
                            fps.password = val;
                            break;
                        case "keepportopen":
                            fps._keepPortOpen = val;
                            break;
                        case "timeout":
                            // The timeouts go to static fields of FP and so apply beyond this
                            // client; a non-numeric value makes int.Parse throw, which is wrapped
                            // below.
                            FP.rw_user_timeout = int.Parse(val);
                            break;
                        case "pingtimeout":
                            FP.ping_user_to = int.Parse(val);
                            break;
                        case "keepportopenalways":
                            fps._keepPortOpenAlways = val;
                            break;
                    }
                }
            }
            catch (Exception err)
            {
                throw new ServException(ErrorCode.ClientArgValueWrongFormat, err, "Wrong format of command arg. ");
            }

            // Only a call with arguments marks the settings initialized and validates them;
            // Changed is ORed so an earlier pending change is not cleared.
            if (args.Any())
            {
                fps.Initialized = true;
                fps.Validate();
                fps.Changed = fps.Changed || changed;
            }

            // Saving runs on every call, including a read-only settings() with no arguments.
            Client.SaveSettings?.Invoke();

            // Returns the derived properties (baud, keepPortOpen, tcp, port) rather than the raw
            // strings just set, with booleans as "1" or "0" and an empty ClientID shown as
            // "Localhost".
            return new XElement("settings",
                new XElement("com", fps.com),
                new XElement("baud", fps.baud),
                new XElement("keepPortOpen", fps.keepPortOpen ? "1" : "0"),
                new XElement("tcp", fps.tcp ? "1" : "0"),
                new XElement("ip", fps.ip),
                new XElement("port", fps.port),
                new XElement("password", fps.password),
                new XElement("defVer", fps.defVer),
                new XElement("servVer", fps.servVer),
                new XElement("clientID", fps.ClientID == "" ? "Localhost" : fps.ClientID));
        }

        /// <summary>
        /// ip=&lt;address&gt; shuts down the client found for that address, who=me shuts down the
        /// sender and who=all shuts down every other client. Always returns null.
        /// </summary>
        private static XElement clientremove(IEnumerable<XElement> args, Client sender)
        {
            try
            {
                foreach (var arg in args)
                {
                    string val = arg.GetAttributeValue2Lower("Value").Trim();
                    string name = arg.GetAttributeValue2Lower("Name").Trim();

                    switch (name)
                    {
                        case "ip":
                            try
                            {
                                // Validates the address format only; the parsed value is not used,
                                // and the lookup below uses the lowercased, trimmed text.
                                IPAddress.Parse(val);
                            }
                            catch (Exception err1)
                            {
                                throw new ServException(ErrorCode.ClientArgValueWrongFormat, err1, "Wrong ip format");
                            }

                            var removeCl = Client.Find(val.Trim());
                            
                            if (removeCl != null)
                            {
                            
                                Log.Info(sender + " removed  " + removeCl);
                            
                                removeCl.ShutDown();
                            }
                            else
                            {
                                Log.Info("Client to be removed (" + val + ") not found");
                            }
                            // Moves on to the next argument; here it acts the same as break.
                            continue;

                        case "who":
                            if (val == "me")
                            {
                                // The sender is shut down before the log line is written, so the
                                // log still names it after removal.
                                sender.ShutDown();
                                Log.Info(sender + " removed himself.");
                            }
                            if(val == "all")
                            {
                                Log.Info(sender + " removed all.");

                                sender.ShutDownAllExceptMe();
                            }
                            break;
                    }
                }
            }
            catch (ServException)
            {
                throw; // keeps stack trace
            }
            catch (Exception er)
            {
                throw new ServException(ErrorCode.ClientArgValueWrongFormat, er, "Wrong format of command arg. ");
            }
            return null;
        }

        /// <summary>
        /// Returns one Client element per connected client with its text form, last use time, last
        /// settings and whether it has a port.
        /// </summary>
        private static XElement clients()
        {
            XElement result = new XElement("Tree", Client.All.Select(
                    c => new dg<string, DateTime, FPSettings, bool>(
                            c.ToString(),
                            c.fpLastTimeUsed,
                            c.fpSettingsLast,
                            c.HasPort())
                        .ToXml("Client")));
            return result;
        }

        /// <summary>
        /// Restarting is refused in service mode; otherwise ServMgr restarts the server and null is
        /// returned.
        /// </summary>
        private static XElement restart() {
            if(Runtime.IsWinService) throw new ServException(ErrorCode.ServInvalidInstruction, "not valid in service mode");
            ServMgr.I.Restart();
            return null;
        }
        /// <summary>
        /// exit() and exitservice() are each allowed only in their own mode, and each error message
        /// names the other command.
        /// </summary>
        private static XElement exit() {
            if(Runtime.IsWinService) {
              throw new ServException(ErrorCode.ServInvalidInstruction, "use exitservice() to exit");
            }
            _exit();
            return null;
        }
        private static XElement exitservice() {
            if(!Runtime.IsWinService) throw new ServException(ErrorCode.ServInvalidInstruction, "use exit() to exit");
            _exit();
            return null;
        }
        /// <summary>
        /// The exit runs on a pool thread after 200 ms, so the calling handler returns null at once
        /// instead of waiting on the shutdown.
        /// </summary>
        private static void _exit() {
            ThreadPool.QueueUserWorkItem((object a) => {Thread.Sleep(200); ServMgr.I.Exit();} );
        }

        /// <summary>
        /// Shape of each getcmds() entry; the property names become the JSON keys.
        /// </summary>
        [System.Reflection.Obfuscation(Feature = "renaming",ApplyToMembers = true)]
        public class Cmdjson {
            public string Name {get; set;}
            public string Url {get; set;}
            public string Doc {get; set;}
            public string FpOperation {get; set;}
            public string Args {get; set;}
            public string Reses {get; set;}
        }
    }
}
