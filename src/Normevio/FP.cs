using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EvreBex.Server;
using EvreBex.Utils;

namespace Normevio {
	/// <summary>
	/// The fiscal printer's protocol over a LAN socket or a Bluetooth link, both used as an IPort.
	///
	/// The wire:
	///   Ping     0x09, answered with one status byte: 0x40 when ready, plus 0x01 busy, 0x02 out of
	///            paper, 0x04 overheated. On LAN a ping is answered 0x70 (the password is asked for)
	///            until the password and "\n" have come; the ping after them is answered 0x40 when
	///            the password was right, 0x70 when it was wrong.
	///   Command  STX SEQ CMD LENH LENL DATA CS ETX
	///   Reply    STX SEQ STE1 STE2 LENH LENL DATA CS ETX
	///            SEQ   the command's sequence byte, 0x20 to 0x7F; its reply carries the same;
	///            CMD   the command byte, the first character of the command string;
	///            LEN   how many DATA bytes follow, high byte first; DATA is text in TextEncoding;
	///            CS    the sum, modulo 256, of the bytes from SEQ to the last DATA byte;
	///            STE1  the status byte, as a ping's answer;
	///            STE2  0 when the command was done, else the printer's error code.
	///   NACK     0x15, sent instead of a reply when a command's CS is wrong; the command is then
	///            sent again, at most Retries times.
	/// </summary>
	public class FP : IDisposable {
		public const byte STX = 0x02;
		public const byte ETX = 0x03;
		public const byte PING = 0x09;
		public const byte NACK = 0x15;
		const int Retries = 3;

		public enum LogEventType { OpenPort, ClosePort, ReadPing, Read, WritePing, Write }
		/// <summary>
		/// The bytes (null on open and close), the code page to show them in, and what was done.
		/// </summary>
		public event Action<byte[], int, LogEventType> PortLog;

		public static Encoding TextEncoding = defaultEncoding();
		public static int? rw_user_timeout = null;
		public static int? ping_user_to = null;

		public IPort port = null;
		public Socket sock = null;
		public bool TEST = false;
		public bool WillBeReused = false;
		public int save_to = 0;
		public byte[] LastFullRespRaw = new byte[0];
		byte seq = 0x1F;

		static Encoding defaultEncoding() {
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			return Encoding.GetEncoding(1252);
		}

		/// <summary>
		/// Keeps an open port; else wraps the LAN socket that the client connected, or opens the
		/// Bluetooth link to its device.
		/// </summary>
		public void OpenPort(Client cl) {
			if (port != null && port.IsOpen)
				return;
			if (sock != null) {
				var s = sock;
				var stream = new NetworkStream(s);
				port = new SerialPort(stream, stream, () => s.IsConnected(), () => s.Available > 0, () => s.CloseSafe());
			} else {
				if (Client.OpenBT == null)
					throw new FPException(FPLibError.NO_PRINTER);
				var bt = Client.OpenBT(cl.fpSettingsLast.com);
				port = new SerialPort(bt.Item1, bt.Item2, bt.Item3, bt.Item4, bt.Item5);
			}
			port.ReadTimeout = rw_user_timeout ?? 5000;
			log(null, LogEventType.OpenPort);
		}

		public string SendCommandGetString(string command) {
			return TextEncoding.GetString(SendCommand(true, command));
		}

		/// <summary>
		/// Sends the command and reads its reply; returns the reply's data when getData, else null.
		/// Braces that the command string doubles are sent single.
		/// </summary>
		public byte[] SendCommand(bool getData, string command) {
			var text = TextEncoding.GetBytes(command.Replace("{{", "{").Replace("}}", "}"));
			seq = (byte) (seq >= 0x7F ? 0x20 : seq + 1);
			var frame = new List<byte> { STX, seq, text[0], (byte) ((text.Length - 1) >> 8), (byte) (text.Length - 1) };
			frame.AddRange(text.Skip(1));
			frame.Add(checksum(frame, 1, frame.Count - 1));
			frame.Add(ETX);
			port.DiscardInBuffer();
			for (int sent = 1; ; sent++) {
				write(frame.ToArray(), LogEventType.Write);
				byte first;
				do
					first = read(LogEventType.Read);
				while (first != STX && first != NACK);
				if (first == STX)
					return readReply(getData);
				if (sent > Retries)
					throw new FPException(FPLibError.NACK);
			}
		}

		byte[] readReply(bool getData) {
			var reply = new List<byte> { STX };
			for (int i = 0; i < 5; i++)
				reply.Add(read(LogEventType.Read));
			int len = reply[4] << 8 | reply[5];
			for (int i = 0; i < len + 2; i++)
				reply.Add(read(LogEventType.Read));
			LastFullRespRaw = reply.ToArray();
			if (reply[reply.Count - 2] != checksum(reply, 1, 5 + len) || reply[reply.Count - 1] != ETX)
				throw new FPException(FPLibError.CRC);
			if (reply[1] != seq)
				throw new FPException(FPLibError.NBL_NOT_SAME);
			if (reply[3] != 0)
				throw new FPException(reply[3], "The printer reports error 0x" + reply[3].ToString("X2"));
			return getData ? reply.GetRange(6, len).ToArray() : null;
		}

		/// <summary>
		/// Pings until the busy bit clears; past timeout ms it throws BUSY_TIMEOUT, or returns when
		/// not throwOnTimeout.
		/// </summary>
		public void WaitIfBusy(int timeout, bool throwOnTimeout) {
			var started = DateTime.Now;
			while (true) {
				port.DiscardInBuffer();
				write(new[] { PING }, LogEventType.WritePing);
				if ((read(LogEventType.ReadPing) & 0x01) == 0)
					return;
				if ((DateTime.Now - started).TotalMilliseconds > timeout) {
					if (throwOnTimeout)
						throw new FPException(FPLibError.BUSY_TIMEOUT);
					return;
				}
				Thread.Sleep(50);
			}
		}

		/// <summary>
		/// Keeps a port that WillBeReused open; closes any other.
		/// </summary>
		public void Dispose() {
			if (WillBeReused || port == null)
				return;
			try {
				port.Close();
			} finally {
				port = null;
				log(null, LogEventType.ClosePort);
			}
		}

		static byte checksum(IList<byte> bytes, int from, int count) {
			int sum = 0;
			for (int i = from; i < from + count; i++)
				sum += bytes[i];
			return (byte) sum;
		}

		byte read(LogEventType type) {
			int b;
			try {
				b = port.ReadByte();
			} catch (TimeoutException) {
				throw new FPException(FPLibError.TIMEOUT);
			}
			if (b < 0)
				throw new FPException(FPLibError.PORT_NOT_OPEN);
			log(new[] { (byte) b }, type);
			return (byte) b;
		}

		void write(byte[] data, LogEventType type) {
			log(data, type);
			port.Write(data, 0, data.Length);
		}

		void log(byte[] data, LogEventType type) {
			PortLog?.Invoke(data, TextEncoding.CodePage, type);
		}
	}
}
