/*
 * Shared enums for argument kinds and for fiscal printer change types, library errors, payment
 * types and text alignment. Where values are written out they are fixed, and the rest follow
 * declaration order.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Reflection.Emit;
using EvreBex.Common;


namespace EvreBex.Lab {
    [System.Reflection.Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum ArgType {
        /// <summary>
        /// With no explicit values these run from 0 to 8 in order, so inserting or reordering
        /// members renumbers every later member.
        /// </summary>
        OptionHardcoded,
        Text,
        Decimal,
        Decimal_plus_80h,
        Decimal_with_format,
        Option,
        Flags,
        DateTime,
        Base64
    }
}

namespace Normevio {
    public enum FPChangeType {
        Cash = 0,
        SameAsPayment = 1,
        ForeignCurrency = 2
    }

    public enum FPLibError {
        /// <summary>
        /// Error values start at 256, apart from SUCCESS, and skip 264 and 268.
        /// </summary>
        SUCCESS = 0,
        UNDEFINED = 256,
        BAD_INPUT_DATA = 257,
        TIMEOUT = 258,
        NACK = 259,
        CRC = 260,
        BAD_RECEIPT = 261,
        BAD_RESPONSE = 262,
        RETRIED = 263,
        NO_PRINTER = 265,
        PRINTER_BUSY = 266,
        NBL_NOT_SAME = 267,
        BUSY_TIMEOUT = 269,
        UNKNOWN_DEVICE = 270,
        PORT_NOT_OPEN = 271,
        PAPER_EMPTY = 272,
        FP_HAS_OPEN_SOCK_CONN_AND_REFUSES_NEW_ONE = 273,
        WRONG_ZFP_TCP_PASSWORD = 274,
        FP_WAIT_PSW = 275
    }

    public enum FPPaymentType {
        Cash = 0,
        Card = 1,
        Cheque = 2,
        Coupon = 3,
        ForeignCurrency = 4
    }

    public enum FPTextAlign {
        Center = 0,
        Right = 1,
        Left = 2
    }
}
