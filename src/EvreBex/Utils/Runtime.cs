using System;
using System.Runtime.InteropServices;
using EvreBex.UI;

namespace EvreBex.Utils {
	/// <summary>
	/// What the server runs on. In the phone app there is no admin panel and no Windows service.
	/// </summary>
	internal static class Runtime {
		public static bool IsWinService {
			get { return false; }
		}
		public static bool HasGUI() {
			return UCAdminPanel.I != null;
		}
		/// <summary>
		/// Only a Windows host runs services; a phone runs none, so no other instance can be one.
		/// </summary>
		public static bool IsOtherLABInstRunningAsAWinService() {
			return false;
		}
		public static bool IsWindows10() {
			return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && Environment.OSVersion.Version.Major == 10;
		}
	}
}
