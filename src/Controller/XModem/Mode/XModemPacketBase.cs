/*
 * Holds the packet layout shared by the three XModem builders and the buffer they fill. The
 * constructor picks payload and packet sizes from the mode, and any mode other than Normal or CRC
 * takes the 1K sizes. It allocates one packet array, which every Create call of a subclass
 * rewrites. Subclasses call InitializePayload, then write the header from GetHeader, the block
 * numbers, the data and the value from GetCheckSum.
 */
using MELSAVEL.CSU3.FCT.Controller.XModem;

namespace MELSAVEL.CSU3.FCT.Controller.XModem.Mode
{
    internal class XModemPacketBase
    {
        protected const int NORM_PAYLOAD_LENGTH = 128;
        protected const int CRC_PAYLOAD_LENGTH = 128;
        protected const int ONE_K_PAYLOAD_LENGTH = 1024;

        protected const int NORM_CHECKSUM_LENGTH = 1;
        protected const int CRC_CHECKSUM_LENGTH = 2;
        protected const int ONE_K_CHECKSUM_LENGTH = 2;

        /// <summary>
        /// Header, block number and inverted block number, plus payload and check bytes: 132, 133
        /// and 1029 bytes.
        /// </summary>
        protected const int NORM_PACKET_LENGTH = 1 + 1 + 1 + NORM_PAYLOAD_LENGTH + NORM_CHECKSUM_LENGTH;
        protected const int CRC_PACKET_LENGTH = 1 + 1 + 1 + CRC_PAYLOAD_LENGTH + CRC_CHECKSUM_LENGTH;
        protected const int ONE_K_PACKET_LENGTH = 1 + 1 + 1 + ONE_K_PAYLOAD_LENGTH + ONE_K_CHECKSUM_LENGTH;

        protected const int SOH_STX_BYTE = 0;
        protected const int BLOCK_NUM_BYTE = 0 + 1;
        protected const int INVERSE_BLOCK_NUM_BYTE = 0 + 2;
        protected const int PAYLOAD_BYTE = 0 + 3;
        protected const int NORM_CHECKSUM_BYTE = (3 + 128);
        protected const int CRC_CHECKSUM_BYTE = (3 + 128);
        protected const int ONE_K_CHECKSUM_BYTE = (3 + 1024);

        protected XModemMode _mode;
        private int _payloadLength;
        private int _packetLength;
        protected byte[] _packetArray;

        public int PayloadSize
        {
            get { return _payloadLength; }
        }

        public XModemPacketBase(XModemMode mode)
        {
            _mode = mode;
            _payloadLength = (mode == XModemMode.Normal) ? NORM_PAYLOAD_LENGTH : ((mode == XModemMode.CRC) ? CRC_PAYLOAD_LENGTH : ONE_K_PAYLOAD_LENGTH);
            _packetLength = (mode == XModemMode.Normal) ? NORM_PACKET_LENGTH : ((mode == XModemMode.CRC) ? CRC_PACKET_LENGTH : ONE_K_PACKET_LENGTH);
            _packetArray = new byte[_packetLength];
        }

        /// <summary>
        /// EOT is sent alone in a new array, so the shared packet buffer does not affect it.
        /// </summary>
        public byte[] CreateEOT()
        {
            return new byte[1] { (byte)XModemControlSymbol.EOT };
        }

        protected void InitializePayload()
        {
            // Only the payload area is reset, because Create always overwrites the header and
            // check bytes. The 0x1A fill pads a final block that is shorter than the payload size.
            for (int i = 0; i < _payloadLength; i++)
            {
                _packetArray[PAYLOAD_BYTE + i] = 0x1A; // Default value is 0x1A
            }
        }

        protected byte GetHeader()
        {
            return (_mode == XModemMode.OneK) ? (byte)XModemControlSymbol.STX : (byte)XModemControlSymbol.SOH;
        }

        protected int GetCheckSum(byte[] dataArray, int index, int length)
        {
            int checkSum = 0;

            // Normal mode returns the full int sum, and the caller keeps its low byte. CRC and 1K
            // modes both return the CRC16 of the payload.
            if (_mode == XModemMode.Normal)
            {
                for (int i = 0; i < length; i++)
                {
                    checkSum += dataArray[index + i];
                }
            }
            else if (_mode == XModemMode.CRC)
            {
                checkSum = CRC16.Calculate(dataArray, index, length);
            }
            else
            {
                checkSum = CRC16.Calculate(dataArray, index, length);
            }

            return checkSum;
        }
    }
}
