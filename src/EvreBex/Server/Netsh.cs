/*
 * Runs netsh, asking for elevation, to reserve an HTTP URL so the listener can bind to it, then
 * logs the command it ran.
 */
using System;
using System.Diagnostics;
using EvreBex.Utils;

namespace EvreBex.Server
{
    internal static class Netsh
    {
        internal static void AddAddress(string address)
        {
            AddAddress(address, Environment.UserDomainName, Environment.UserName);
        }
        internal static void AddAddress(string address, string domain, string user)
        {
            // A null address becomes empty, and quotes are stripped so the address cannot close
            // the quoted argument. The SDDL grants generic execute to the Everyone SID S-1-1-0.
            string cmd = string.Format("http add urlacl url=\"{0}\" sddl=D:(A;;GX;;;S-1-1-0)", (address ?? "").Replace("\"", ""));

            ProcessStartInfo psi = new ProcessStartInfo("netsh", cmd);
            // The runas verb only takes effect with UseShellExecute set to true, which prompts for
            // elevation.
            psi.Verb = "runas";
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.UseShellExecute = true;

            Process.Start(psi).WaitForExit();
            Log.Info("Server registered: " + cmd);
        }
    }
}
