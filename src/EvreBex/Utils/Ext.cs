/*
 * Extension helpers for strings, sockets, exceptions and XML. String helpers trim, pad and parse
 * with fixed formats and cultures; socket helpers test liveness, drain pending bytes, wait for
 * data and connect with a timeout. Exception helpers read the line number or first frame out of
 * the stack trace text. ToXml walks an object's public properties into an XElement tree, recursing
 * into nested objects and passing array properties to getArrayElement.
 */
using static EvreBex.Utils.U;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace EvreBex.Utils {
	internal static class Ext {
		public static String xml(this String text) {
			if (string.IsNullOrEmpty(text)) return "";
			// Nulls are removed and CR/LF become spaces before trimming, so "a\r\nb" yields "a  b"
			// with two spaces.
			return text.Replace("\0", "").Replace("\r", " ").Replace("\n", " ").Trim();
		}

		public static String fix_len(this String text, Int32 len, Char padding) {
			// Pads and then cuts, so "abc" at length 5 gives "abc  " and "abcdef" at length 3
			// gives "abc".
			return text.PadRight(len, padding).Substring(0, len);
		}

		public static Decimal s2d(this String str) {
			// Surrounding spaces and semicolons are stripped first, so "1.5;" parses as 1.5;
			// invalid text throws.
			return Decimal.Parse(str.Trim(' ', ';'), System.Globalization.CultureInfo.InvariantCulture);
		}

		public static String fix_len(this String text, Int32 len) {
			return text.fix_len(len, ' ');
		}

		public static DateTime s2dt(this String str) {
			// Accepts a day-first date alone or followed by a time with minutes or seconds;
			// trailing whitespace is allowed and any other shape throws.
			return DateTime.ParseExact(str, new String[]{"dd-MM-yyyy",
					"dd-MM-yyyy HH:mm", "dd-MM-yyyy HH:mm:ss"},
				System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.AllowTrailingWhite);
		}

		internal static Boolean IsConnected(this Socket s) {
			// Poll waits up to 1000 microseconds; a socket that reads as readable but has no bytes
			// available is treated as closed by the peer.
			return !((s.Poll(1000, SelectMode.SelectRead) && (s.Available == 0)) || !s.Connected);
		}

		internal static void DiscardBuf(this Socket s) {
			if (s.Available > 0) {
				// Reads only what is available at this moment; bytes arriving later stay queued.
				var buf = new Byte[s.Available];
				s.Receive(buf, buf.Length, SocketFlags.None);
			}
		}

		internal static Int32 WaitAvlb(this Socket s, Int32 ms) {
			var startWait = DateTime.Now;
			// Checks every 10 ms and returns 0 if nothing arrived within ms, possibly overshooting
			// by one sleep.
			while (s.Available == 0) {
				Thread.Sleep(10);
				if (((DateTime.Now - startWait).TotalMilliseconds > ms)) break;
			}
			return s.Available;
		}

		internal static void CloseSafe(this Socket s) {
			try {
				s.Close();
			} catch {
			}
		}

		internal static Boolean Connect(this Socket s, String ip, Int32 port, Int32 timeout) {
			var res = s.BeginConnect(ip, port, null, null);
			// False when the attempt has not finished within timeout ms (the attempt keeps
			// running) or has failed.
			if (!res.AsyncWaitHandle.WaitOne(timeout, true)) return false;
			// A failed connect is swallowed here, and Connected decides the result.
			try { s.EndConnect(res); } catch (SocketException) { }
			return s.Connected;
		}

		internal static void Send(this Socket s, params Byte[] bytes) {
			s.Send(bytes);
		}

		internal static void SetKeepAliveEx(this Socket sock) {
		}
		public static Boolean TryParseDec(this String s, out Decimal dec) {
			// Commas become dots before parsing with en-US, so "1,5" gives 1.5, while "1,000.5"
			// becomes "1.000.5" and returns false.
			return decimal.TryParse(s.Replace(",", "."), System.Globalization.NumberStyles.Any, culture, out dec);
		}
		public static String Name2LowerSpaceless(this String s) {
			return s.ToLower().Replace(" ", "");
		}
		public static void Throw(this String err) {
			throw new Exception(err);
		}
		internal static Int32 ErrLine(this Exception ex) {
			var res = 0;
			try {
				// The last ":line " marker belongs to the last frame in the trace; if anything
				// follows its number, TryParse fails and 0 is returned, as it is for a null trace.
				var errLineDecorStart = ex.StackTrace.LastIndexOf(":line ");
				if (errLineDecorStart != -1) {
					var strLn = ex.StackTrace.Substring(errLineDecorStart + (":line ").Length);
					Int32.TryParse(strLn, out res);
				}
			} catch { }
			return res;
		}
		internal static String TraceFirstLine(this Exception ex) {
			var res = "";
			try {
				// Cuts at the first CR; if there is none, or it is at position 0, the whole trace
				// is kept.
				res = "trace:" + ex.StackTrace.Substring(0, ex.StackTrace.IndexOf("\r") > 0 ? ex.StackTrace.IndexOf("\r") : ex.StackTrace.Length);
			} catch { }
			return res;
		}
		internal static void ForEach<T>(this IEnumerable<T> source, Action<T> action) {
			foreach (var item in source)
				action(item);
		}

		internal static String GetAttributeValue2Lower(this XElement xel, String attrName) {
			return GetAttributeValue(xel, attrName).ToLower();
		}
		internal static String GetAttributeValue(this XElement xel, String attrName) {
			// Attribute returns null for a missing attribute, so reading Value then throws.
			return xel.Attribute(attrName).Value;
		}
		static System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("en-US");
		private static readonly Type[] _writeTypes = {
			typeof(String), typeof(DateTime), typeof(Enum), typeof(Decimal), typeof(Guid)
		};

		public static Boolean IsSimpleType(this Type type) {
			return type.IsPrimitive || type.IsEnum || _writeTypes.Contains(type);
		}
		public static XElement ToXml(this Object input) {
			return input.ToXml(null);
		}
		public static XElement ToXml(this Object input, String element) {
			// Returning null lets the caller's Where drop null nested objects, whereas a simple
			// property that is null still yields an empty element.
			if (input == null) return null;
			if (string.IsNullOrEmpty(element))
				element = "object";

			element = XmlConvert.EncodeName(element);
			var res = new XElement(element);
			if (input != null) {
				var ty = input.GetType();
				var props = ty.GetProperties();
				// Array properties get the placeholder "array" and are read again in
				// getArrayElement; other non-simple values recurse under the property's name.
				var propXels = props
					.Select(prop => new { prop, name = XmlConvert.EncodeName(prop.Name) })
					.Select(a => new { a, val = a.prop.PropertyType.IsArray ? "array" : a.prop.GetValue(input, null) })
					.Select(a => new { a, value = a.a.prop.PropertyType.IsArray ? getArrayElement(a.a.prop, (Array) a.a.prop.GetValue(input, null)) :
												IsSimpleType(a.a.prop.PropertyType) ? new XElement(a.a.name, a.val) : a.val.ToXml(a.a.name) });
				var details = propXels
					.Where(a => a.value != null)
					.Select(a => a.value);

				res.Add(details);
			}
			return res;
		}
		private static XElement getArrayElement(PropertyInfo info, Array input) {
			if (input == null) return null;
			var name = XmlConvert.EncodeName(info.Name);
			var res = new XElement(name);
			// Only the first dimension is walked; non-simple items are serialized by ToXml with
			// the default element name "object".
			var Len = input.GetLength(0);
			for (var i = 0; i < Len; i++) {
				var val = input.GetValue(i);
				// Items in an array property named Items become ItemsChild elements; a null item an
				// empty one.
				var child = val == null || IsSimpleType(val.GetType()) ? new XElement(name + "Child", val) : val.ToXml();
				res.Add(child);
			}
			return res;
		}
		public static String InnerXML(this XElement el) {
			// Only child elements are joined; the element's own text nodes and attributes are left
			// out.
			return String.Join(Environment.NewLine, el.Elements().Select(e => e.ToString()).ToArray());
		}
		internal static String RemoveInvalidXMLChars(this String text) {
			if (String.IsNullOrEmpty(text)) return "";
			return _invalidXMLChars.Replace(text, "");
		}
		/// <summary>
		/// Matches unpaired surrogates and control characters other than tab, LF and CR, plus
		/// 0x7F-0x9F, U+FEFF, U+FFFE and U+FFFF.
		/// </summary>
		private static Regex _invalidXMLChars = new Regex(@"(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]|[\uD800-\uDBFF](?![\uDC00-\uDFFF])|[\x00-\x08\x0B\x0C\x0E-\x1F\x7F-\x9F\uFEFF\uFFFE\uFFFF]", RegexOptions.Compiled);
		internal static XNode ToMultilineXmlComment(this IEnumerable<String> ss, String enclosingElementName) {
			var totalcomment = String.Join(nl, ss.ToArray());
			return ToMultilineXmlComment(totalcomment, enclosingElementName);
		}
		internal static XNode ToMultilineXmlComment(this String ss, String enclosingElementName) {
			var cm = new XComment(ss.RemoveInvalidXMLChars());
			if (!String.IsNullOrEmpty(enclosingElementName))
				return new XElement(enclosingElementName.Replace(" ", ""), cm);
			else
				return cm;
		}
	}
}
