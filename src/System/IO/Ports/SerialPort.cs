/*
 * A port object built over given input and output streams and optional delegates, so protocol code
 * written for a serial port can run over a stream connection. Reads happen only when the
 * data-available delegate reports data, and ReadByte polls that delegate until ReadTimeout runs
 * out.
 */
using System;
using System.IO;
using System.Linq;
using EvreBex.Utils;


namespace System.IO.Ports
{
    public class SerialPort : IDisposable, Normevio.IPort
    {
        public bool Log { get; set; } = false;

        readonly Stream strIn = null;
        readonly Stream strOut = null;
        readonly Func<bool> isOpen = null;
        readonly Func<bool> isDataAvailable = null;
        readonly Action disconnect = null;
        public SerialPort(Stream streamIn, Stream streamOut, Func<bool> isOpen, Func<bool> isDataAvailable, Action disconnect) {
            this.strIn = streamIn;
            this.strOut = streamOut;
            this.isOpen = isOpen;
            this.isDataAvailable = isDataAvailable;
            this.disconnect = disconnect;
        }

        /// <summary>
        /// A null isOpen delegate means the port always counts as open.
        /// </summary>
        public bool IsOpen => isOpen == null? true : isOpen();
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get ; set ; }
        public int BytesToRead => throw new NotImplementedException();



        /// <summary>
        /// Close and Dispose both just invoke the disconnect delegate, if one was given.
        /// </summary>
        public void Close() {
            if (disconnect != null) disconnect();
        }
        public void Dispose() {
            if (disconnect != null) disconnect();
        }
        /// <summary>
        /// The streams arrive ready in the constructor, so there is nothing to open.
        /// </summary>
        public void Open() {
        }


        public void Write(byte[] data, int offset, int len) {
            strOut.Write(data, offset, len);
        }

        public int Read(byte[] data, int offset, int len) {
            // Returns 0 at once, without blocking, when there is no availability delegate or no
            // data is waiting.
            if (isDataAvailable != null && isDataAvailable()) {
                if (Log) EvreBex.Utils.Log.Info("              trying to read " + len.ToString());
                var received = strIn.Read(data, offset, len); //blocking
                if (Log) EvreBex.Utils.Log.Info("              got " + received.ToString());
                return received;
            }
            return 0;
        }


        public int ReadByte() {
            if (Log) EvreBex.Utils.Log.Info("              ReadByte");
            var started = DateTime.Now;
            // ReadTimeout is in milliseconds; left at its default of 0, the loop never runs and a
            // TimeoutException is thrown straight away.
            while ((DateTime.Now - started).TotalMilliseconds < this.ReadTimeout) {
                if (isDataAvailable != null && isDataAvailable()) return strIn.ReadByte(); //blocking
                if (Log) EvreBex.Utils.Log.Info("              readyte in T.O. wait");
                System.Threading.Thread.Sleep(3);
                var elapsed = (int) (DateTime.Now - started).TotalMilliseconds;
                // After 280 ms a line is logged only when elapsed lands exactly on a multiple of
                // 20, for example 300, so some ticks are skipped.
                if (elapsed >= 280 && elapsed % 20 == 0) EvreBex.Utils.Log.Info("              wait reached: " + elapsed.ToString() + " ms");
            }
            throw new TimeoutException("BT stream read timeout");
        }


        /// <summary>
        /// Drains at most 1024 bytes in a single read; anything beyond that stays in the stream.
        /// </summary>
        public void DiscardInBuffer() {
            if (isDataAvailable != null && isDataAvailable()) {
                var extra = new byte[1024];
                var read = Read(extra, 0, extra.Length);
                if (read > 0) EvreBex.Utils.Log.Info("______________Discarded " + read.ToString() + " bytes from BT");
            }
        }


    }
}
