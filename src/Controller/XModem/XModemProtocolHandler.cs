/*
 * Sends a file held in memory to a receiver with the XModem protocol. OpenFile loads the whole
 * file, and Upload starts a BackgroundWorker whose loop polls every 10 ms. PushReceivedData is
 * called with bytes read from the link; it turns the receiver's reply into _ackType and sets
 * _uploadState to GotResponse. The loop then builds the next, repeated or EOT packet, hands it to
 * the TransmitData event and waits again with a timeout. The final state reaches StateUpdated when
 * the worker completes, and ProgressChanged reports the percent sent.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MELSAVEL.CSU3.FCT.Controller.XModem.Mode;

namespace MELSAVEL.CSU3.FCT.Controller.XModem
{
    public class XModemProtocolHandler
    {
        #region Delegates

        public delegate void ProgressChangedEventHandler(int val);

        public delegate void StateUpdatedEventHandler(XModemUploadState state);

        public delegate void TransmitDataEventHandler(byte[] dataArray);
        #endregion

        #region Events

        public event ProgressChangedEventHandler ProgressChanged;

        public event StateUpdatedEventHandler StateUpdated;

        public event TransmitDataEventHandler TransmitData;
        #endregion

        #region Constants

        /// <summary>
        /// The receiver has 30 s to send its first C or NAK and 3 s to answer each packet. A
        /// timeout ends the upload without a retry.
        /// </summary>
        private const int WAIT_REQUEST_TIMEOUT = 30 * 1000;
        private const int WAIT_RESPONSE_TIMEOUT = 3 * 1000;
        #endregion

        #region Fields
        private BackgroundWorker _mainThread;
        private IXModemPacketBuilder _packetBuilder;
        private XModemUploadState _uploadState;  // 判斷現在傳輸狀態
        private AcknowledgeType _ackType;
        private Stopwatch _timeoutCounter;  // 等待回應的超時計數器

        private byte[] _dataArray;  // 儲存完整檔案的陣列
        private int _dataOffset;    // 區分當前已傳送了多少檔案Data
        private int _payloadSize;   // 每個封包的資料放置大小
        private byte _packetNum;    // 現在是第幾個封包

        private bool _isUploading;  // 正在傳輸中
        private bool _isEOF;        // End of File，判斷檔案是否填塞完畢
        private bool _isEOT;        // End of Transmition，最後的結束封包狀態
        private bool _isManulStop;  // 手動停止
        #endregion

        /// <summary>
        /// 此工作緒負責處理傳輸狀態的更新，並驅動傳輸封包的動作
        /// </summary>
        private void _mainThread_DoWork(object sender, DoWorkEventArgs e)
        {
            // Each run resets the flags, so state left by an earlier run that ended by timeout or
            // cancel does not carry over.
            _isUploading = true;
            _isManulStop = false;
            _isEOF = false;
            _isEOT = false;

            // 進入此迴圈後就不斷更新傳輸狀態
            // 一般運作時，會是WaitForRequest開始，當接收端有收到C/NAK時，會將狀態轉成GotRequest，代表要開始傳輸檔案了
            // 此時會把狀態設為TransmitAndWaitForResponse，並傳出封包，等待回應是否成功收到封包
            // 如果收到ACK，就把狀態改回GotRequest繼續傳下個封包，並且繼續此狀態轉換迴圈
            // 如果收到NAK，就把狀態改回GotRequest重傳相同的封包，並且繼續此狀態轉換迴圈
            // 如果收到CAN，就把狀態改為Cancel，並且中斷此狀態轉換迴圈

            _uploadState = XModemUploadState.WaitForRequest;   // 最初狀態為等待請求
            _timeoutCounter.Stop();
            _timeoutCounter.Reset();
            _timeoutCounter.Start();
            while (_mainThread != null && !_mainThread.CancellationPending)
            {
                // PushReceivedData sets GotResponse from the caller's thread. The stopwatch is
                // stopped and cleared here and restarted only after the next packet is handed out,
                // so each 3 s wait begins at transmission.
                if (_uploadState == XModemUploadState.GotResponse)
                {
                    _timeoutCounter.Stop();
                    _timeoutCounter.Reset();

                    byte[] packet = null;
                    if (_ackType == AcknowledgeType.Request)   // 接收端發出了請求，要開始傳檔案
                    {
                        // A request restarts at block 1 and offset 0. CheckEOF sets _payloadSize
                        // and marks a file that fits in one block as EOF; for example, a 100-byte
                        // file goes out as one block with 28 padding bytes.
                        _packetNum = 0x01;
                        _dataOffset = 0;
                        CheckEOF();
                        packet = _packetBuilder.Create(_dataArray, _dataOffset, _payloadSize, _packetNum);
                        StateUpdated?.Invoke(XModemUploadState.Uploading);
                    }
                    else if (_ackType == AcknowledgeType.ACK_BODY)    // 傳送方收到ACK回應，代表上個封包接收端有收到
                    {
                        // The block number advances before the offset. If the offset has passed
                        // the end of the file, the loop stops with OverRange.
                        CountPacketNum();
                        if (NextPayload())
                        {
                            packet = _packetBuilder.Create(_dataArray, _dataOffset, _payloadSize, _packetNum);
                        }
                        else
                        {
                            _uploadState = XModemUploadState.OverRange;
                            break;
                        }
                    }
                    else if (_ackType == AcknowledgeType.ACK_EOF)   // Body全傳完了，收到這看，再回傳EOT模式
                    {
                        // After the final data block is acknowledged, the single EOT byte is sent,
                        // and _isEOT makes PushReceivedData treat the next ACK as ACK_EOT.
                        packet = _packetBuilder.CreateEOT();
                        _isEOT = true;  // 切成EOT Mode
                    }
                    else if (_ackType == AcknowledgeType.ACK_EOT)   // EOT傳完了，收到這看，就是傳輸完畢。結束此Task
                    {
                        // An ACK for EOT completes the upload: the loop ends with state EOT, which
                        // RunWorkerCompleted reports.
                        _isEOF = false;
                        _isEOT = false;
                        _uploadState = XModemUploadState.EOT;
                        break;
                    }
                    else if (_ackType == AcknowledgeType.NAK)    // 傳送方有收到非ACK的封包，或格式不正確。NAK
                    {
                        // A NAK for the EOT gets the EOT again, not the last data block.
                        packet = _isEOT ? _packetBuilder.CreateEOT() : _packetBuilder.Create(_dataArray, _dataOffset, _payloadSize, _packetNum);
                    }
                    else if (_ackType == AcknowledgeType.CAN)
                    {
                        _uploadState = XModemUploadState.Cancel;    // 接收端取消傳輸
                        break;
                    }

                    // Every branch that does not break reaches here. The state is switched before
                    // TransmitData because PushReceivedData only accepts replies in this state, so
                    // a reply that arrives during the send is still taken.
                    _uploadState = XModemUploadState.TransmitAndWaitForResponse;   // 傳送檔案封包，並等待回應
                    TransmitDataCallback(packet);
                    _timeoutCounter.Start();
                }
                else if (_uploadState == XModemUploadState.WaitForRequest)
                {
                    // Reached only while no C or NAK has arrived. Once 30 s have passed since the
                    // start, the loop ends with WaitForRequestTimeout.
                    if (_timeoutCounter.ElapsedMilliseconds >= WAIT_REQUEST_TIMEOUT)
                    {
                        _uploadState = XModemUploadState.WaitForRequestTimeout;
                        break;
                    }
                }
                else if (_uploadState == XModemUploadState.TransmitAndWaitForResponse)
                {
                    if (_timeoutCounter.ElapsedMilliseconds >= WAIT_RESPONSE_TIMEOUT)
                    {
                        _uploadState = XModemUploadState.WaitForResponseTimeout;
                        break;
                    }
                }

                // Stop only sets _isManulStop, which is checked once per pass. Cancellation
                // therefore takes effect within about one 10 ms poll, after any packet already
                // sent in this pass.
                if (_isManulStop)
                {
                    _uploadState = XModemUploadState.Cancel;
                    break;
                }

                // Joining the current thread with a timeout just blocks for 10 ms, which sets the
                // polling interval.
                Thread.CurrentThread.Join(10);
            }

            // Clearing _isUploading makes PushReceivedData ignore further bytes. The result state
            // reaches RunWorkerCompleted through e.Result.
            _isUploading = false;
            _isManulStop = false;
            _timeoutCounter.Stop();
            _timeoutCounter.Reset();
            e.Result = _uploadState;
        }

        private void _mainThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A worker that threw has no result: the upload ends as cancelled.
            if (e.Error != null)
            {
                // Reading e.Result when Error is set throws, so this path reports Cancel without
                // touching it. It also clears _isUploading, which DoWork never reached.
                _isUploading = false;
                StateUpdated?.Invoke(XModemUploadState.Cancel);
                return;
            }
            // Uploading is raised from the worker thread, while this final state is raised in
            // RunWorkerCompleted, so handlers may run on different threads.
            StateUpdated?.Invoke((XModemUploadState)e.Result);
        }

        /// <summary>
        ///  傳輸是否啟動
        /// </summary>
        public bool IsUploading
        {
            get { return _isUploading; }
        }

        /// <summary>
        /// 建構子只能設定傳輸模式
        /// </summary>
        public XModemProtocolHandler(XModemMode mode)
        {
            // The builder is chosen here, so the constructor's mode is used for every upload.
            InitializeComponent();
            InitializePacketBuilder(mode);
        }

        /// <summary>
        /// 開啟檔案，並讀取其資料至陣列
        /// </summary>
        public bool OpenFile(string filePath)
        {
            // The whole file is read into _dataArray. A missing file returns false and leaves any
            // earlier data in place. OpenFile must succeed before Upload, because the worker reads
            // the length of _dataArray.
            if (File.Exists(filePath) == true)
            {
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    _dataArray = new byte[fileStream.Length];
                    fileStream.Read(_dataArray, 0, _dataArray.Length);
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 開始傳輸，在已有檔案資料情況下
        /// </summary>
        public bool Upload()
        {
            // A fresh worker is created for each run and the old one is unhooked. While a run is
            // active, Upload returns false and changes nothing.
            if (_mainThread.IsBusy == false)
            {
                InitializeMainThread();
                _mainThread.RunWorkerAsync();
                return true;
            }

            return false;
        }

        /// <summary>
        /// 接收端回傳數據，在此判斷格式是否正確
        /// </summary>
        /// <param name="dataArray">接收端回傳的byte陣列</param>
        /// <returns>此封包是否有效</returns>
        public bool PushReceivedData(byte[] dataArray)
        {
            if (_isUploading == false)
            {
                return false;
            }
            else
            {
                // Only the first byte of each chunk is examined. Bytes are ignored unless the loop
                // is waiting for a request or a packet response, and unrecognized bytes leave the
                // timer running. While uploading, the method returns true whether or not the byte
                // was used.
                byte data = dataArray[0];
                if (_uploadState == XModemUploadState.WaitForRequest)
                {
                    if (data == (byte)XModemControlSymbol.NAK || data == (byte)XModemControlSymbol.C)
                    {
                        // A builder from the constructor is kept whatever the request byte is.
                        // Only when no builder exists does NAK choose Normal and C choose CRC.
                        if (_packetBuilder == null)
                        {
                            XModemMode mode = (data == (byte)XModemControlSymbol.NAK) ? XModemMode.Normal : XModemMode.CRC;
                            InitializePacketBuilder(mode);
                        }
                        _ackType = AcknowledgeType.Request;
                        _uploadState = XModemUploadState.GotResponse;
                    }
                }
                else if (_uploadState == XModemUploadState.TransmitAndWaitForResponse)
                {
                    // The order matters: an ACK while _isEOF is set acknowledges the last data
                    // block, one while _isEOT is set acknowledges EOT, and any other ACK
                    // acknowledges a middle block. Each flag is cleared as it is used, so the next
                    // ACK does not match the same branch.
                    if (_isEOF == true && data == (byte)XModemControlSymbol.ACK)
                    {
                        _ackType = AcknowledgeType.ACK_EOF;
                        _uploadState = XModemUploadState.GotResponse;
                        _isEOF = false;
                    }
                    else if (_isEOT == true && data == (byte)XModemControlSymbol.ACK)
                    {
                        _ackType = AcknowledgeType.ACK_EOT;
                        _uploadState = XModemUploadState.GotResponse;
                        _isEOT = false;
                    }
                    else if (data == (byte)XModemControlSymbol.ACK)
                    {
                        _ackType = AcknowledgeType.ACK_BODY;
                        _uploadState = XModemUploadState.GotResponse;
                    }
                    else if (data == (byte)XModemControlSymbol.NAK)
                    {
                        _ackType = AcknowledgeType.NAK;
                        _uploadState = XModemUploadState.GotResponse;
                    }
                    else if (data == (byte)XModemControlSymbol.CAN)
                    {
                        _ackType = AcknowledgeType.CAN;
                        _uploadState = XModemUploadState.GotResponse;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// 停止傳送
        /// </summary>
        public void Stop()
        {
            _isManulStop = true;
        }

        /// <summary>
        /// 檢查檔案是否填塞完畢
        /// </summary>
        private bool CheckOverRange()
        {
            return _dataOffset >= _dataArray.Length;
        }

        /// <summary>
        /// 檢查檔案填塞的剩餘部份大小，如果小於一規定大小，視為End of File
        /// </summary>
        private void CheckEOF()
        {
            // Example with a 300-byte file and 128-byte payloads: offsets 0 and 128 send full
            // blocks. At offset 256 the sum 384 reaches the length, so _isEOF is set and
            // _payloadSize becomes 44, leaving 84 padding bytes.
            _isEOF = (_dataOffset + _packetBuilder.PayloadSize) >= _dataArray.Length;
            _payloadSize = (_isEOF == true) ? (_dataArray.Length - _dataOffset) : _packetBuilder.PayloadSize;
        }

        /// <summary>
        /// 計算封包編號，封包編號由1開始，累加至255
        /// 累積後會變回0而非1
        /// </summary>
        private void CountPacketNum()
        {
            _packetNum = (byte)((_packetNum >= 255) ? 0 : _packetNum + 1);
        }

        /// <summary>
        /// 各屬性初始化
        /// </summary>
        private void InitializeComponent()
        {
            InitializeMainThread();
            _timeoutCounter = new Stopwatch();
            _uploadState = XModemUploadState.Idle;
        }

        private void InitializeMainThread()
        {
            // Handlers are detached from the old worker before it is dropped, so it can no longer
            // call back into this handler.
            if (_mainThread != null)
            {
                _mainThread.DoWork -= _mainThread_DoWork;
                _mainThread.RunWorkerCompleted -= _mainThread_RunWorkerCompleted;
                _mainThread = null;
            }

            _mainThread = new BackgroundWorker();
            _mainThread.WorkerSupportsCancellation = true;
            _mainThread.DoWork += _mainThread_DoWork;
            _mainThread.RunWorkerCompleted += _mainThread_RunWorkerCompleted;
        }

        /// <summary>
        /// 依傳輸模式產生封包建構器
        /// </summary>
        private void InitializePacketBuilder(XModemMode mode)
        {
            _packetBuilder = XModemPacketFactory.GetInstance().CreateBuilder(mode);   // 用"工廠模型"來產生 
        }

        /// <summary>
        /// 移至下一段資料，並回報傳輸進度
        /// </summary>
        /// <returns>是否還有資料可傳送</returns>
        private bool NextPayload()
        {
            // The offset advances by the full block size, and CheckEOF then trims the size for the
            // last block.
            _dataOffset += _packetBuilder.PayloadSize;
            if (CheckOverRange())
            {
                return false;
            }

            CheckEOF();
            // The 100L product avoids int overflow for large files, and the cast truncates the
            // rounded value: offset 128 of 300 gives 42.67, rounded to 42.7 and reported as 42.
            // Progress is raised only while the offset is inside the file, so it stays below 100.
            int progress = (int)Math.Round((double)(_dataOffset * 100L) / _dataArray.Length, 1);
            ProgressChanged?.Invoke(progress);

            return true;
        }

        /// <summary>
        /// 將封包交由外部傳送
        /// </summary>
        private void TransmitDataCallback(byte[] dataArray)
        {
            TransmitData?.Invoke(dataArray);
        }
    }
}
