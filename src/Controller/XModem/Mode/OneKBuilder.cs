/*
 * Builds 1029-byte XModem-1K blocks: STX header, the block number and its complement, 1024 payload
 * bytes padded with 0x1A, and a two-byte CRC with the high byte first.
 */
using System;

namespace MELSAVEL.CSU3.FCT.Controller.XModem.Mode
{
    internal class OneKBuilder : XModemPacketBase, IXModemPacketBuilder
    {
        public OneKBuilder()
            : base(XModemMode.OneK)
        {
        }

        public byte[] Create(byte[] dataArray, int index, int length, byte packetNum)
        {
            InitializePayload();
            _packetArray[0] = GetHeader();
            _packetArray[1] = packetNum;
            _packetArray[2] = (byte)(0xFF - packetNum);
            // length must not exceed 1024. A shorter final chunk leaves the 0x1A padding written
            // by InitializePayload in place.
            Array.Copy(dataArray, index, _packetArray, 3, length);
            int checkSum = GetCheckSum(_packetArray, 3, ONE_K_PAYLOAD_LENGTH);
            _packetArray[ONE_K_CHECKSUM_BYTE] = (byte)((checkSum >> 8) & 0xFF);
            _packetArray[ONE_K_CHECKSUM_BYTE + 1] = (byte)((checkSum >> 0) & 0xFF);
            return _packetArray;
        }
    }
}
