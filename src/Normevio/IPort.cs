namespace Normevio {
	/// <summary>
	/// The printer link as FP and the server use it: a serial port, or streams shaped like one
	/// (System.IO.Ports.SerialPort).
	/// </summary>
	public interface IPort {
		bool IsOpen { get; }
		int ReadTimeout { get; set; }
		void Write(byte[] data, int offset, int len);
		int Read(byte[] data, int offset, int len);
		int ReadByte();
		void DiscardInBuffer();
		void Close();
	}
}
