/*
 * Numeric error codes grouped by origin: server faults, a single fiscal printer exception, and
 * client request faults, with OK as zero for success.
 */
namespace EvreBex.Common {

    [System.Reflection.Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum ErrorCode {
        OK = 0,
        // Server
        ServMismatchBetweenDefinitionAndFPResult = 9,
        /// <summary>
        /// Every value is explicit, so gaps such as 13 to 18 are allowed; server codes lie between
        /// 9 and 38, and client codes start at 50.
        /// </summary>
        ServDefMissing = 10,
        ServArgDefMissing = 11,
        ServCreateCmdString = 12,
        ServUndefined = 19,
        ServInvalidInstruction = 25,
        ServSockConnectionFailed = 30,
        ServTCPAuth = 31,
        ServWrongTcpConnSettings = 32,
        ServWrongSerialPortConnSettings = 33,
        ServWaitOtherClientCmdProcessingTimeOut = 34, 
        ServDisconnectOtherClientErr = 35,
        ServFileServerError = 37,
        ServNewCmdCancelledBecousePreviousOneFromSameClientIsStillProcessing = 38,

        // Fiscall Printer
        FPException = 40,

        //Client 
        ClientArgDefMissing = 50,
        ClientAttrDefMissing = 51,
        ClientArgValueWrongFormat = 52,
        ClientSettingsNotInitialized = 53,
        ClientInvalidGetFormat = 62,
        ClientInvalidPostFormat = 63
    }
}
