using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using EvreBex.Lab;
using EvreBex.Server;
using Normevio;

namespace EvreBex.Utils {
	/// <summary>
	/// The server's start: loads the bundled command definitions and keeps HTTPServ listening on
	/// port; the app creates it and calls Start.
	/// </summary>
	public class ServMgr {
		public static ServMgr I;
		public static volatile bool ServerIsBooting = false;
		public static bool KeepFDAlive = false;
		public static bool OverridePostponedPrinting = false;

		public int port = 4444;
		HTTPServ serv;
		readonly ManualResetEvent exited = new ManualResetEvent(false);

		public ServMgr() {
			I = this;
			U.VerStr = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			Command.ReadAndParseAll();
		}

		public bool Start() {
			exited.Reset();
			HTTPServ.prefix = "http://+:" + port + "/";
			serv = new HTTPServ();
			return serv.Start();
		}

		/// <summary>
		/// Waits a little first, so that the restart request itself is answered.
		/// </summary>
		public void Restart() {
			ThreadPool.QueueUserWorkItem(o => {
				Thread.Sleep(200);
				serv.Stop();
				Start();
			});
		}

		public void Exit() {
			serv.Stop();
			Client.ShutDownAll();
			exited.Set();
		}

		public void WaitForExit() {
			exited.WaitOne();
		}

		/// <summary>
		/// A request handed over in-process, without HTTP; answers what HTTP would.
		/// </summary>
		public string Process(Request req) {
			return serv.dll_process(req);
		}

		/// <summary>
		/// Reads the ServerStartupSettings of posted definitions: GenerationTimeStamp, the flags
		/// KeepFDAlive and OverridePostponedPrinting ("1" turns one on) and the printer's CodePage.
		/// </summary>
		public static void ParseStartupSettings(XElement xe) {
			U.VerDefs = xe.Element("GenerationTimeStamp").Value.Trim();
			KeepFDAlive = (string) xe.Element("KeepFDAlive") == "1";
			OverridePostponedPrinting = (string) xe.Element("OverridePostponedPrinting") == "1";
			var codePage = xe.Element("CodePage");
			if (codePage != null)
				FP.TextEncoding = Encoding.GetEncoding(int.Parse(codePage.Value));
		}
	}
}
