namespace MELSAVEL.CSU3.FCT.Controller.YModem
{
    /// <summary>
    /// The kind of packet last sent, which tells what the receiver's ACK answers.
    /// </summary>
    public enum YModemStage
    {
        WaitHello,
        PathName,
        Body,
        EOF,
        EOT,
        NullPathName,
        Silence,
    }

    public enum ControlChars : byte
    {
        Acknowledge = 0x06,
        NegativeAcknowledge = 0x15,
        CancelTransmit = 0x18,
        Cchar = 0x43,
    }
}

namespace MELSAVEL.CSU3.FCT.Controller.YModem.Mode
{
    public enum YModemMode
    {
        CRC,
        OneK,
    }

    internal interface IYModemPacketBuilder
    {
    }
}
