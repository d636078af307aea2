// Stand-in for the fiscal printer: speaks the wire written at the top of src/Normevio/FP.cs on
// 127.0.0.1 only, LAN on port 8000 with the password 123456 and Bluetooth on port 8001 without one,
// and keeps a small state of its own: the receipt, its sales and their total, and its clock.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FiscalPrinter {
    public class Printer {
        public const int LanPort = 8000;
        public const int BluetoothPort = 8001;
        const string Password = "123456";
        const string ClockFormat = "dd-MM-yy HH:mm:ss";
        // STE2 values: the printer's errors.
        const byte UnknownCommand = 0x01, BadData = 0x02, NoReceiptOpen = 0x03, ReceiptAlreadyOpen = 0x04;

        static readonly Encoding text = codePage1252();
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;
        readonly object sync = new object();
        bool receiptOpen, clockSet;
        int sales;
        decimal total;
        string printType = "0";
        TimeSpan clockOffset = TimeSpan.Zero;
        DateTime printingUntil = DateTime.MinValue;
        /// <summary>Pings received, the keep-alive's among them.</summary>
        public int Pings;

        public static void Main() {
            new Printer().Start();
            Console.WriteLine("Printer stand-in: LAN on 127.0.0.1:" + LanPort + ", Bluetooth on 127.0.0.1:" + BluetoothPort);
            Thread.Sleep(Timeout.Infinite);
        }

        static Encoding codePage1252() {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252);
        }

        public void Start() {
            listen(LanPort, true);
            listen(BluetoothPort, false);
        }

        void listen(int port, bool lan) {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            background(() => {
                while (true) {
                    var client = listener.AcceptTcpClient();
                    background(() => serve(client, lan));
                }
            });
        }

        static void background(ThreadStart work) {
            new Thread(work) { IsBackground = true }.Start();
        }

        void serve(TcpClient client, bool lan) {
            bool authorized = !lan;
            string password = null;
            var typed = new StringBuilder();
            try {
                using (client)
                using (var s = client.GetStream()) {
                    int b;
                    while ((b = s.ReadByte()) >= 0) {
                        if (b == 0x09) {
                            if (!authorized && password != null)
                                authorized = password == Password;
                            password = null;
                            Interlocked.Increment(ref Pings);
                            var answer = authorized ? status() : (byte) 0x70;
                            Console.WriteLine("ping, answered 0x" + answer.ToString("X2"));
                            s.WriteByte(answer);
                        } else if (!authorized) {
                            if (b == '\n') {
                                password = typed.ToString();
                                typed.Clear();
                            } else
                                typed.Append((char) b);
                        } else if (b == 0x02)
                            frame(s);
                    }
                }
            } catch (IOException) {
            }
        }

        /// <summary>
        /// The stub only ever adds the busy bit, for 300 ms after a receipt is closed, to 0x40. It
        /// never sets the out-of-paper 0x02 or overheated 0x04 bits that FP's wire describes.
        /// </summary>
        byte status() {
            return (byte) (0x40 | (DateTime.Now < printingUntil ? 0x01 : 0));
        }

        void frame(Stream s) {
            var head = read(s, 4);
            int len = head[2] << 8 | head[3];
            var data = read(s, len);
            var tail = read(s, 2);
            if ((byte) (head.Sum(b => b) + data.Sum(b => b)) != tail[0] || tail[1] != 0x03) {
                s.WriteByte(0x15);
                return;
            }
            byte error;
            string answer;
            lock (sync)
                answer = handle(head[1], text.GetString(data), out error);
            Console.WriteLine("command 0x" + head[1].ToString("X2") + (error == 0 ? " done" : " error 0x" + error.ToString("X2")));
            var body = text.GetBytes(answer);
            var reply = new byte[] { head[0], status(), error, (byte) (body.Length >> 8), (byte) body.Length }.Concat(body).ToList();
            reply.Add((byte) reply.Sum(b => b));
            reply.Insert(0, 0x02);
            reply.Add(0x03);
            s.Write(reply.ToArray(), 0, reply.Count);
        }

        static byte[] read(Stream s, int count) {
            var buf = new byte[count];
            for (int got = 0, n; got < count; got += n)
                if ((n = s.Read(buf, got, count - got)) == 0)
                    throw new IOException("link closed");
            return buf;
        }

        string handle(byte command, string data, out byte error) {
            error = 0;
            var fields = data.Split(';');
            switch (command) {
                case 0x20: // status: bit 0 receipt open, 1 it has sales, 2 printing; then bit 0 clock set
                    return new string(new[] {
                        (char) (0x40 | (receiptOpen ? 1 : 0) | (receiptOpen && sales > 0 ? 2 : 0) | (DateTime.Now < printingUntil ? 4 : 0)),
                        (char) (0x40 | (clockSet ? 1 : 0)) });
                case 0x30: // open a receipt: operator number; operator password; print type
                    int oper;
                    if (receiptOpen)
                        error = ReceiptAlreadyOpen;
                    else if (fields.Length != 3 || !int.TryParse(fields[0], out oper) || oper < 1 || oper > 20 || (fields[2] != "0" && fields[2] != "1"))
                        error = BadData;
                    else {
                        receiptOpen = true;
                        sales = 0;
                        total = 0;
                        printType = fields[2];
                    }
                    return "";
                case 0x31: // sell: name; price, then *quantity when given
                    decimal price, quantity = 1;
                    var amounts = fields.Length == 2 ? fields[1].Split('*') : new string[0];
                    if (!receiptOpen)
                        error = NoReceiptOpen;
                    else if (amounts.Length == 0 || amounts.Length > 2 || !decimal.TryParse(amounts[0], NumberStyles.Number, inv, out price)
                        || (amounts.Length == 2 && !decimal.TryParse(amounts[1], NumberStyles.Number, inv, out quantity)))
                        error = BadData;
                    else {
                        sales++;
                        total += price * quantity;
                    }
                    return "";
                case 0x38: // close the receipt, and print it
                    if (!receiptOpen)
                        error = NoReceiptOpen;
                    else {
                        receiptOpen = false;
                        printingUntil = DateTime.Now.AddMilliseconds(300);
                    }
                    return "";
                case 0x48: // set the clock
                    DateTime set;
                    if (!DateTime.TryParseExact(data, ClockFormat, inv, DateTimeStyles.None, out set))
                        error = BadData;
                    else {
                        clockOffset = set - DateTime.Now;
                        clockSet = true;
                    }
                    return "";
                case 0x68: // read the clock
                    return (DateTime.Now + clockOffset).ToString(ClockFormat, inv);
                case 0x72: // the receipt: open; sales; their total; print type
                    return (receiptOpen ? "1" : "0") + ";" + sales + ";" + total.ToString("0.00", inv) + ";" + printType;
                default:
                    error = UnknownCommand;
                    return "";
            }
        }
    }
}
