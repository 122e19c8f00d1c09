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
        /// Reads what the adapter has received into _frameBuffer and keeps the board's test frame
        /// when it is among them.
        /// </summary>
        private bool IsReceivedSpecificPacket()
        {
            var count = ControlCANx86.VCI_Receive(DEVICE_TYPE, DEVICE_INDEX, CAN_INDEX, _frameBuffer, (uint)_frameBuffer.Length, 0);
            for (var i = 0; i < count; i++)
            {
                if (_frameBuffer[i].ExternFlag == 1 && _frameBuffer[i].RemoteFlag == 0)
                {
                    _boardFrame = _frameBuffer[i];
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
