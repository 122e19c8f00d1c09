/*
 * Builds 133-byte CRC-mode XModem blocks: SOH, the block number and its complement, 128 payload
 * bytes padded with 0x1A, then the CRC with the high byte first. The returned array is the
 * builder's own buffer, so each Create overwrites the previous packet.
 */
using System;

namespace MELSAVEL.CSU3.FCT.Controller.XModem.Mode
{
    internal class CRCBuilder : XModemPacketBase, IXModemPacketBuilder
    {
        public CRCBuilder()
            : base(XModemMode.CRC)
        {
        }

        public byte[] Create(byte[] dataArray, int index, int length, byte packetNum)
        {
            InitializePayload();
            _packetArray[0] = GetHeader();
            _packetArray[1] = packetNum;
            _packetArray[2] = (byte)(0xFF - packetNum);
            Array.Copy(dataArray, index, _packetArray, 3, length);
            int checkSum = GetCheckSum(_packetArray, 3, CRC_PAYLOAD_LENGTH);
            _packetArray[CRC_CHECKSUM_BYTE] = (byte)((checkSum >> 8) & 0xFF);
            _packetArray[CRC_CHECKSUM_BYTE + 1] = (byte)((checkSum >> 0) & 0xFF);
            return _packetArray;
        }
    }
}
