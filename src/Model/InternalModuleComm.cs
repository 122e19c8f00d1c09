using System;

namespace MELSAVEL.CSU3.FCT.Model
{
    /// <summary>
    /// Internal module communication
    /// Such as Fan board.
    /// </summary>
    class InternalModuleComm
    {
        private const byte FrameID = 0xAA;

        /// <summary>
        /// Builds FrameID | 0x00 | slaveAddress | messageID | length low | length high | data |
        /// checksum, so the packet is always 7 + length bytes; a 1-byte payload gives 8 bytes.
        /// </summary>
        private static byte[] GetInternalCommunicationPacket(byte slaveAddress, byte messageID, int length, byte[] messageData)
        {
            byte checkSum = 0;
            // messageData may be null only when length is 0; otherwise it must hold at least
            // length bytes.
            byte[] packetToSend = new byte[7 + length];

            // build the packet according to protocol
            packetToSend[0] = FrameID;
            // Byte 1 is the sender; the tool always sends as address 0x00, and replies are checked
            // for 0x00 in the destination byte.
            packetToSend[1] = 0x00;
            packetToSend[2] = slaveAddress;
            packetToSend[3] = messageID;
            // Length goes little-endian: 300 gives 0x2C then 0x01.
            packetToSend[4] = (byte)(length % 256);
            packetToSend[5] = (byte)(length / 256);

            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    packetToSend[6 + i] = messageData[i];

                    // calculate the checksum
                    checkSum ^= messageData[i];
                }
            }

            // The checksum is the XOR of the data bytes only; with no data it stays 0.
            packetToSend[6 + length] = checkSum;

            return packetToSend;
        }

        /// <summary>
        /// Checks that a reply came from slaveAdd, is addressed to 0x00, echoes messageID and
        /// carries a matching XOR checksum; length is the count of received bytes in response.
        /// </summary>
        public static bool IsResponsePacketReady(byte slaveAdd, byte messageID, int length, byte[] response)
        {
            int dataLength = 0;
            byte checkSum = 0;

            // Format: FrameID | Source | Destination | Commend | Data Length(2Bytes) | ... | Check Sum
            if (length < 7)
            {
                return false;
            }

            // The data length is read from the reply itself; a reply whose length field counts
            // more bytes than were received is not ready.
            dataLength = response[5] * 256 + response[4];
            if (length < 7 + dataLength)
            {
                return false;
            }

            /* calculate checksum over the data bytes */
            for (int i = 0; i < dataLength; i++)
            {
                checkSum ^= response[6 + i];
            }

            // Source and destination are swapped compared with the request: the slave is the
            // source here.
            if ((response[0] == FrameID) &&
                (response[1] == slaveAdd) &&
                (response[2] == 0x00) &&
                (response[3] == messageID) &&
                (checkSum == response[(length - 1)]))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the data bytes as text in the system default code page; the reply should pass
        /// IsResponsePacketReady first.
        /// </summary>
        public static string ParseFirmwareVersionAck(byte[] response)
        {
            string version = "";
            int length = 0;

            // Format: FrameID | Source | Destination | Commend | Data Length(2Bytes) | ... | Check Sum
            length = response[5] * 256 + response[4];

            version = System.Text.Encoding.Default.GetString(response, 6, length);

            return version;
        }

        /// <summary>
        /// Byte 6 is the first data byte; a value of 1 means the self-test may start.
        /// </summary>
        public static bool IsAllowedToDoSelfTest(byte[] response)
        {
            // Format: FrameID | Source | Destination | Commend | Data Length(2Bytes) | ... | Check Sum
            if (response[6] == 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A status of 2 means the self-test is still running; poll again later.
        /// </summary>
        public static bool IsSelfTestBusy(byte[] response)
        {
            // Format: FrameID | Source | Destination | Commend | Data Length(2Bytes) | ... | Check Sum
            if (response[6] == 2)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same byte as the busy check: 1 means passed, so test for busy before reading this as a
        /// result.
        /// </summary>
        public static bool IsSelfTestSuccess(byte[] response)
        {
            // Format: FrameID | Source | Destination | Commend | Data Length(2Bytes) | ... | Check Sum
            if (response[6] == 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The fail item follows the status byte as a little-endian 16-bit value in data bytes 1
        /// and 2.
        /// </summary>
        public static UInt16 ParseSelfTestFailItem(byte[] response)
        {
            UInt16 failItem = 0;

            // Format: FrameID | Source | Destination | Commend | Data Length(2Bytes) | ... | Check Sum
            failItem = (UInt16)(response[7] + response[8] * 256);

            return failItem;
        }

        //=====================================================
        // Static Packet
        //=====================================================
        public static byte[] GetFanBoardFirmwareVersionPacket()
        {
            // All fan board packets go to slave address 0x02.
            return GetInternalCommunicationPacket(0x02, 0x01, 0, null);
        }

        public static byte[] GetFanBoardSelfTestStatusPacket()
        {
            return GetInternalCommunicationPacket(0x02, 0x32, 0, null);
        }

        public static byte[] GetFanBoarDoSelfTestPacket()
        {
            byte[] messageData = new byte[1];
            messageData[0] = 0x01;

            // The one data byte 0x01 asks the fan board to start its self-test.
            return GetInternalCommunicationPacket(0x02, 0x92, 1, messageData);
        }
    }
}
