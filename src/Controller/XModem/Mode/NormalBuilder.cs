/*
 * Builds 132-byte classic XModem blocks: SOH, the block number and its complement, 128 payload
 * bytes padded with 0x1A, and a one-byte checksum. The checksum is the payload sum modulo 256; for
 * example, 128 bytes of 0x1A sum to 3328, which gives 0x00. The one internal buffer is reused and
 * returned on every call.
 */
using System;

namespace MELSAVEL.CSU3.FCT.Controller.XModem.Mode
{
    internal class NormalBuilder : XModemPacketBase, IXModemPacketBuilder
    {
        public NormalBuilder()
            : base(XModemMode.Normal)
        {
        }

        public byte[] Create(byte[] dataArray, int index, int length, byte packetNum)
        {
            InitializePayload();
            _packetArray[0] = GetHeader();
            _packetArray[1] = packetNum;
            // 0xFF minus the block number equals its bitwise complement; for example, block 1
            // gives 0xFE.
            _packetArray[2] = (byte)(0xFF - packetNum);
            Array.Copy(dataArray, index, _packetArray, 3, length);
            // calculate checksum
            _packetArray[NORM_CHECKSUM_BYTE] = (byte)(GetCheckSum(_packetArray, 3, NORM_PAYLOAD_LENGTH));
            return _packetArray;
        }
    }
}
