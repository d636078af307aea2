using System;

namespace Normevio {
	/// <summary>
	/// ErrorCode below 0x100 is an error that the printer reported (its STE2 byte); from 0x100 on
	/// it is an FPLibError value.
	/// </summary>
	public class FPException : Exception {
		public FPException(int errorCode, string message) : base(message) {
			ErrorCode = errorCode;
		}
		public FPException(FPLibError error) : this((int) error, "FP: " + error) {
		}

		public int ErrorCode { get; private set; }
	}
}
