using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using Normevio;
using System.Threading;
using EvreBex.Utils;
using EvreBex.Common;
using System.Reflection;
using System.IO;
using Newtonsoft.Json;
using EvreBex.Lab;
using EvreBex.UI;

namespace EvreBex.Server
{
    /// <summary>
    /// Holds a request's method, path and body; when Get receives one, it treats the caller as
    /// local and does not read the listener request for its key.
    /// </summary>
    public class Request
    {
        public Request()
        {
            Method = PathAndQuery = Body = "42";
        }
        public string Method { get; set; }
        public string Body { get; set; }
        public string PathAndQuery { get; set; }
    }

    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = true)]
    public class Client
    {
        /// <summary>
        /// The shared list of clients; Get looks up and adds entries inside lock(All).
        /// </summary>
        [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
        public static IList<Client> All = new List<Client>();
        private static readonly object _syncDisconnect = new object();

        [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
        public static Func<string, System.Tuple<Stream, Stream, Func<bool>, Func<bool>, Action>> OpenBT = null;//// Open BT COM -> (in ,out)
        [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
        public static Action SaveSettings = null;
        [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
        public static Action<string> SaveXmlDefs = null;

        [Obfuscation(Feature = "renaming")]
        public string Id1 { get; set; }
        public string Id2 { get; set; }
        public string Id3 { get; set; }

        [Obfuscation(Feature = "renaming")]
        internal FPSettings fpSettingsLast { get; set; }
        /// <summary>
        /// Reset on every GetFP call. Other clients on the same device keep waiting while this time
        /// is less than 2500 ms old.
        /// </summary>
        internal DateTime fpLastTimeUsed { get; set; }

        IPEndPoint IPendp = null;

        void appendFPLog(string txt) {
            Log.Info(txt);
        }
        internal string GetLog() {
            return sbLog.ToString();
        }
        FP fpLast = null;

        /// <summary>
        /// Read by other clients' threads in the wait methods, which is why it is volatile.
        /// </summary>
        volatile internal bool FpCmdInProgress = false;
        /// <summary>
        /// Sync_port_access is taken by another client before it closes this client's connection.
        /// Sync_one_awaiter_max lets only one other client poll this client at a time.
        /// </summary>
        internal object Sync_port_access = new object();
        internal object Sync_one_awaiter_max = new object();
        System.Text.StringBuilder sbLog = new System.Text.StringBuilder();
        object _clientSingleCmd = new object();

        /// <summary>
        /// Private, so clients come only from Get. Setting the time to now makes a new client look
        /// busy for its first 2500 ms.
        /// </summary>
        Client() {
            fpSettingsLast = new FPSettings() { cl = this };
            fpLastTimeUsed = DateTime.Now;
        }


        internal bool HasPort() {
            return fpLast != null && fpLast.port != null;
        }

        /// <summary>
        /// Used as a prefix in log lines. Local clients print as an empty string, so their log
        /// lines carry no prefix.
        /// </summary>
        public override string ToString()
        {
            if (Id1 == null) return "unknown client ";
            switch (Id1)
            {
                case "127.0.0.1":
                    {
                        return "";
                    }
            }
            return Id1 + "  ";
        }
        public static Client Get(HttpListenerRequest req, Request n_req)
        {
            string client_id = "";
            string client_id2 = "";
            if (n_req == null)
            {
                client_id = req.RemoteEndPoint.Address.ToString();
                client_id2 = req.Cookies["ss-id"] == null ? "" : req.Cookies["ss-id"].ToString();
            }
            else
            {
                client_id = "127.0.0.1";
            }
            if (client_id != "127.0.0.1")
            {
                try
                {
                    string myHost = Dns.GetHostName();
                    IPHostEntry myIPs = Dns.GetHostEntry(myHost);
                    foreach (IPAddress curIP in myIPs.AddressList)
                    {
                        if (curIP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            if (curIP.ToString() == client_id)
                            {
                                client_id = "127.0.0.1";
                            }
                        }
                    }
                }
                catch { }
            }
            // The IPv6 loopback address is mapped to the same key as IPv4 loopback.
            if (client_id == "::1")
                client_id = "127.0.0.1";

            Client c;
            // Find and Add run under one lock, so two requests from the same address at the same
            // time cannot create two clients.
            lock (All)
            {
                c = Find(client_id);
                if (c == null)
                {
                    c = new Client() { IPendp = req == null ? null : req.RemoteEndPoint, Id1 = client_id, Id2 = client_id2 };

                    All.Add(c);
                }
            }
            return c;
        }

        /// <summary>
        /// Scans the list in order and returns the first client whose Id1 matches, or null. It
        /// takes no lock itself; Get calls it inside lock(All).
        /// </summary>
        public static Client Find(string id)
        {
            return All.Where(c => c.Id1 == id).FirstOrDefault();
        }

        /// <summary>
        /// Two clients match only if they agree on Initialized and Valid, and they are either both
        /// TCP with the same ip and port, or both serial with com names that are equal ignoring
        /// case.
        /// </summary>
        public bool HasTheSameFpSettingsAs(Client other)
        {
            FPSettings s1 = other.fpSettingsLast;
            FPSettings s2 = fpSettingsLast;

            bool isTCP = s1.tcp && s2.tcp && s1.ip == s2.ip && s1.port == s2.port;

            bool isCOM = !s1.tcp && !s2.tcp && s1.com.ToLower() == s2.com.ToLower();
            return (s1.Initialized == s2.Initialized) && (s1.Valid == s2.Valid) &&
                (isTCP || isCOM);
        }
        /// <summary>
        /// Throws ServException with ServWaitOtherClientCmdProcessingTimeOut error code 
        /// if some other client is awaiting more than 6000 ms to finish command of other client. 
        /// </summary>
        /// <returns> The client whose port is closed.null if no one has been disconnected</returns>
        internal Client WaitOthersCmdOnSameDeviceAndDisconnectHimOrGiveUp()
        {
            // Only the last matching client actually closed is returned.
            Client resp = null;
            bool isDisconnected = false;


            // With a single client there is no one to wait for, so the method returns null at
            // once.
            if (All.Count > 1)
            {
                // Loops over a snapshot, so clients that Get adds while this method waits do not
                // change the loop.
                foreach (Client other in All.ToArray())
                {
                    if (this != other && HasTheSameFpSettingsAs(other))
                    {// if has the same fp settings 

                        if (other.FpCmdInProgress)
                            Log.Warn(this + " will await " + other + " to finish command");
                        DateTime startedAwait = DateTime.Now;
                        //// for cases when the client is no more available 
                        while ((DateTime.Now - other.fpLastTimeUsed).TotalMilliseconds < 2500)
                        {
                            if (Monitor.TryEnter(other.Sync_one_awaiter_max))
                            {
                                try
                                {
                                    Log.Warn(this + " is awaiting " + other + "to release device on " + (other.fpSettingsLast.tcp ? other.fpSettingsLast.ip : other.fpSettingsLast.com.ToString()));
                                    if ((DateTime.Now - startedAwait).TotalMilliseconds > 6000)
                                    {
                                        throw new ServException(ErrorCode.ServWaitOtherClientCmdProcessingTimeOut, "Awaiting commands of " + other + " is taking too long ");
                                    }
                                    Thread.Sleep(100);
                                }
                                finally
                                {
                                    Monitor.Exit(other.Sync_one_awaiter_max);
                                }
                            }
                            else
                                throw new ServException(ErrorCode.ServWaitOtherClientCmdProcessingTimeOut,
                                    "FD in use. Too many clients awaiting. ");
                        }
                        /// At that point the other.fpLastTimeUsed is more than 2500 ms ago 
                        /// so no one of other client threads will be in cmd execution 
                        if (Monitor.TryEnter(other.Sync_port_access, TimeSpan.FromMilliseconds(3666)))
                        {
                            try {
                                if (other.closeFPLast()) {
                                    isDisconnected = true;
                                    resp = other;
                                }
                            } finally {
                                Monitor.Exit(other.Sync_port_access);
                            }
                        }
                        else
                            throw new ServException(ErrorCode.ServWaitOtherClientCmdProcessingTimeOut,
                                "Processing the last command of already connected client taking too long ");
                    }
                }
            }
            if (isDisconnected) return resp;
            return null;
        }

        /// <summary>
        /// Rejects a new command while this client's FpCmdInProgress is set: the first pass of the
        /// loop throws, so nothing is actually awaited.
        /// </summary>
        internal void WaitMyCommandsFromAnotherAppToFinish() {
            DateTime st = DateTime.Now;
            while (FpCmdInProgress) {
                
                Log.Warn(this + " is waiting himself  to finish fp cmd");
                throw new ServException(ErrorCode.ServNewCmdCancelledBecousePreviousOneFromSameClientIsStillProcessing, 
                    "Command rejected, because the previous one from the same client is still processing.");
            }
        }
        public FP GetFP() {
            // The time is set first, so other clients see this one as busy even if the rest of the
            // method throws.
            fpLastTimeUsed = DateTime.Now;
            
            var settings = fpSettingsLast;

            if (!settings.Initialized)
                throw new ServException(ErrorCode.ClientSettingsNotInitialized, "First use settings() command to set connection parameters");
            // Settings are checked only when needed; Validate may throw ServException.
            if (!settings.Valid)
                settings.Validate();
            // The cached FP is reused only if the settings are unchanged, its port is open, and
            // the connection is TCP or keepPortOpen is set. Example: serial with keepPortOpen
            // false gets a fresh FP on every call.
            if (!settings.Changed && fpLast != null && fpLast.port != null && fpLast.port.IsOpen && (settings.tcp || settings.keepPortOpen)) {
                fpLast.WillBeReused = true;
                return fpLast;
            }
            else
            {
                // Changed is cleared before connecting. A failed connect leaves fpLast null, so
                // the next call still comes back to this branch.
                settings.Changed = false;
                if (!settings.tcp)
                {
                    closeFPLast();

                    // For a serial device the FP is made without a socket, and WillBeReused
                    // follows keepPortOpen.
                    fpLast = new FP() { TEST = settings.test };
                    attachLogger(fpLast);
                    fpLast.WillBeReused = settings.keepPortOpen;
                }
                else
                {

                    // A previous connection counts as a reconnect: it is logged as RECONNECT and
                    // followed by a 555 ms pause after the old connection closes.
                    bool isReconnect = fpLast != null && fpLast.port != null;
                    closeFPLast();
                    Log.Info(this + (isReconnect ? " will RECONNECT..." : " will CONNECT..."));
                    if (isReconnect)
                        Thread.Sleep(555);

                    int cont_attemp = 0;
                    Socket sock;

                    ////// preventing socket connect () to stuck:
                    while (true)
                    {
                        // Each pass creates a new IPv4 TCP socket with keep-alive and connects
                        // with a 6666 timeout. Because the limit is 1, the first failed attempt
                        // closes the socket and throws ServSockConnectionFailed.
                        sock = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                        sock.SetKeepAliveEx();
                        sock.Connect(settings.ip, settings.port, 6666); 

                        Log.Info(this + "Socket connecting to " + settings.ip + ":" + settings.port);
                        if (sock.Connected)
                            break;

                        sock.CloseSafe();
                        if (++cont_attemp >= 1)
                            throw new ServException(ErrorCode.ServSockConnectionFailed, "Socket connect FAILED");
                        Log.Warn(this + "RETRY connect..." + cont_attemp);
                    }


                    int ste1 = 0;
                    // One 5-byte buffer serves both replies. Only byte 0 is evaluated, and byte 1
                    // is only logged.
                    byte[] resp = new byte[5]; // Create a receive buffer.

                    if (!sock.IsConnected())
                    {
                        sock.CloseSafe();
                        throw new ServException(ErrorCode.ServSockConnectionFailed, "Socket is not connected");
                    }

                    // Pending input is dropped before sending the ping, so the first byte read is
                    // the reply. Zero bytes within FP.ping_user_to, or 2222 when that is null,
                    // means no reply: the socket is closed and ServTCPAuth is thrown.
                    sock.DiscardBuf();
                    Ext.Send(sock, ping);

                    Log.Info(this + "Send ping 1. Waiting pong 1... ");
                    if (sock.WaitAvlb(FP.ping_user_to ?? 2222) == 0)
                    {
                        sock.CloseSafe();
                        throw new ServException(ErrorCode.ServTCPAuth, "Missing first ping answer ");
                    }
                    sock.Receive(resp, resp.Length, SocketFlags.None); 

                    Log.Info(this + "Pong 1: 0x" + resp[0].ToString("X2") + " 0x" + resp[1].ToString("X2"));

                    // Only the high nibble of the first reply is compared. The values 0x50, 0x60
                    // and 0x70 lead to sending the password as ASCII plus a newline, then a second
                    // ping. Its reply becomes ste1.
                    resp[0] = (byte)(resp[0] & 0xF0);
                    if (resp[0] == 0x50 || resp[0] == 0x70 || resp[0] == 0x60) //in case new FPrinter code - must apply new password before use 
                    {
                        Log.Info(this + "Send password");
                        string pass = (settings.password ?? "blabla") + "\n";
                        sock.Send(Encoding.ASCII.GetBytes(pass));
                        Ext.Send(sock, ping);

                        Log.Info(this + "Send ping 2. Waiting authentication... ");
                        if (sock.WaitAvlb(FP.ping_user_to ?? 4222) == 0)
                        {
                            sock.CloseSafe();
                            throw new ServException(ErrorCode.ServTCPAuth, "Missing password authentication answer ");
                        }


                        sock.Receive(resp, resp.Length, SocketFlags.None);
                        ste1 = resp[0];

                        Log.Info(this + "Pong 2: 0x" + ste1.ToString("X2"));
                    }

                    // When no password was needed, ste1 stays 0 and the switch takes the default
                    // branch. Bits 0 to 2 add reason texts. Example: 0x73 gives " FPR is busy. Out
                    // of paper." and, after masking to 0x70, a WRONG PASSWORD error that ends with
                    // those reasons.
                    string falReasons = "";
                    if ((ste1 & 0x0f) > 0)
                    {
                        if ((ste1 & 0x01) != 0)
                            falReasons += " FPR is busy.";
                        if ((ste1 & 0x02) != 0)
                            falReasons += " Out of paper.";
                        if ((ste1 & 0x04) != 0)
                            falReasons += " FPR printer is overheated.";
                    }
                    ste1 = ste1 & 0xf0; // remove fatal reasons 

                    // 0x70 and 0x50 close the socket and throw. Any other value keeps the
                    // connection; 0x60 is logged as the device having another socket open.
                    switch (ste1) {
                        case 0x40:
                        case 0x41:
                            Log.Info(this + "CONNECTED ");
                            break;
                        case 0x70:
                            sock.CloseSafe();
                            throw new ServException(ErrorCode.ServTCPAuth, " WRONG PASSWORD." + falReasons);
                        case 0x50:
                            sock.CloseSafe();
                            throw new ServException(ErrorCode.ServTCPAuth, " WRONG PASSWORD LENGTH." + falReasons);
                        case 0x60:
                            Log.Info(this + "Connected. The Fiscal Printer has another open socket. FP refuses new socket connection." + falReasons);
                            break;
                        default:
                            Log.Info(this + "connected");
                            break;
                    }
                    // A TCP FP wraps the connected socket and is always marked for reuse.
                    fpLast = new FP() { TEST = settings.test, sock = sock };
                    attachLogger(fpLast);
                    fpLast.WillBeReused = true;
                }

                return fpLast;
            }
        }
        /// <summary>
        /// A one-byte buffer holding FP.PING, shared by the handshake and by KeepFDAlive_with_0x09.
        /// </summary>
        static byte[] ping = new byte[] { FP.PING };

        /// <summary>
        /// Must call before or inside lock(sync_FDaccess)
        /// </summary>
        internal void KeepFDAlive_with_0x09() {
            fpLast.port.Write(ping, 0, ping.Length);
        }
        public void ShutDown() {
            closeFPLast();
        }
        public static void ShutDownAll() {
            Log.Warn("Shut down all clients");
            // Works on a snapshot, and each client's errors are ignored, so one failing client
            // does not stop the others from shutting down.
            foreach (var c in All.ToArray()) {
                try {
                    c.ShutDown();
                } catch { }
            }
        }
        /// <summary>
        /// Clients are compared by Id1, so every client with another key has its connection closed.
        /// </summary>
        public void ShutDownAllExceptMe() {
            foreach (var c in All) {
                if(Id1!=c.Id1) { 
                    try {
                        c.ShutDown();
                    } catch { }
                }
            }
        }

        /// <summary>
        /// Returns true only when a connection with a port existed and was dropped. WillBeReused is
        /// cleared before Dispose, and fpLast is set to null even if Dispose throws. The outer
        /// catch means this method never throws.
        /// </summary>
        private bool closeFPLast() {
            try {
                if (fpLast != null && fpLast.port != null) {
                    Log.Warn("The FP connection of " + this + " will be closed");
                    fpLast.WillBeReused = false;
                    try {
                        fpLast.Dispose();
                    } catch { 
                    }
                    fpLast = null;
                    return true;
                }
            } catch { }
            return false;
        }
        /// <summary>
        /// Hex and text of consecutive Read events are collected here and written as one block.
        /// Each write event flushes them first, so a reply is logged before the next request.
        /// </summary>
        string logread_tdata = "";
        string logread_bdata = "";
        public void FlushLogRead()
        {
            // Does nothing while logging is off or nothing has been read.
            if (Log.On)
            {
                if (logread_bdata.Length > 0)
                {
                    appendFPLog("<-- " + this);
                    appendFPLog(logread_bdata);
                    appendFPLog(" " + logread_tdata);
                    logread_bdata = logread_tdata = "";
                }
            }
        }

        private void attachLogger(FP fp)
        {
            // Clears any reads left from the previous FP, so they do not leak into the new one's
            // log.
            logread_tdata = "";
            logread_bdata = "";
            fp.PortLog += (byte[] data, int code_page, FP.LogEventType type) =>
            {
                if (!Log.On)
                    return;

                try
                {
                    string sData = "";
                    string sData2 = "";


                    if (data != null)
                    {
                        // Bytes are decoded with the given code page and NULs are removed. Each
                        // byte becomes two hex digits padded to 3, and each character is trimmed
                        // and padded to 3. Example: 0x41 0x0A gives "41 0A " and "A" plus five
                        // spaces. The columns line up only when one byte decodes to one character.
                        var encoding = Encoding.GetEncoding(code_page);

                        string dataCp = encoding.GetString(data, 0, data.Length).Replace("\0", string.Empty);

                        sData = string.Concat(data.Select((b) => b.ToString("X2").PadRight(3, ' ')).ToArray());
                        sData2 = string.Concat(dataCp.Select((c) => c.ToString().Trim().PadRight(3, ' ')).ToArray());
                    }
                    switch (type)
                    {
                        case FP.LogEventType.OpenPort:
                            {
                                break;
                            }
                        case FP.LogEventType.ClosePort:
                            {
                                break;
                            }
                        // A ping reply is logged at once, without flushing reads that are still
                        // buffered.
                        case FP.LogEventType.ReadPing:
                            {
                                appendFPLog("<-- " + this);
                                appendFPLog(sData);
                                break;
                            }
                        case FP.LogEventType.Read:
                            {
                                logread_bdata += sData;
                                logread_tdata += sData2;
                                break;
                            }
                        case FP.LogEventType.WritePing:
                            {
                                FlushLogRead();
                                appendFPLog("--> " + this);
                                appendFPLog(sData);
                                break;
                            }
                        case FP.LogEventType.Write:
                            {
                                FlushLogRead();
                                appendFPLog("--> " + this);
                                appendFPLog(sData);
                                appendFPLog(" " + sData2);
                                break;
                            }
                    }
                }
                catch (Exception)
                {
                    Log.Err("Error in LOG");
                }
            };
        }
    }
}
