using Net.Core.Communication.CAN.CANalyst2;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    /// <summary>
    /// The CAN side of the test: the board sends one extended data frame, which must come back to
    /// it unchanged.
    /// </summary>
    public partial class CCSCanBusTest
    {
        private CanFrame _boardFrame;

        /// <summary>
        /// Takes frames from the adapter one at a time until the board's test frame, so frames
        /// behind it stay in the adapter and each one is answered on a later call.
        /// </summary>
        private bool IsReceivedSpecificPacket()
        {
            while (ControlCANx86.VCI_Receive(DEVICE_TYPE, DEVICE_INDEX, CAN_INDEX, _frameBuffer, 1, 0) == 1)
            {
                if (_frameBuffer[0].ExternFlag == 1 && _frameBuffer[0].RemoteFlag == 0)
                {
                    _boardFrame = _frameBuffer[0];
                    return true;
                }
            }
            return false;
        }

        private void SendCCSCanBusPacketBack()
        {
            ControlCANx86.VCI_Transmit(DEVICE_TYPE, DEVICE_INDEX, CAN_INDEX, ref _boardFrame, 1);
        }
    }
}
