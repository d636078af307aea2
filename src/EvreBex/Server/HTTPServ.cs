/*
 * Runs an HttpListener on a fixed prefix and turns each request into a device command whose result
 * is sent back as XML, or as HTML for some GET queries. Start opens the listener and queues an
 * accept loop on the thread pool. The loop hands every context to process, which shares its
 * parsing, dispatch and reply logic with dll_process; dll_process takes a Request object and
 * returns the reply text instead of writing it. Both routes send commands through fp_cmd, which
 * serialises port access per client through Sync_port_access. A timer started with the listener
 * either closes idle non-TCP ports or pings idle ports, depending on ServMgr.KeepFDAlive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

using Normevio;

using EvreBex.Common;
using EvreBex.UI;
using EvreBex.Utils;
using EvreBex.Lab;

namespace EvreBex.Server
{
    /// <summary>
    /// Owns one listener and one housekeeping timer; Start must run before IsListening or Stop
    /// report anything useful.
    /// </summary>
    class HTTPServ
    {

        /// <summary>
        /// Created in start, so it stays null until Start has been called at least once.
        /// </summary>
        HttpListener listener = null;
        System.Net.Sockets.Socket socket = null;

        /// <summary>
        /// The "+" host makes HttpListener accept any host name on port 4444; the field is static
        /// and internal so that the same prefix string can be passed to Netsh.AddAddress.
        /// </summary>
        internal static string prefix = "http://+:4444/";
        /// <summary>
        /// Only one of these two timers is created by start, chosen by ServMgr.KeepFDAlive; the
        /// other stays null.
        /// </summary>
        Timer timer_lazy_client = null;
        Timer timer_keep_fd_alive = null;

        /// <summary>
        /// Returns false before Start has created the listener, instead of throwing.
        /// </summary>
        internal bool IsListening()
        {
            return listener != null && listener.IsListening;
        }

        /// <summary>
        /// Each step has its own try so that a failure in one does not skip the rest; in
        /// particular, disposing the timer that start never created throws on null and is
        /// swallowed.
        /// </summary>
        internal void Stop()
        {
            Log.Info("Stopping:");
            try
            {
                // Stop is only called when the listener still reports that it is listening; Close
                // below runs in either case.
                if (listener.IsListening)
                    listener.Stop();
            }
            catch (Exception e) { if (System.Diagnostics.Debugger.IsAttached) Console.WriteLine(e.Message); }

            try { listener.Close(); }
            catch (Exception e) { if (System.Diagnostics.Debugger.IsAttached) Console.WriteLine(e.Message); }
            try
            {
                timer_lazy_client.Dispose();
            }
            catch { }
            try
            {
                timer_keep_fd_alive.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Adding the prefix and calling Start may throw HttpListenerException, which Start
        /// inspects by error code.
        /// </summary>
        private void start()
        {

            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();

            // Exactly one maintenance timer is started here, so the port policy is fixed for the
            // lifetime of this listener.
            if (ServMgr.KeepFDAlive)
                start_keep_all_clientsFD_connected();
            else
                start_lazy_client_port_check();
        }

        /// <summary>
        /// Returns true only when start succeeded, either at once or after the prefix was
        /// registered for error code 5; other failures are logged and reported as false.
        /// </summary>
        internal bool Start()
        {
            bool started = false;
            string STR_app = "Server " + U.VerStr;
            try
            {
                start();
                started = true;
            }
            catch (HttpListenerException he)
            {
                // For this error code the prefix is registered with Netsh.AddAddress and start is
                // tried once more; if either step throws, the start counts as failed.
                if (he.ErrorCode == 5) //registering
                {
                    try
                    {
                        Netsh.AddAddress(prefix);//throws
                        start();
                        started = true;
                    }
                    catch (Exception rge)
                    {
                        Log.Err("Registering failed for " + STR_app + " :" + rge.Message);
                        Log.Err("FAILED to start " + STR_app);
                    }
                }
                else if (he.ErrorCode == 183)
                {
                    // For error code 183 the code checks whether another instance is already
                    // running as a Windows service, and logs a warning with that process's log URL
                    // instead of an error.
                    if (Runtime.IsOtherLABInstRunningAsAWinService())
                    {
                        Log.Info("LOG from SERVICE process: http://localhost:" + ServMgr.I.port + "/log");
                        Log.Warn("QuaviToServer is already RUNNING as a SERVICE on the same port.");
                    }
                    else
                    {
                        Log.Err("FAILED to start " + STR_app + " HLE.ErrCode=" + he.ErrorCode + " :" + he.Message);
                    }
                }
                else
                {
                    Log.Err("FAILED to start " + STR_app + " HLE.ErrCode=" + he.ErrorCode + " :" + he.Message);
                }
            }
            catch (Exception e)
            {
                Log.Err("FAILED to start " + STR_app + " :" + e.Message);
            }
            if (started)
                Log.Info(STR_app + " listening on: " + prefix);

            // The accept loop runs on a pool thread so that Start can return at once; it is queued
            // whether or not the start succeeded.
            System.Threading.ThreadPool.QueueUserWorkItem((o) =>
            {
                // The loop ends once the listener stops listening; if GetContext throws while the
                // listener is still listening, the error is logged and the loop tries again.
                while (listener.IsListening)
                {
                    try
                    {
                        // GetContext blocks until a request arrives; each context is then queued
                        // to process on its own pool thread, so slow device commands do not hold
                        // up accepting further requests.
                        ThreadPool.QueueUserWorkItem(new WaitCallback(process), listener.GetContext());
                    }
                    catch (Exception e)
                    {
                        Log.Info("Stopped:" + e.Message);
                    }
                    
                }
            });
            return started;
        }

        /// <summary>
        /// Offers an asynchronous accept: it starts BeginGetContext with getContext as the callback
        /// and blocks the calling thread until that single accept completes.
        /// </summary>
        private void waitForContext(object state)
        {
            try
            {
                // The listener is passed as AsyncState so that getContext can call EndGetContext
                // on the same instance.
                IAsyncResult result = listener.BeginGetContext(new AsyncCallback(getContext), listener);

                result.AsyncWaitHandle.WaitOne();
            }
            catch (Exception e)
            {
                Log.Info("Stopped:" + e.Message);
            }
        }

        /// <summary>
        /// Completes the accept begun in waitForContext and handles the request inline; an
        /// ObjectDisposedException, which comes up once the listener has been closed, is only
        /// logged.
        /// </summary>
        private void getContext(IAsyncResult result)
        {
            HttpListener listener = (HttpListener)result.AsyncState;
            try
            {
                HttpListenerContext context = listener.EndGetContext(result);
                process(context);
            }
            catch (System.ObjectDisposedException e)
            {
                Log.Info("Stopped :" + e.Message);
            }
        }

        /// <summary>
        /// Static, so the count shown in the "Cmd. num" log lines is shared by all instances and
        /// counts every command that has been prepared.
        /// </summary>
        static int cmd_count = 0;

        /// <summary>
        /// A fixed &lt;Status&gt;OK&lt;/Status&gt; reply used for Defs uploads and for commands
        /// whose ResACK is set.
        /// </summary>
        XElement res_ok = new XElement("Status", "OK");
        /// <summary>
        /// Does the same work as process for a request that has no HttpListener context, and
        /// returns the reply text. Because resp is null, writeOutStr hands the built string back
        /// instead of writing it. Unlike process, a Defs upload here does not invoke
        /// Client.SaveXmlDefs.
        /// </summary>
        internal string dll_process(Request req)
        {
            try
            {
                // Only non-GET requests, which carry commands or definitions, wait for booting to
                // finish; GET requests go ahead at once.
                if (ServMgr.ServerIsBooting && req.Method != "GET")
                    wait_booting();

                // The client is looked up from the Request object; process passes the listener
                // request instead, and Client.Get takes whichever argument is not null.
                var cl = Client.Get(null, req);
                XElement x = null;
                if (req.Method == "GET")
                {
                    // GetCmds.Intercept can return a string, which is sent back as it is, or an
                    // XElement; only an element named Command goes on to execution.
                    var im = GetCmds.Intercept(req.PathAndQuery, cl);
                    if (im is string)
                        return (string)im;
                    x = im as XElement;
                    // A null element is covered here as well and comes back as an empty <Res
                    // Code="0"/>, because LINQ to XML ignores null content.
                    if (x==null ||  x.Name != "Command")
                        return writeOutXml(null, null, x);
                }
                else 
                {
                    // A body that is not valid XML surfaces as a ServException with
                    // ClientInvalidPostFormat and is answered by the first catch below.
                    x = readInXml(null, req);//throws
                    // A posted <Defs> document replaces all command definitions and records
                    // U.VerDefs as this client's definition version, so no command is run.
                    if (x.Name == "Defs")
                    {
                        Command.ParseAndReplaceAll(x);
                        cl.fpSettingsLast.defVer = U.VerDefs;
                        return writeOutXml(null, null, res_ok);
                    }
                }
                // From here on GET and POST share one path: the Command element is turned into a
                // command with its argument values.
                var cmd = Command.ClientXml2CmdWithVals(x);
                if (Runtime.HasGUI())
                    UCAdminPanel.I.log_full_req(cmd.XmlRaw);
                // This can block while other commands for the same client or device finish, and
                // may disconnect another client of that device; see fp_cmd.
                string cmdRes = fp_cmd(cmd, cl);
                // When ResACK is set, the device result is not sent back and only OK is returned;
                // otherwise FillResponse turns the result string into response XML.
                if (!cmd.ResACK)
                {
                    var xres = cmd.FillResponse(cmdRes);
                    return writeOutXml(null, null, xres);
                }
                else
                {
                    return writeOutXml(null, null, res_ok);
                }
                //end:if we are here -everything is ok
            }

            catch (ServException exS)
            {
                // A ServException keeps its own error code in the reply. If even building the
                // reply fails, the plain error text is returned so that the caller still gets a
                // string.
                try
                {
                    return writeOutXml(null, exS, (XElement)null);
                }
                catch (Exception e)
                {
                    Log.Err("Can not send response !!! " + e.Message);
                    return "Can not send response !!! " + e.Message;
                }
            }
            catch (Exception e)
            {
                try
                {
                    // Any other exception is wrapped as ServUndefined, and the reply includes the
                    // failing line from ErrLine in a Stacktrace element.
                    ServException exS = new ServException(ErrorCode.ServUndefined, e, "Internal error");
                    return writeOutXml(null, exS, new XElement("Stacktrace", e.ErrLine()));
                }
                catch (Exception e2)
                {
                    Log.Err("Can not send response !!! " + e2.Message);
                    return "Can not send response !!! " + e2.Message;
                }
            }

        }

        /// <summary>
        /// Runs on a pool thread for each accepted context and always closes the response in
        /// finally, whichever path writes the reply.
        /// </summary>
        private void process(Object o)
        {
            HttpListenerContext listenerCtx = o as HttpListenerContext;
            HttpListenerRequest req = listenerCtx.Request;
            HttpListenerResponse resp = listenerCtx.Response;
            // Requests for .ico paths do not clear the admin panel's last request view, so a
            // browser's favicon fetch does not wipe the request being inspected.
            if (!req.Url.LocalPath.Contains(".ico") )
            if (Runtime.HasGUI())
                    UCAdminPanel.I.log_clear_last_req();
            try
            {
                // Waits at most about 2.4 seconds, then carries on even if booting has not
                // finished.
                if (ServMgr.ServerIsBooting && req.HttpMethod != "GET")
                    wait_booting();
                var cl = Client.Get(req, null);
                XElement x = null;
                if (req.HttpMethod == "GET")
                {
                    var im = GetCmds.Intercept(req.Url.PathAndQuery, cl);
                    // A null result from Intercept is answered with an empty <Res Code="0"/>, and
                    // a string result is sent as text/html.
                    if (im == null)
                    {
                        writeOutXml(resp, null, (XElement)null);
                        return;
                    }
                    else if (im is string)
                    {
                        writeOutStr(resp, (string)im, "text/html");
                        return;
                    }
                    else 
                    {
                        x = im as XElement;
                        // Non-command elements from GET, such as status data, are wrapped in <Res>
                        // and returned without touching the device.
                        if (x==null ||  x.Name != "Command")
                        {
                            writeOutXml(resp, null, x);
                            return;
                        }
                    }
                }
                else 
                {
                    x = readInXml(req, null);//throws
                    if (x.Name == "Defs")
                    {
                        Command.ParseAndReplaceAll(x);
                        cl.fpSettingsLast.defVer = U.VerDefs;
                        // Unlike dll_process, this path also passes the raw definitions to the
                        // optional SaveXmlDefs callback, after the parse has succeeded.
                        Client.SaveXmlDefs?.Invoke(x.ToString());
                        writeOutXml(resp, null, res_ok);
                        return;
                    }
                }
                // Parse errors in the command XML throw and are answered by the catch blocks below
                // with a <Res> carrying a non-zero Code.
                var cmd = Command.ClientXml2CmdWithVals(x);
                if (Runtime.HasGUI())
                    UCAdminPanel.I.log_full_req(cmd.XmlRaw);
                string cmdRes = fp_cmd(cmd, cl);
                // The else branch, without braces, holds only the single writeOutXml call that
                // sends OK.
                if (!cmd.ResACK)
                {
                    var xres = cmd.FillResponse(cmdRes);
                    writeOutXml(resp, null, xres);
                }
                else
                writeOutXml(resp, null, res_ok);
                //end:if we are here -everything is ok

            }
           
            catch (ServException exS)
            {
                try
                {
                    writeOutXml(resp, exS, (XElement)null);
                }
                catch (Exception e)
                {
                    Log.Err("Can not send response !!! " + e.Message);
                }
                return;
            }
            catch (Exception e)
            {
                try
                {
                    ServException exS = new ServException(ErrorCode.ServUndefined, e, "Internal error");
                    writeOutXml(resp, exS, new XElement("Stacktrace", e.ErrLine()));
                }
                catch (Exception e2)
                {
                    Log.Err("Can not send response !!! " + e2.Message);
                }


            }
            finally
            {
                try
                {

                    // Closing in finally releases the connection even when writing the reply
                    // failed; errors from Close are ignored.
                    resp.Close();

                }
                catch { }
            }
        }

        /// <summary>
        /// Polls ServMgr.ServerIsBooting 60 times at 40 ms, so the wait is capped at 60 × 40 = 2400
        /// ms and returns early when loading finishes.
        /// </summary>
        private static void wait_booting()
        {
            Log.Warn("Cmd awaits defs and settings loading at " + U.Now() + "...");
            for (int i = 0; i < 60; i++)
            {
                System.Threading.Thread.Sleep(40);
                if (!ServMgr.ServerIsBooting)
                {
                    Log.Info("Loading COMPLETE ");
                    break;
                }
            }
        }

        /// <summary>
        /// Exactly one source is used: the listener request body when n_dreq is null, otherwise
        /// n_dreq.Body. Any read or parse failure becomes a ServException with
        /// ClientInvalidPostFormat.
        /// </summary>
        private XElement readInXml(HttpListenerRequest req, Request n_dreq)
        {
            try
            {
                string str_inDoc;
                if (n_dreq == null)
                    str_inDoc = new StreamReader(req.InputStream).ReadToEnd();
                else
                    str_inDoc = n_dreq.Body;
                if (Runtime.HasGUI())
                    UCAdminPanel.I.log_req(str_inDoc);
                // LoadOptions.None drops insignificant whitespace, so the element tree has no
                // whitespace-only text nodes.
                return XElement.Parse(str_inDoc, LoadOptions.None);
            }
            catch (Exception e)
            {
                throw new ServException(ErrorCode.ClientInvalidPostFormat, e, "Content of post body must be valid xml. ");
            }
        }

        /// <summary>
        /// With a null resp, as in dll_process, it only returns s. Otherwise it writes s as UTF-8
        /// with status 200 and returns "?", which callers of the listener path ignore.
        /// </summary>
        string writeOutStr(HttpListenerResponse resp, string s, string contentType)
        {
            // This early return is what lets the same reply builders serve both the listener route
            // and the dll_process route.
            if (resp == null)
                return s;
           
            resp.Headers.Add("Access-Control-Allow-Origin", "*");
            // ContentLength64 is set from the UTF-8 byte count and not from s.Length, so a reply
            // with multi-byte characters is not cut short.
            byte[] buftosend = System.Text.Encoding.UTF8.GetBytes(s);
            resp.StatusCode = 200;
            resp.KeepAlive = false;
            resp.ContentLength64 = buftosend.Length;
            resp.ContentEncoding = System.Text.Encoding.UTF8;

            resp.ContentType = contentType;
            System.IO.Stream output = resp.OutputStream;
            try
            {
                output.Write(buftosend, 0, buftosend.Length);
            }
            catch (Exception e)
            {
                Log.Err("cannot send response:" + e.Message);
                try//lab devices expects lab_architects x-www-form-urlencoded content type
                {
                    resp.ContentType = "application/x-www-form-urlencoded";
                    output.Write(buftosend, 0, buftosend.Length);
                }
                catch { }
            }
            // The marker string is returned even when both write attempts failed; those failures
            // are only logged.
            return "?";
        }

        /// <summary>
        /// Wraps a single element, which may be null, into the collection overload.
        /// </summary>
        string writeOutXml(HttpListenerResponse resp, ServException sex, XElement res)
        {
            return writeOutXml(resp, sex, new XElement[] { res });
        }

      /// <summary>
      /// Builds &lt;Res Code="..."&gt; where Code is "0" without an error or the numeric ErrorCode,
      /// adds an optional &lt;Err&gt; element, then the result elements, and hands the text to
      /// writeOutStr as application/xhtml+xml.
      /// </summary>
      string  writeOutXml(HttpListenerResponse resp, ServException sex, IEnumerable<XElement> res)
        {
            XElement xerr = null;
            // For ErrorCode.FPException the Err element also gets STE1, STE2 and FPLibErrorCode in
            // hexadecimal of at least two digits; for other codes the null is skipped by LINQ to
            // XML. Invalid XML characters are removed from the message so that the reply still
            // serialises.
            if (sex != null)
                xerr = new XElement("Err",
                                    new XAttribute("Source", "Server"),
                            new XAttribute("Type", sex.ErrCode),
                        sex.ErrCode != ErrorCode.FPException ? null : new XAttribute[]{new XAttribute("STE1", sex.STE1.ToString("X2")),
                            new XAttribute("STE2", sex.STE2.ToString("X2")),
                            new  XAttribute( "FPLibErrorCode", sex.FPLibErrorCode.ToString("X2"))                        },
                                    new XElement("Message", sex.Message.RemoveInvalidXMLChars()))
                                    ;
            // Example: a ServException whose ErrCode has the numeric value 7 gives <Res Code="7">
            // with <Err> first, then any result elements.
            string rese = new XElement("Res", new XAttribute("Code", (sex == null ? "0" : ((int)sex.ErrCode).ToString()) ),
                                                                xerr, res).ToString();
            if (Runtime.HasGUI())
                UCAdminPanel.I.log_resp(rese);
            // The reply is passed to the admin panel log before it is written or returned.
            return writeOutStr(resp, rese, "application/xhtml+xml");
        }

        /// <summary>
        /// Runs one command for a client and returns the device result string, or null for the
        /// raw-write and TEST paths. It marks the client busy for the whole call and clears the
        /// flag in finally, so the idle timers skip it meanwhile.
        /// </summary>
        string fp_cmd(Command cmd, Client cl)
        {
            
            string res = "";
            int retry = 0;
            try
            {
                // The two waits run in this order: first commands from another app on this client,
                // then another client's command on the same device; only after the first wait is
                // the busy flag set.
                cl.WaitMyCommandsFromAnotherAppToFinish();
                cl.FpCmdInProgress = true;
                Log.Info(cl + " STARTED cmd at " + U.Now() + "");
                try
                {
                    // A client returned here was disconnected to make room for this one; any
                    // failure while waiting is reported as ServDisconnectOtherClientErr.
                    Client otherC = cl.WaitOthersCmdOnSameDeviceAndDisconnectHimOrGiveUp();
                    if (otherC != null)
                        Log.Warn(cl + " DISCONNECTED " + otherC);
                }
                catch (Exception e)
                {
                    throw new ServException(ErrorCode.ServDisconnectOtherClientErr, e, "Failed to disconnect previous clients");
                }
                // A test command never opens a port and gets a fixed, semicolon-separated sample
                // result.
                if (cmd.IsTest())
                {
                      //Test
                    Log.Info("->TestCOMMAND:" + cmd.GetCmdString());
                    res = "01;1;"
                        + "namesale;xt;f;p;C;';"
                        + '\x83'
                        + ";5.59;31-10-17 10:22;31-10-2017 10:22;17:10;F;001.230%;004444444.550;003.14;1.234;-4.5;R";
                    Log.Info("<-TestCOMMAND:" + res);
                    return res;
                }
                //main cycle to comm with device
                while (true)
                {
                    // The loop normally runs once; it repeats only for the single reconnect after
                    // a broken Bluetooth pipe, and each pass gets the FP object again.
                    FP fp = cl.GetFP();
                    Log.Info(cl + " preparing cmd.: " + cmd.Name + "  " + cl.fpSettingsLast);
                    string cmdStr = cmd.GetCmdString();
                    Log.Info(cl + " prepared  cmd.: '" + cmdStr + "'."+"    Cmd. num:"+ (++cmd_count));
                    // An empty command string is rejected before the port is opened.
                    if (cmdStr.Length == 0)
                        throw new ServException(ErrorCode.ClientArgValueWrongFormat, null, "Can not execute empty command");

                    // fp is disposed at the end of every pass, including before a retry.
                    using (fp)
                    {
                        try
                        {
                                                        // The port lock is waited for at most 1000 ms. The
                                                        // keep-alive timer takes the same lock, so a command
                                                        // and a keep-alive ping never use the port at the
                                                        // same time.
                                                        if (System.Threading.Monitor.TryEnter(cl.Sync_port_access, TimeSpan.FromMilliseconds(1000)))
                            { 
                            /////////////////////exclusive section with port use////////////////////
                            try
                            { 
                                // The port is opened while the lock is held, so opening cannot
                                // race with the timer closing or pinging it.
                                fp.OpenPort(cl);//throw

                                // For a raw write, cmdStr is Base64 data that is decoded and
                                // written as it is; nothing is read back and the method returns
                                // null.
                                if (cmd.IsWriteRaw())
                                {
                                    byte[] raw = Convert.FromBase64String(cmdStr);
                                    fp.port.Write(raw, 0, raw.Length);
                                    Log.Info(cl + " WRITE RAW:");
                                    Log.Info(string.Concat(raw.Select(b => b.ToString("X2").PadRight(3, ' ')).ToArray()));
                                }
                                else if (cmd.IsReadRaw())
                                {
                                    //start:read raw
                                    var endChar = cmd.Args.Where(a => a.Name == "EndChar").FirstOrDefault().Val;
                                    // A raw read stops either at EndChar or after Count bytes; a
                                    // non-empty EndChar wins and Count is then ignored.
                                    var count = cmd.Args.Where(a => a.Name == "Count").FirstOrDefault().Val;
                                    List<byte> resultBytesList = new List<byte>();
                                    DateTime lastRead = DateTime.Now;
                                    // One scratch buffer is reused for every read; the
                                    // end-character loop reads up to 1024 bytes per call.
                                    var bytesTemp = new byte[1048000];
                                    try
                                    {
                                        // The port's read timeout is saved in fp.save_to and
                                        // restored in finally; the raw read uses
                                        // FP.rw_user_timeout, or 12000 ms when that is null.
                                        fp.save_to = fp.port.ReadTimeout;
                                        fp.port.ReadTimeout = FP.rw_user_timeout ?? 12000;
                                        // The read mode depends on EndChar: any text means
                                        // end-character mode, and an empty value means count mode.
                                        if (endChar.Length > 0)
                                        {
                                            // Only the first character is matched as a byte, so an
                                            // EndChar of two or more characters is rejected.
                                            if (endChar.Length > 1) throw new ServException(ErrorCode.ClientArgValueWrongFormat, null, "EndChar must be 1 char");
                                            while (true)
                                            {
                                                // The timeout is measured from the last read that
                                                // returned bytes, so a device that keeps sending is
                                                // never cut off, while 12 s of silence with the
                                                // default throws.
                                                if ((DateTime.Now - lastRead).TotalMilliseconds > fp.port.ReadTimeout)
                                                    throw new TimeoutException((DateTime.Now - lastRead).TotalSeconds + " without receiving byte");
                                                // Reads that return zero bytes do not refresh
                                                // lastRead, so silence still counts toward the
                                                // timeout.
                                                int r = fp.port.Read(bytesTemp, 0, 1024);
                                                if (r > 0)
                                                {
                                                    cl.fpLastTimeUsed = DateTime.Now;
                                                    lastRead = DateTime.Now;
                                                    var rdt = bytesTemp.Take(r);
                                                    resultBytesList.AddRange(rdt);
                                                     if (r%2==0) Log.Info("r="+ r + ";а="+resultBytesList.Count);
                                                    // The end character is looked for only in the bytes
                                                    // from this read; a match triggers the cut on the
                                                    // whole buffer.
                                                    if (rdt.Contains((byte)endChar[0]))
                                                    {
                                                        // '@' alone does not end the read: the last '@' must
                                                        // sit at index 4 or later, and the byte four places
                                                        // before it must equal FP.STX. Otherwise reading
                                                        // goes on.
                                                        if (endChar[0] == '@')
                                                        {
                                                            // Example: with the last '@' at index 10, the check
                                                            // looks at index 10 + 1 - 5 = 6 for STX; a '@' at
                                                            // index 3 fails the first test and reading
                                                            // continues.
                                                            if (resultBytesList.LastIndexOf((byte)endChar[0]) >= 4 && resultBytesList[resultBytesList.LastIndexOf((byte)endChar[0]) + 1 - 5] == FP.STX)
                                                            {
                                                                // Bytes after the accepted end character are
                                                                // dropped; the result keeps everything up to and
                                                                // including it.
                                                                resultBytesList = resultBytesList.Take(resultBytesList.LastIndexOf((byte)endChar[0]) + 1).ToList();
                                                                break;
                                                            }

                                                        }
                                                        else
                                                        {
                                                            // For any other end character the first read that
                                                            // contains it ends the loop, and the buffer is cut
                                                            // after its last occurrence.
                                                            resultBytesList = resultBytesList.Take(resultBytesList.LastIndexOf((byte)endChar[0]) + 1).ToList();
                                                            break;
                                                        }

                                                    }
                                                }

                                            }
                                        }
                                        else
                                        {
                                            // Count is parsed as a decimal and truncated toward
                                            // zero, so "12.7" asks for 12 bytes; a value that does
                                            // not parse is rejected as ClientArgValueWrongFormat.
                                            decimal deccount = 0;
                                            if (!Ext.TryParseDec(count, out deccount))
                                                throw new ServException(ErrorCode.ClientArgValueWrongFormat, null, "Count must be valid integral value ");
                                            // A Count of zero or less skips the loop and returns
                                            // an empty Base64 string.
                                            int int32count = (int)deccount;
                                            // Each read asks only for the bytes still missing, so
                                            // the list never grows past Count; for example, with
                                            // Count 10 and 4 bytes already read, the next read
                                            // requests 6.
                                            while (resultBytesList.Count < int32count)
                                            {
                                                if ((DateTime.Now - lastRead).TotalMilliseconds > fp.port.ReadTimeout)
                                                    throw new TimeoutException((DateTime.Now - lastRead).TotalSeconds + " without receiving byte");
                                                // The read starts at offset 0 of the scratch buffer
                                                // every time, and only the r bytes it returns are
                                                // appended.
                                                int r = fp.port.Read(bytesTemp, 0, int32count - resultBytesList.Count);
                                                if (r > 0)
                                                {
                                                    if (r % 2 == 0) Log.Info("r=" + r + ";а=" + resultBytesList.Count);
                                                    cl.fpLastTimeUsed = DateTime.Now;
                                                    lastRead = DateTime.Now;
                                                    resultBytesList.AddRange(bytesTemp.Take(r));
                                                }
                                            }
                                        }
                                        // The raw bytes go back as Base64, the same encoding that
                                        // raw writes expect.
                                        return Convert.ToBase64String(resultBytesList.ToArray());
                                    }
                                    finally
                                    {
                                        // The finally block restores the port timeout and logs the
                                        // bytes read, even on timeout; NUL bytes are shown as
                                        // [0x00] in the text log, and logging errors are ignored.
                                        try {
                                            fp.port.ReadTimeout = fp.save_to;
                                            Log.Info(cl + " READ RAW: endChar=" + endChar + " ,count=" + count);
                                            var s1 = resultBytesList.ToArray();
                                            Log.Info("<-- " + cl);
                                            Log.Info(FP.TextEncoding.GetString(s1, 0, s1.Length).Replace("\0", "[0x00]"));
                                        }
                                        catch { }
                                    }
                                }
                                else if (fp.TEST)
                                {
                                    // In TEST mode the command is sent without reading a string
                                    // back, and the method ends up returning null.
                                    fp.SendCommand(false, cmdStr);
                                }

                                else
                                {
                                    //цикъла се прави,защото е възможно долавянето на някакви странни байтове
                                    try
                                    {
                                        // Direct commands get a longer read timeout,
                                        // FP.rw_user_timeout or else 60000 ms, which is restored
                                        // in finally together with flushing the client's read log.
                                        if (cmd.IsDirectCmd())
                                        {
                                            fp.save_to = fp.port.ReadTimeout;
                                            fp.port.ReadTimeout = FP.rw_user_timeout ?? 60000;
                                        }
                                        res = fp.SendCommandGetString(cmdStr);//тук става shandshake и се връща
                                    }
                                    finally
                                    {
                                        cl.FlushLogRead();
                                        if (cmd.IsDirectCmd())
                                            fp.port.ReadTimeout = fp.save_to;
                                    }
                                    // Only when Log.On is set, a plain ACK command that is not
                                    // ResACK_PLUS and not direct waits up to 15000 ms for the
                                    // device to stop being busy; any failure in that wait is
                                    // ignored.
                                    if (Log.On)
                                        if (cmd.ResACK && !cmd.ResACK_PLUS && !cmd.IsDirectCmd())
                                        {
                                            try
                                            {
                                                fp.WaitIfBusy(15000, false);
                                            }
                                            catch { }
                                        }
                                    // Returning from inside the lock still runs the finally below,
                                    // which releases Sync_port_access.
                                    return res;
                                }

                            }
                            /////////////////////END exclusive section with port use////////////////////
                            finally
                            {
                                        // The lock is released only on the path that took it; a
                                        // failed TryEnter goes to the else branch and never calls
                                        // Exit.
                                        System.Threading.Monitor.Exit(cl.Sync_port_access);
                                    }

                        }
                            else
                            {
                                // A lock timeout is reported as ServDisconnectOtherClientErr, the
                                // same code used when disconnecting another client fails.
                                Log.Warn(cl + ":fp_cmd can not take port lock");
                                throw new ServException(ErrorCode.ServDisconnectOtherClientErr, null, "fp_cmd can not take port lock");
                            }
                            
                        }
                        catch (FPException fpe)
                        {
                            // STE1 and STE2 stay 0 unless the FP error code is below 0x100 and the
                            // raw response has at least four bytes; then they are bytes 2 and 3 of
                            // that response.
                            byte b1 = 0;
                            byte b2 = 0;
                            try
                            {
                                // An index that is out of range, or any other failure while
                                // reading the bytes, is swallowed, and the defaults of 0 are kept.
                                if (fpe.ErrorCode < 0x100) 
                                {
                                    b1 = fp.LastFullRespRaw[2];
                                    b2 = fp.LastFullRespRaw[3];
                                }
                            }
                            catch { }
                            // The message holds the whole last raw response as space-separated
                            // hex, and the three values end up as attributes on <Err> in
                            // writeOutXml.
                            throw new ServException(ErrorCode.FPException, fpe, "FP: " + String.Join(" ", fp.LastFullRespRaw.Select(e => e.ToString("X2")).ToArray()))
                            { STE1 = b1, STE2 = b2, FPLibErrorCode = fpe.ErrorCode };
                        }
                        catch (TimeoutException te)
                        {
                            // Read timeouts, including the ones from the raw read loops, are
                            // reported as an FP error with FPLibErrorCode TIMEOUT and both status
                            // bytes 0.
                            throw new ServException(ErrorCode.FPException, te, "Reading byte from FP timed out.FPLibError:0x102")
                            { STE1 = 0, STE2 = 0, FPLibErrorCode = (int)FPLibError.TIMEOUT };
                        }
                        catch (IOException e)
                        {
                            // Other stream failures on the port are reported as
                            // ServSockConnectionFailed and are not retried.
                            throw new ServException(ErrorCode.ServSockConnectionFailed, e, "Port read or write failed. ");
                        }
                        catch (Exception e)
                        {

                            // A broken Bluetooth link is recognised only from these message
                            // fragments, after lower-casing; any other exception is rethrown
                            // unchanged.
                            String msg = e.Message.ToLower();
                            if (msg.Contains("broken pipe") || msg.Contains("endpoint is not connected") || msg.Contains("software caused connection abort"))
                            {
                                Log.Warn(cl + " BROKEN BT PIPE ");
                                cl.ShutDown();
                                // retry is counted across passes, so the first broken pipe shuts
                                // the client down and tries again after 100 ms, and a second one
                                // gives up with ServSockConnectionFailed.
                                if (++retry == 1)
                                {
                                    Log.Info(cl + " RECONNECTING BT PIPE...  " + retry);
                                    System.Threading.Thread.Sleep(100);
                                    continue;
                                }
                                else throw new ServException(ErrorCode.ServSockConnectionFailed, e, "BT connection broken pipe. ");
                            }
                            else throw;
                        }
                        ////если сме дошли до тук,ы не е правено continue; Не би трябвало
                        break;
                    }
                }
                // Reached after a pass breaks out of the loop without returning, which is the
                // raw-write and TEST case.
                return null;

            }
            finally 
            {
                // Cleared in finally, so an exception cannot leave the client marked busy, which
                // would make both timers skip it for good.
                cl.FpCmdInProgress = false;
                Log.Info(cl + " ENDED cmd at " + U.Now() + U.nl);
            }
            
        }

        /// <summary>
        /// Every ReleaseCOMChecInterval seconds, starting 6 s after the listener starts, shuts down
        /// the port of each non-TCP client that has been idle for longer than
        /// ReleaseCOMInactiveTimeOut seconds.
        /// </summary>
        void start_lazy_client_port_check()
        {


            try
            {
                // On Windows 10 the idle limit is set to 3 seconds before the timer starts; errors
                // while detecting the OS leave the setting unchanged.
                if (Runtime.IsWindows10())
                    FPSettings.ReleaseCOMInactiveTimeOut = 3;
            }
            catch { }
            // The whole callback is wrapped in a catch, so one failing pass cannot stop later
            // ticks.
            timer_lazy_client = new Timer((obj) =>
            {
                try
                {
                    // Clients set to keep their port open, clients without a port and clients in
                    // the middle of a command are skipped.
                    foreach (Client cl in Client.All)
                        if (!cl.fpSettingsLast.tcp &&
                            !cl.fpSettingsLast.keepPortOpenAlways &&
                            (DateTime.Now - cl.fpLastTimeUsed).TotalSeconds > FPSettings.ReleaseCOMInactiveTimeOut
                            && cl.HasPort()
                            && !cl.FpCmdInProgress
                            )
                        {
                            try 
                            {
                                // The busy flag is set during the shutdown so that the checks on
                                // it, including this timer's own, treat the client as busy.
                                cl.FpCmdInProgress = true;
                                Log.Info(cl + " Will be terminated. Inactive for " + (DateTime.Now - cl.fpLastTimeUsed).TotalSeconds.ToString() + " seconds");
                                // The idle clock is reset before ShutDown, so the same client is
                                // not picked again on the next tick.
                                cl.fpLastTimeUsed = DateTime.Now;
                                cl.ShutDown();
                            }
                            finally 
                            {

                                cl.FpCmdInProgress = false;
                            }

                        }
                }
                catch { }//it is collection of clients

            }, null, 6000,
               FPSettings.ReleaseCOMChecInterval * 1000
               );

        }
        /// <summary>
        /// Counts keep-alive ticks so that success and error logs are written only on every tenth
        /// tick.
        /// </summary>
        int keepAliveTicks = 0;

       /// <summary>
       /// Every 25 s, pings each client whose port is open, has been idle for at least 25 s and is
       /// not running a command, so the link stays open.
       /// </summary>
       void  start_keep_all_clientsFD_connected()
        {
            // The same 25000 ms value sets the timer's first delay, its period and the idle limit,
            // so an active client is not pinged while in use.
            var fire_interval = 25000;
            timer_keep_fd_alive = new Timer((o) =>
            {
                try
                {
                    keepAliveTicks++;
                    // Each client is handled on its own under try, and the outer catch keeps an
                    // error from ending the timer.
                    Client.All.ForEach(client =>
                    {
                        // The idle test uses fpLastTimeUsed, which the raw read loops refresh on
                        // every read that returns bytes.
                        if (client.HasPort() &&
                            (DateTime.Now - client.fpLastTimeUsed).TotalMilliseconds >= fire_interval
                            && !client.FpCmdInProgress)
                        {
                            try
                            {
                                // The busy flag is set for the ping and cleared in finally; the
                                // port lock is only tried once with no wait, so a command that
                                // holds it makes this tick skip the client.
                                client.FpCmdInProgress = true;
                                // старият апликейшън в момента ми праща нещо. В този случай отказваме аутоконнет.
                                if (System.Threading.Monitor.TryEnter(client.Sync_port_access))
                                {
                                    try
                                    {
                                        // At 25 s per tick this logs about once every 250 s per
                                        // client instead of on every ping.
                                        if (keepAliveTicks % 10 == 0)
                                        {
                                            Log.Info(client + " signal FD. " + DateTime.Now.ToString("HH:mm:ss"));
                                        }
                                        // The ping runs only while Sync_port_access is held, so it
                                        // cannot mix bytes with a command in fp_cmd.
                                        client.KeepFDAlive_with_0x09();//handles some -signal FD- exceptions.Never throws
                                    }
                                    finally
                                    {
                                        System.Threading.Monitor.Exit(client.Sync_port_access);
                                    }
                                }
                                else
                                {
                                    // Logged on every tick where the lock was busy; the client is
                                    // tried again on the next tick.
                                    Log.Warn(client +"signal FD can not take port lock");
                                }
                            }
                            catch (Exception e) 
                            { if (keepAliveTicks % 10 == 0) Log.Err(client +"signal FD err:" + e.Message); }
                            finally
                            {

                                client.FpCmdInProgress = false;
                            }

                        }
                    }
                    );
                }
                catch { }//it is collection of clients
            }, null, fire_interval,
               fire_interval
               );
        }
    }

}
