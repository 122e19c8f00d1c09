/*
 * Builds YModem packets, always with a CRC16 check: block 0 with the file name and size, numbered
 * data blocks, the EOT byte and an all-NUL block 0. CRC mode uses a 128-byte payload with SOH, and
 * 1K mode a 1024-byte payload with STX. One buffer allocated by the constructor is rewritten and
 * returned by each packet method, so a packet must be sent before the next one is built.
 * SetFileInfo must be called before CreatePathName.
 */
using System;
using MELSAVEL.CSU3.FCT.Controller.XModem;
using MELSAVEL.CSU3.FCT.Controller.XModem.Mode;

namespace MELSAVEL.CSU3.FCT.Controller.YModem.Mode
{
    internal class YModemPacketBase
    {
        #region Constants

        protected const int CRC_PAYLOAD_LENGTH = 128;
        protected const int CRC_CHECKSUM_LENGTH = 2;
        /// <summary>
        /// 133 and 1029 are 3 header bytes plus the payload plus 2 CRC bytes.
        /// </summary>
        protected const int CRC_PACKET_LENGTH = 133;

        protected const int ONE_K_PAYLOAD_LENGTH = 1024;
        protected const int ONE_K_CHECKSUM_LENGTH = 2;
        protected const int ONE_K_PACKET_LENGTH = 1029;

        protected const int SOH_STX_BYTE = 0;
        protected const int BLOCK_NUM_BYTE = 0 + 1;
        protected const int INVERSE_BLOCK_NUM_BYTE = 0 + 2;
        protected const int PAYLOAD_BYTE = 0 + 3;
        protected const int CRC_CHECKSUM_BYTE = 3 + 128;
        protected const int ONE_K_CHECKSUM_BYTE = 3 + 1024;
        #endregion

        #region Fields
        protected string _fileName;     // 傳輸檔案的名稱
        /// <summary>
        /// Kept as the decimal text that goes into block 0.
        /// </summary>
        protected string _fileSize;     // 傳輸檔案的大小
        private int _packetLength;  // 每個封包的總長度
        protected byte[] _packetArray;  // 暫存一個封包的陣列
        protected int _payloadLength;   // 每個封包的資料長度
        protected int _beginCheckSumByte;   // CRC/Checksum的陣列起始索引
        protected YModemMode _mode; // CRC、1K
        #endregion

        #region Properties
        public int PayloadSize
        {
            get { return _payloadLength; }
        }
        #endregion

        public YModemPacketBase(YModemMode mode)
        {
            _mode = mode;
            _payloadLength = (_mode == YModemMode.CRC) ? CRC_PAYLOAD_LENGTH : ONE_K_PAYLOAD_LENGTH;
            _packetLength = (_mode == YModemMode.CRC) ? CRC_PACKET_LENGTH : ONE_K_PACKET_LENGTH;
            _packetArray = new byte[_packetLength];
            // The CRC position follows the payload: byte 131 in CRC mode, 1027 in 1K mode.
            _beginCheckSumByte = (_mode == YModemMode.CRC) ? CRC_CHECKSUM_BYTE : ONE_K_CHECKSUM_BYTE;
        }

        /// <summary>
        /// 產生檔名封包，此封包是為傳送檔案名稱、檔案大小、修改日期，但本模組僅傳送名稱和大小
        /// </summary>
        /// <returns>Packet資訊</returns>
        public byte[] CreatePathName()
        {
            // The NUL fill leaves the rest of block 0 zero after the name and size.
            InitializePayload(XModemControlSymbol.NUL);

            // A missing name or size throws before anything besides the NUL fill is written.
            if (string.IsNullOrEmpty(_fileName) || string.IsNullOrEmpty(_fileSize))  // 檔名或大小沒有設到
            {
                throw new Exception("Lose file profile.");
            }
            else
            {
                // For name a.bin and size 300, the payload starts with a.bin, NUL, 300, NUL,
                // followed by NUL fill. The name and size with both terminators must fit in the
                // payload, or Array.Copy throws. ASCII encoding turns non-ASCII characters into
                // '?'.
                byte[] fileName = System.Text.ASCIIEncoding.ASCII.GetBytes(_fileName + "\0");     // 檔名字串後面要加'\0'
                byte[] fileSize = System.Text.ASCIIEncoding.ASCII.GetBytes(_fileSize + "\0");     // 檔案大小字串後面要加'\0'

                _packetArray[SOH_STX_BYTE] = GetHeaderCode();
                // Block number 0 with complement 0xFF marks this as the file-information block.
                _packetArray[BLOCK_NUM_BYTE] = 0x00;
                _packetArray[INVERSE_BLOCK_NUM_BYTE] = 0xFF;
                Array.Copy(fileName, 0, _packetArray, PAYLOAD_BYTE, fileName.Length);
                Array.Copy(fileSize, 0, _packetArray, PAYLOAD_BYTE + fileName.Length, fileSize.Length);
                // The CRC covers the whole payload, including the fill, not just the name and
                // size.
                int checkSum = GetCheckSum(_packetArray, PAYLOAD_BYTE, _payloadLength);
                _packetArray[_beginCheckSumByte] = (byte)((checkSum >> 8) & 0xFF);
                _packetArray[_beginCheckSumByte + 1] = (byte)((checkSum >> 0) & 0xFF);
            }

            return _packetArray;
        }

        /// <summary>
        /// 產生封包內容
        /// </summary>
        /// <param name="dataArray">來源檔案的陣列</param>
        /// <param name="index">檔案陣列的起始位置</param>
        /// <param name="length">此次要放入的資料長度</param>
        /// <param name="blockNum">現在的封包編號</param>
        /// <returns>Packet</returns>
        public byte[] CreateBody(byte[] dataArray, int index, int length, byte blockNum)
        {
            // Data blocks are padded with CTRLZ, unlike the NUL fill of block 0.
            InitializePayload(XModemControlSymbol.CTRLZ);
            _packetArray[SOH_STX_BYTE] = GetHeaderCode();
            _packetArray[BLOCK_NUM_BYTE] = blockNum;
            _packetArray[INVERSE_BLOCK_NUM_BYTE] = (byte)(0xFF - blockNum);
            // length must not exceed PayloadSize. blockNum and its complement are written as
            // given, so numbering and wrap-around are up to the caller.
            Array.Copy(dataArray, index, _packetArray, PAYLOAD_BYTE, length);
            int checkSum = GetCheckSum(_packetArray, PAYLOAD_BYTE, _payloadLength);
            _packetArray[_beginCheckSumByte] = (byte)((checkSum >> 8) & 0xFF);
            _packetArray[_beginCheckSumByte + 1] = (byte)((checkSum >> 0) & 0xFF);

            return _packetArray;
        }

        /// <summary>
        /// 產生EOT封包
        /// </summary>
        /// <returns>Packet</returns>
        public byte[] CreateEOT()
        {
            // XModem | YModem共用同一個Control Byte
            return new XModemPacketBase(_mode == YModemMode.OneK ? XModem.Mode.XModemMode.OneK : XModem.Mode.XModemMode.CRC).CreateEOT();
        }

        /// <summary>
        /// 產生空字串的檔名封包
        /// </summary>
        /// <returns>Packet</returns>
        public byte[] CreateNullPathName()
        {
            // A block 0 with no file name, all NUL, ends a YModem batch.
            InitializePayload(XModemControlSymbol.NUL);
            _packetArray[SOH_STX_BYTE] = GetHeaderCode();
            _packetArray[BLOCK_NUM_BYTE] = 0x00;
            _packetArray[INVERSE_BLOCK_NUM_BYTE] = 0xFF;
            int checkSum = GetCheckSum(_packetArray, PAYLOAD_BYTE, _payloadLength);
            _packetArray[_beginCheckSumByte] = (byte)((checkSum >> 8) & 0xFF);
            _packetArray[_beginCheckSumByte + 1] = (byte)((checkSum >> 0) & 0xFF);

            return _packetArray;
        }

        /// <summary>
        /// 設定傳送檔案的屬性
        /// </summary>
        /// <param name="fileName">檔案名稱</param>
        /// <param name="fileSize">檔案大小，單位為Byte</param>
        public void SetFileInfo(string fileName, long fileSize)
        {
            _fileName = fileName;
            // Stored as decimal text, so 300 becomes "300". Nothing is checked until
            // CreatePathName.
            _fileSize = fileSize.ToString();
        }

        /// <summary>
        /// 取得Packet前標，1K模式時為STX，其餘為SOH
        /// </summary>
        /// <returns>SOH/STX</returns>
        private byte GetHeaderCode()
        {
            return (_mode == YModemMode.OneK) ? (byte)XModem.XModemControlSymbol.STX : (byte)XModem.XModemControlSymbol.SOH;
        }

        /// <summary>
        /// 產生Packet內容Payload的CRC/Checksum
        /// </summary>
        /// <param name="dataArray">Packet的陣列</param>
        /// <param name="index">開始計算的起始index</param>
        /// <param name="length">CRC/Checksum的資料長度</param>
        /// <returns>CRC</returns>
        private int GetCheckSum(byte[] dataArray, int index, int length)
        { 
            // Both modes use CRC16 over the full payload; this class has no additive checksum.
            return CRC16.Calculate(dataArray, index, length);
        }

        /// <summary>
        /// 以指定的控制字元初始化Payload
        /// </summary>
        private void InitializePayload(XModemControlSymbol symb)
        {
            for (int i = 0; i < _payloadLength; i++)
            {
                _packetArray[PAYLOAD_BYTE + i] = (byte)symb;
            }
        }
    }
}
