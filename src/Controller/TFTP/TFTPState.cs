/*
 * Lists the phases of a TFTP transfer, from Init to Finished or Error.
 */
namespace MELSAVEL.CSU3.FCT.Controller.TFTP
{
    public enum TFTPState
    {
        Init,
        Receiving,
        Transmitting,
        Finished,
        Error,
        Cancelling,
    }
}
