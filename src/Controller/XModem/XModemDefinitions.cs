/*
 * Shared definitions for the XModem and YModem senders: the upload states that a handler reports,
 * the kinds of reply, the control bytes, the XModem modes and the packet builder interface.
 */
namespace MELSAVEL.CSU3.FCT.Controller.XModem
{
    public enum XModemUploadState
    {
        Idle,
        WaitForRequest,
        GotResponse,
        TransmitAndWaitForResponse,
        Uploading,
        EOT,
        Finish,
        Cancel,
        OverRange,
        RetryFailed,
        WaitForRequestTimeout,
        WaitForResponseTimeout,
    }

    /// <summary>
    /// What the receiver's last reply answered, so the sender knows which packet comes next.
    /// </summary>
    public enum AcknowledgeType
    {
        Request,
        ACK_PATHNAME,
        ACK_BODY,
        ACK_EOF,
        ACK_EOT,
        ACK_NULL_PATHNAME,
        NAK,
        CAN,
    }

    public enum XModemControlSymbol : byte
    {
        NUL = 0x00,
        SOH = 0x01,
        STX = 0x02,
        EOT = 0x04,
        ACK = 0x06,
        NAK = 0x15,
        CAN = 0x18,
        CTRLZ = 0x1A,
        /// <summary>
        /// The receiver sends an ASCII 'C' instead of NAK to ask for CRC-16 checks.
        /// </summary>
        C = 0x43,
    }
}

namespace MELSAVEL.CSU3.FCT.Controller.XModem.Mode
{
    public enum XModemMode
    {
        Normal,
        CRC,
        OneK,
    }

    /// <summary>
    /// Each mode supplies its own builder. PayloadSize tells the sender how many file bytes one
    /// Create call takes.
    /// </summary>
    internal interface IXModemPacketBuilder
    {
        int PayloadSize { get; }
        byte[] Create(byte[] dataArray, int index, int length, byte packetNum);
        byte[] CreateEOT();
    }
}
