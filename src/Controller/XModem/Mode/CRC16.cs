/*
 * Computes the 16-bit CRC used by the XModem and YModem packets, with polynomial 0x1021 and a zero
 * start value, shifting data bits in most significant first. Calculate feeds each byte through
 * UpdateCRC16 and then two zero bytes. The zero bytes flush the register, so the result equals the
 * standard non-augmented CRC-16/XMODEM value.
 */
namespace MELSAVEL.CSU3.FCT.Controller.XModem.Mode
{
    internal class CRC16
    {
        public static ushort Calculate(byte[] dataArray, int offset, int length)
        {
            uint index = 0;
            ushort crcValue = 0;

            for (index = 0; index < length; index++)
            {
                crcValue = UpdateCRC16(crcValue, dataArray[index + offset]);
            }

            crcValue = UpdateCRC16(crcValue, 0);
            crcValue = UpdateCRC16(crcValue, 0);
            return crcValue;
        }

        private static ushort UpdateCRC16(ushort crcIn, byte dataByte)
        {
            uint crc = crcIn;
            // Bit 8 is a marker: after eight left shifts it reaches bit 16 and ends the loop, so
            // each call processes exactly the eight data bits, most significant first.
            uint input = (uint)dataByte | 0x100;

            do
            {
                crc <<= 1;
                input <<= 1;
                if ((input & 0x100) == 0x100)
                {
                    crc += 1;
                }
                // Bits above 15 are never shifted back down, so they only linger until the final
                // ushort cast drops them.
                if ((crc & 0x10000) == 0x10000)
                {
                    crc ^= 0x1021;
                }
            } while (!((input & 0x10000) == 0x10000));

            return (ushort)crc;
        }
    }
}
