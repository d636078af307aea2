/*
 * An exception that carries an ErrorCode, two status bytes and a library error code, with a
 * message built from an optional inner exception and an optional text. Every constructor leads to
 * the three-argument one, which logs the message as an error as soon as the exception is created,
 * even before it is thrown.
 */
using System;
using System.Reflection;
using EvreBex.Utils;

namespace EvreBex.Common {
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public class ServException : Exception {
        /// <summary>
        /// The inner exception is kept in a private field; only its message is exposed, through
        /// Message.
        /// </summary>
        public ServException(ErrorCode ec, Exception ex, string errMsg) {
            ErrCode = ec;
            this.innerEx = ex;
            this.errMsg = errMsg;
            Log.Err(Message);
        }
        public ServException(ErrorCode ec, string err_msg)
            : this(ec, null, err_msg) {
        }
        public ServException(ErrorCode ec, Exception ex)
            : this(ec, ex, null) {
        }

        public ErrorCode ErrCode { get; private set; }
        public byte STE1 { get; set; }
        public byte STE2 { get; set; }
        public int FPLibErrorCode { get; set; }

        string errMsg;
        Exception innerEx;
        public override string Message {
            get {
                // Example: inner message "x" and errMsg "y" give "x", then U.nl, then "y"; when
                // both are null the message is empty.
                return (innerEx == null ? "" : innerEx.Message + U.nl) + (errMsg == null ? "" : errMsg);
            }
        }
    }
}
