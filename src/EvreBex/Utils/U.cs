/*
 * Shared helpers: folder paths, version fields, a timer, local HTTP calls and mail. HTTP requests
 * go to localhost, on port 4444 unless another port is given. Mail sends a shortened body with the
 * full text attached as labLOG.txt.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Text;
using EvreBex.Common;
using EvreBex.Lab;

namespace EvreBex.Utils {
	using System.Net.Mail;

	[System.Reflection.Obfuscation(Feature = "renaming", ApplyToMembers = true)]
	internal class U {


		/// <summary>
		/// Parent of the roaming application data folder, so the XML and QuaviToServer folders sit
		/// beside it rather than inside it.
		/// </summary>
		static internal string DIR_MAIN = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
		static internal string DIR_XML = Path.Combine(DIR_MAIN, "XML");
		static internal string DIR_APP_DATA = Path.Combine(DIR_MAIN, "QuaviToServer");
		static internal string nl = "\r\n";
		static internal int Ver = 0;
		static internal string VerStr = "";
		/// <summary>
		/// Compared with the received GenerationTimeStamp in Command.ParseAndReplaceAll.
		/// </summary>
		static internal string VerDefs = "";


		/// <summary>
		/// Runs the action and, only under an attached debugger, prints the title followed by the
		/// elapsed milliseconds, also when the action throws.
		/// </summary>
		static internal void Time(string ttl, Action a) {
			var start = DateTime.Now;
			try {
				a();
			} finally {
				if (Debugger.IsAttached)
					Console.WriteLine(ttl + ((int) (DateTime.Now - start).TotalMilliseconds).ToString());
			}
		}

		internal static string Now() {
			return DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Posts the text as UTF-8 to the root path and returns the body on HTTP 200, otherwise
		/// null; error statuses surface as WebException from GetResponse.
		/// </summary>
		internal static string PostXML(string req_xml) {
			var request = (HttpWebRequest)WebRequest.Create("http://localhost:4444/");
			byte[] bytes = Encoding.UTF8.GetBytes(req_xml);
			request.ContentType = "text/xml; encoding='utf-8'";
			request.ContentLength = bytes.Length;
			request.Method = "POST";
			Stream requestStream = request.GetRequestStream();
			requestStream.Write(bytes, 0, bytes.Length);
			requestStream.Close();
			using(HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			if(response.StatusCode == HttpStatusCode.OK) {
				Stream responseStream = response.GetResponseStream();
				string result;
				using(StreamReader sr = new StreamReader(responseStream)) {
					result = sr.ReadToEnd();
				}
				return result;
			}
			return null;
		}

		internal static string GetReq(string cmd) {
			// Uses the port from ServMgr.I and a 700 ms timeout.
			return GetReq(cmd, ServMgr.I.port, 700);
		}

		/// <summary>
		/// A port replaces the default 4444 in the URL. Null port or timeout keeps the default; the
		/// short overload waits 700 ms.
		/// </summary>
		internal static string GetReq(string cmd, int? port, int? to) {
			var url = "http://localhost:4444/" + cmd;
			if(port.HasValue)
				url = "http://localhost:" + port.Value + "/" + cmd;
			var request = (HttpWebRequest)WebRequest.Create(url);
			// HttpWebRequest.Timeout is in milliseconds.
			if(to.HasValue)
				request.Timeout = to.Value;
			request.Method = "GET";
			using(HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			if(response.StatusCode == HttpStatusCode.OK) {
				Stream responseStream = response.GetResponseStream();
				using(StreamReader sr = new StreamReader(responseStream)) {
					return sr.ReadToEnd();
				}
			}
			return null;
		}

		
		/// <summary>
		/// Sends through Mail with a fixed sender, blind copy, recipient and stored credential.
		/// </summary>
		public static void MailDefault(string subj, string body) {
			Mail(subj, body,
				new MailAddress("server@mail.example", "server"),
				new MailAddress("lab@mail.example", "lab"),
				new MailAddress("support@mail.example", "support"),
				"<password>"
			);
		}
		/// <summary>
		/// Connects over SMTP port 587 with SSL and a 20 second timeout, logging in with the
		/// sender's address.
		/// </summary>
		public static void Mail(string subj, string body, MailAddress fromAddr, MailAddress bccAddr, MailAddress toAddr, string psw) {
			var smtp = new SmtpClient {
				Host = "smtp.mail.example",
				Port = 587,
				DeliveryMethod = SmtpDeliveryMethod.Network,
				Credentials = new NetworkCredential(fromAddr.Address, psw),
				Timeout = 20000,
				EnableSsl = true
			};
			// The message body is cut at the "ЛОГ:" marker when present; the full body goes into
			// the attachment.
			var logPos = body.IndexOf("ЛОГ:");
			using(smtp)
			using(MemoryStream stream = new MemoryStream())
			using(StreamWriter writer = new StreamWriter(stream))
			using(var mssg = new MailMessage(fromAddr, toAddr) {
				Subject = subj,
				Body = (logPos >= 0 ? body.Substring(0, logPos) : body) + "\r\nsee labLOG.txt",
				IsBodyHtml = false
			}) {
				writer.WriteLine(body);
				writer.Flush();
				// Rewinding is needed so the attachment reads the written text from the start; the
				// stream stays open until Send finishes inside the using blocks.
				stream.Position = 0;
				Attachment data = new Attachment(stream, "labLOG.txt", "text/csv");

				mssg.Attachments.Add(data);
				mssg.Bcc.Add(bccAddr);
				smtp.Send(mssg);
			}
		}

	}
}
