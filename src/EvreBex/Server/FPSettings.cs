/*
 * Holds one client's connection settings, both as raw strings such as _tcp, _port and
 * _keepPortOpen and as typed values. Validate parses the strings into the typed fields and sets
 * Valid. Client.GetFP reads Initialized, Valid and Changed, then uses the typed values to open a
 * serial or TCP connection.
 */
using System;
using System.Net;
using Normevio;
using EvreBex.Utils;
using EvreBex.Common;
using System.Reflection;

namespace EvreBex.Server
{
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public class FPSettings
    {
        public static int ReleaseCOMInactiveTimeOut = 60;
        public static int ReleaseCOMChecInterval = 10;

        public string com { get; set; }
        public int baud { get; set; }
        public bool keepPortOpen { get; set; }
        public bool keepPortOpenAlways { get; set; }
        public bool tcp { get; set; }
        public string ip { get; set; }
        public int port { get; set; }
        public string password { get; set; }
        public string defVer { get; set; }
        public string servVer { get; set; }
        /// <summary>
        /// Shows the owning client's ToString, or "none" when no client is attached.
        /// </summary>
        public string ClientID
        {
            get
            {
                return cl != null ? cl.ToString() : "none";
            }
        }

        /// <summary>
        /// Valid is set only by a Validate call that finishes. GetFP throws while Initialized is
        /// false, and it opens a new connection while Changed is true.
        /// </summary>
        public bool Valid = false;
        public bool Changed = false;
        public bool Initialized = false;
        public string _baud = "";
        public string _keepPortOpen = "";
        public string _keepPortOpenAlways = "";
        public string _test = "0";
        public bool test = false;
        public string _tcp = "0";
        public string _port = "";
        public Client cl = null;
        /// <summary>
        /// The typed tcp and port values stay at false and 0 until Validate parses _tcp and _port.
        /// </summary>
        public FPSettings()
        {
            com = "";
            _baud = "115200";
            password = "123456";            
            ip = "192.168.88.161";
            _port = "8000";
            keepPortOpen = true;
            keepPortOpenAlways = false;
            defVer = U.VerDefs;
            servVer = U.VerStr;
        }

        /// <summary>
        /// Throws ServException
        /// </summary>
        public void Validate()
        {
            // Valid is cleared first, so any exception below leaves the settings invalid and GetFP
            // validates them again on the next call.
            Valid = false;

            try
            {
                // Any number above 0 selects TCP; text that is not a number throws
                // ServWrongTcpConnSettings.
                tcp = int.Parse(_tcp) > 0;
            }
            catch (Exception e)
            {
                throw new ServException(ErrorCode.ServWrongTcpConnSettings, e, "tcp ");
            }
            if (tcp)
            {
                try
                {
                    // The IP is only checked for format; the ip string itself is stored unchanged.
                    IPAddress.Parse(ip);
                    port = int.Parse(_port);
                }
                catch (Exception e)
                {
                    throw new ServException(ErrorCode.ServWrongTcpConnSettings, e, "Wrong TCP settings");
                }
            }
            else
            {
                try
                {
                    // The serial baud is always 115200, whatever _baud holds; an empty device name
                    // throws.
                    baud = 115200;
                    if (string.IsNullOrEmpty(com))
                        throw new Exception("Device name required.");
                }
                catch (Exception e)
                {
                    throw new ServException(ErrorCode.ServWrongSerialPortConnSettings, e, "Wrong serial port settings");
                }
            }

            try
            {
                // If a flag string fails to parse, the previous value stays. Example: the default
                // empty _keepPortOpen leaves keepPortOpen true from the constructor.
                keepPortOpen = int.Parse(_keepPortOpen) > 0;
            }
            catch { } /// not so important values 
            try
            {
                test = int.Parse(_test) > 0;
            }
            catch { }
            try
            {
                keepPortOpenAlways = int.Parse(_keepPortOpenAlways) > 0;
            }
            catch { }

            Valid = true;
        }

        /// <summary>
        /// Compares only the connection fields; keepPortOpen, test and the version strings are not
        /// compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            FPSettings the_other = obj as FPSettings;
            if (the_other == null)
                return false;

            return com == the_other.com &&
                baud == the_other.baud &&
                tcp == the_other.tcp &&
                password == the_other.password &&
                port == the_other.port &&
                ip == the_other.ip;
        }
        /// <summary>
        /// Formats only the fields of the active transport.
        /// </summary>
        public override string ToString()
        {
            return tcp ? ",ip=" + ip + ",port=" + port + ",password=" + password : "com=" + com + ",baud=" + baud;
        }
    }
}
