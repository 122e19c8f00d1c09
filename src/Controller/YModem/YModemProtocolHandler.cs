/*
 * Drives the sending side of a YModem file upload on a BackgroundWorker. OpenFile reads the whole
 * file into memory and gives its name and size to both packet builders, so it must succeed before
 * Upload starts the worker. The caller passes each received chunk to PushReceivedData and sends
 * whatever bytes TransmitData raises. PushReceivedData and the worker loop share _uploadState,
 * _ackType and _stage. The receive side sets GotResponse with an acknowledge type chosen by the
 * current stage, and the loop builds the next packet, sets the stage and goes back to waiting. A
 * run ends on finish, retry limit, cancel, timeout or Stop, and its final state is reported
 * through StateUpdated.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using MELSAVEL.CSU3.FCT.Controller.YModem.Mode;
using MELSAVEL.CSU3.FCT.Controller.XModem;

namespace MELSAVEL.CSU3.FCT.Controller.YModem
{
    public class YModemProtocolHandler
    {
        #region Constant
        /// <summary>
        /// These limits are in milliseconds and are checked against _timeoutCounter. The first is
        /// how long the worker waits for the receiver's first Cchar after it starts; the second is
        /// how long it waits for any reply after each transmit.
        /// </summary>
        private const int WAIT_REQUEST_TIMEOUT = 45000;    // 45S 
        private const int WAIT_RESPONSE_TIMEOUT = 6000;     // 6S
        /// <summary>
        /// The limit applies to NAKs over the whole run, not per packet, because _retryCount is
        /// reset only when the worker starts.
        /// </summary>
        private const int RETRY_MAX = 10;                   // Max re-transmit times
        #endregion Constant

        #region Fields
        /// <summary>
        /// Main Thread to Execute Y-Modem
        /// </summary>
        private BackgroundWorker _mainThread;

        /// <summary>
        /// The CRC builder makes the header, the EOT and the closing empty header; the OneK builder
        /// makes every data block and sets the block size used by CheckEOF.
        /// </summary>
        private CRCBuilder _crcPacketBuilder;
        private OneKBuilder _onekPacketBuilder;
        /// <summary>
        /// Written from two threads: PushReceivedData sets it to GotResponse, and the worker moves
        /// it on to waiting or to a final state.
        /// </summary>
        private XModemUploadState _uploadState;
        /// <summary>
        /// Set together with _uploadState by PushReceivedData and read by the worker to choose the
        /// next packet.
        /// </summary>
        private AcknowledgeType _ackType;       //  Acknowledge from server (Extend EOT)
        private Stopwatch _timeoutCounter;      //  Timeout counter

        /// <summary>
        /// Holds the whole file; each block is cut from it at _dataOffset with length _payloadSize.
        /// </summary>
        private byte[] _dataArray;              //  Source file read from Filepath
        private int _dataOffset;                //  Passed packet len
        private int _payloadSize;               //  Data set of Data-Stream
        /// <summary>
        /// Size of the block last built, added to _dataOffset when the next body ACK arrives. It is
        /// zero before the first block, so the first block starts at offset 0.
        /// </summary>
        private int _payloadSizeTemp;           //  Temporary payload size

        /// <summary>
        /// Block number of the last data block, kept in a byte and wrapped by CountPacketNum.
        /// </summary>
        private byte _packetNum;                //===> the number of package
        private bool _isUploading;
        /// <summary>
        /// Names the packet that is waiting for an ACK; PushReceivedData reads it to decide which
        /// kind of ACK a byte is.
        /// </summary>
        private YModemStage _stage;
        private int _retryCount;
        /// <summary>
        /// Set by Stop, checked once per loop pass, and cleared at both the start and the end of
        /// each run.
        /// </summary>
        private bool _isManulStop;              //  Flag of manul stop

        #endregion Fields

        #region Event and Delegate

        public event ProgressChangedEventHandler ProgressChanged;///> Event of progress change

        public event StateUpdatedEventHandler StateUpdated;///> State updated event
        
        public event TransmitDataEventHandler TransmitData;///> Transmit data event

        public delegate void ProgressChangedEventHandler(int val);

        public delegate void StateUpdatedEventHandler(XModemUploadState state);

        public delegate void TransmitDataEventHandler(byte[] dataArray);

        #endregion Event and Delegate

        #region Constructor
        public YModemProtocolHandler()
        {
            InitializeComponent();
        }
        #endregion Constructor

        #region Properties Accessor

        /// <summary>
        /// True only while the worker body runs, from its first statement to its last.
        /// </summary>
        public bool IsUploading
        {
            get { return _isUploading; }
        }

        #endregion Properties Accessor

        #region Methods
        /// <summary>
        /// Reads the whole file into _dataArray and gives both builders the file name without its
        /// directory, plus the file length. For a missing file it returns false and leaves any
        /// earlier data and file info in place.
        /// </summary>
        public bool OpenFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    _dataArray = new byte[fs.Length];
                    fs.Read(_dataArray, 0, _dataArray.Length);
                }

                _crcPacketBuilder.SetFileInfo(   /// mark the file name and size to the package
                    Path.GetFileName(filePath),
                    new FileInfo(filePath).Length
                    );

                _onekPacketBuilder.SetFileInfo(
                    Path.GetFileName(filePath),
                    new FileInfo(filePath).Length
                    );

                return true;
            }

            return false;
        }

        /// <summary>
        /// Called with each chunk received from the other side; only the first byte is examined.
        /// Returns false when no upload is running or when the byte does not fit the current state,
        /// and in that case nothing changes. While the state is still GotResponse the worker has
        /// not yet taken the previous reply, so a new byte falls to the default case and is
        /// rejected.
        /// </summary>
        public bool PushReceivedData(byte[] dataArray)
        {
            if (!_isUploading)
            {
                return false;
            }

            bool isResponseValid = true;
            byte singleResponseByte = dataArray[0];

            switch (_uploadState)
            {
                case XModemUploadState.WaitForRequest:      /// Waiting for initial application
                    {
                        // Only Cchar starts the transfer; any other byte is rejected and the
                        // 45-second wait keeps running.
                        if (singleResponseByte == (byte)ControlChars.Cchar)
                        {
                            _ackType = AcknowledgeType.Request;
                            _uploadState = XModemUploadState.GotResponse;
                        }
                        else
                        {
                            isResponseValid = false;
                        }

                        break;
                    }

                case XModemUploadState.TransmitAndWaitForResponse:      ///  waiting for response
                    {
                        // An ACK is mapped by the stage of the last packet sent. An ACK mutes the
                        // stage before the worker loop is told, and the loop sets the stage for
                        // the next packet, so a second ACK for the same packet is rejected. A NAK
                        // or a stray byte leaves the stage as it is.
                        YModemStage stage = _stage;
                        if (singleResponseByte == (byte)ControlChars.Acknowledge)
                        {
                            _stage = YModemStage.Silence;       // Temporarily mute
                        }

                        if (stage == YModemStage.PathName &&
                            singleResponseByte == (byte)ControlChars.Acknowledge)
                        {
                            _ackType = AcknowledgeType.ACK_PATHNAME;
                            _uploadState = XModemUploadState.GotResponse;
                        }
                        else if (stage == YModemStage.Body &&
                                 singleResponseByte == (byte)ControlChars.Acknowledge)
                        {
                            _ackType = AcknowledgeType.ACK_BODY;
                            _uploadState = XModemUploadState.GotResponse;
                        }
                        else if (stage == YModemStage.EOF &&
                                 singleResponseByte == (byte)ControlChars.Acknowledge)
                        {
                            _ackType = AcknowledgeType.ACK_EOF;
                            _uploadState = XModemUploadState.GotResponse;
                        }
                        else if (stage == YModemStage.EOT &&
                                 singleResponseByte == (byte)ControlChars.Acknowledge)
                        {
                            _ackType = AcknowledgeType.ACK_EOT;
                            _uploadState = XModemUploadState.GotResponse;
                        }
                        else if (stage == YModemStage.NullPathName &&
                                 singleResponseByte == (byte)ControlChars.Acknowledge)
                        {
                            _ackType = AcknowledgeType.ACK_NULL_PATHNAME;
                            _uploadState = XModemUploadState.GotResponse;
                        }
                        else if (singleResponseByte == (byte)ControlChars.NegativeAcknowledge ||
                                 singleResponseByte == (byte)ControlChars.Cchar)
                        {
                            // A Cchar received while a reply is expected counts as a NAK, so the
                            // last packet is sent again.
                            _ackType = AcknowledgeType.NAK;
                            _uploadState = XModemUploadState.GotResponse;
                        }
                        else if (singleResponseByte == (byte)ControlChars.CancelTransmit)
                        {
                            // A CAN ends the run as Cancel on the worker's next pass.
                            _ackType = AcknowledgeType.CAN;
                            _uploadState = XModemUploadState.GotResponse;
                        }
                        else
                        {
                            isResponseValid = false;
                        }

                        break;
                    }

                default:
                    {
                        isResponseValid = false;
                        break;
                    }
            }

            return isResponseValid;
        }

        /// <summary>
        /// Only sets a flag, and the worker ends as Cancel on its next pass. A Stop before Upload
        /// has no effect, because the worker clears the flag when it starts.
        /// </summary>
        public void Stop()
        {
            _isManulStop = true;
        }

        /// <summary>
        /// Start to upload file
        /// </summary>
        public bool Upload()
        {
            // While a run is in progress this returns false and does nothing. Otherwise it builds
            // a fresh worker and starts it.
            if (!_mainThread.IsBusy)
            {
                // Important: initialize main thread again.
                InitializeMainThread();
                _mainThread.RunWorkerAsync();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check the data-set mark
        /// </summary>
        /// <returns></returns>
        private bool CheckOverRange()
        {
            // True once the offset has reached or passed the end of the file; for an empty file
            // this is already true at offset 0.
            return _dataOffset >= _dataArray.Length;
        }

        /// <summary>
        /// Sizes the block at _dataOffset as a full builder payload, or as the rest of the file
        /// when that reaches the end, and in that case marks the stage EOF so its ACK leads to EOT.
        /// Example with a payload size of 1024 and a 2500-byte file: offsets 0 and 1024 give Body
        /// blocks of 1024 bytes, and offset 2048 gives an EOF block of 452. A file whose length is
        /// an exact multiple ends on a full-size EOF block.
        /// </summary>
        private void CheckEOF()
        {
            bool isEOF = (_dataOffset + _onekPacketBuilder.PayloadSize) >= _dataArray.Length;
            _payloadSize = isEOF ? (_dataArray.Length - _dataOffset) : _onekPacketBuilder.PayloadSize;
            _payloadSizeTemp = _payloadSize;
            _stage = isEOF ? YModemStage.EOF : YModemStage.Body;
        }

        /// <summary>
        /// Calculate sequential package's number, 
        /// plus 1 for each package.
        /// Add calculate sequential package's number. add 1 for each package
        /// </summary>
        private void CountPacketNum()
        {
            // Counts 1, 2, … 255, then 0. The first data block gets 1 because DoWork starts the
            // count at 0.
            _packetNum = (byte)((_packetNum >= 255) ? (0) : (_packetNum + 1));
        }


        /// <summary>
        /// Runs once per handler, so the builders created here keep their file info across runs.
        /// </summary>
        private void InitializeComponent()
        {
            // iniitalize the Background thread;
            InitializeMainThread();

            //-----------------------------
            //  Timeout counter
            //-----------------------------
            _timeoutCounter = new Stopwatch();

            //-----------------------------
            //  Packet builder
            //-----------------------------
            _crcPacketBuilder = new CRCBuilder();
            _onekPacketBuilder = new OneKBuilder();

            _uploadState = XModemUploadState.Idle;
            _stage = YModemStage.WaitHello;
        }

        /// <summary>
        /// Builds a new worker on every call; the handlers are removed from the old worker first,
        /// so it holds no references to them.
        /// </summary>
        private void InitializeMainThread()
        {
            if (_mainThread != null)
            {
                _mainThread.DoWork -= new DoWorkEventHandler(MainThread_DoWork);
                _mainThread.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(MainThread_RunWorkerCompleted);
                _mainThread = null;
            }

            _mainThread = new BackgroundWorker();
            _mainThread.WorkerSupportsCancellation = true;
            _mainThread.DoWork += new DoWorkEventHandler(MainThread_DoWork);
            _mainThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(MainThread_RunWorkerCompleted);
        }
        
        /// <summary>
        /// Count packet's Payload
        /// </summary>
        /// <returns></returns>
        private bool NextPayload()
        {
            // Moves past the block just acknowledged and returns false when no bytes are left, so
            // no block is built beyond the end.
            _dataOffset += _payloadSizeTemp;
            if (CheckOverRange())
            {
                return false;
            }

            CheckEOF();
            // Percentage of the file sent before this block. The 100L keeps the product in long
            // for large files, and an empty file never reaches this line, so the length is never
            // zero. At offset 2048 of 2500 this gives 81.92, which rounds to 81.9 and casts to 81.
            int progressValue = (int)Math.Round((_dataOffset * 100L) / (double)_dataArray.Length, 1);
            //-------------------------
            // Monitor processing progress
            //-------------------------
            if (ProgressChanged != null)
            {
                ProgressChanged(progressValue);
            }

            return true;
        }
        /// <summary>
        /// Send Packet - Delegate the transport operation
        /// </summary>
        /// <param name="dataArray"></param>
        private void TransmitDataCallback(byte[] dataArray)
        {
            // Raised on the worker thread. With no subscriber nothing is sent, yet the reply wait
            // still starts afterwards.
            if (TransmitData != null)
            {
                TransmitData(dataArray);
            }
        }

        /// <summary>
        /// The main thread of data transmission
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void MainThread_DoWork(object sender, DoWorkEventArgs e)
        {
            _isUploading = true;
            _isManulStop = false;

            // Every run starts at offset 0, packet 0 and the WaitForRequest state, so a second
            // Upload sends the whole file again.
            _dataOffset = 0;
            _retryCount = 0;
            _payloadSizeTemp = 0;///> The current payload
            _packetNum = 0;
            _stage = YModemStage.WaitHello;
            _uploadState = XModemUploadState.WaitForRequest;

            // From here the counter times the 45-second wait for the receiver's first request.
            _timeoutCounter.Stop();
            _timeoutCounter.Reset();
            _timeoutCounter.Start();

            byte[] dataArray = null;

            // Polls about every 10 ms. Each pass handles a waiting reply if there is one,
            // otherwise it checks the timeout for the current state.
            while (_mainThread != null && !_mainThread.CancellationPending)
            {
                if (_uploadState == XModemUploadState.GotResponse)
                {
                    // Received the server who is ready.
                    // Create and send packet
                    _timeoutCounter.Stop();
                    // Cleared so that the next wait is measured from the next transmit.
                    _timeoutCounter.Reset();

                    if (_ackType == AcknowledgeType.Request)
                    {
                        // The first request is answered with the header carrying the file name and
                        // size.
                        dataArray = _crcPacketBuilder.CreatePathName();

                        _stage = YModemStage.PathName;
                        if (StateUpdated != null)
                        {
                            StateUpdated(XModemUploadState.Uploading);
                        }
                    }
                    else if (_ackType == AcknowledgeType.ACK_PATHNAME)
                    {
                        // Only the stage changes here. The next ACK is then read as a body ACK,
                        // and because _payloadSizeTemp is still zero, that ACK builds block 1 from
                        // offset 0.
                        _stage = YModemStage.Body;
                    }
                    else if (_ackType == AcknowledgeType.ACK_BODY)
                    {
                        // The final block is marked EOF by CheckEOF, so its ACK goes to the EOT
                        // branch rather than back here.
                        CountPacketNum();

                        if (NextPayload())
                        {
                            dataArray = _onekPacketBuilder.CreateBody(_dataArray, _dataOffset, _payloadSize, _packetNum);
                        }
                        else                        // End Of Transmission
                        {
                            // Reached only when no bytes remain at a body ACK, as with an empty
                            // file.
                            _uploadState = XModemUploadState.OverRange;
                            break;
                        }
                    }
                    else if (_ackType == AcknowledgeType.ACK_EOF)
                    {
                        // After the last block's ACK, an EOT is sent and its ACK awaited.
                        dataArray = _crcPacketBuilder.CreateEOT();
                        _stage = YModemStage.EOT;
                    }
                    else if (_ackType == AcknowledgeType.ACK_EOT)
                    {
                        // Once EOT is acknowledged, an empty header closes the batch.
                        dataArray = _crcPacketBuilder.CreateNullPathName();
                        _stage = YModemStage.NullPathName;
                    }
                    else if (_ackType == AcknowledgeType.ACK_NULL_PATHNAME)
                    {
                        // The ACK of the empty header ends the run as Finish.
                        _uploadState = XModemUploadState.Finish;
                        break;
                    }
                    else if (_ackType == AcknowledgeType.NAK)
                    {
                        // Active Sleep process, could be improved
                        System.Threading.Thread.Sleep(50);

                        // The stage of the resent packet stays, so the next ACK for it is
                        // recognized. A header or an EOT is resent as it is; before the first body
                        // block the body still starts at offset 0 after the header's ACK.
                        if (_payloadSizeTemp != 0 && (_stage == YModemStage.Body || _stage == YModemStage.EOF))
                        {
                            // The offset has not moved, so this yields the same size and stage as
                            // before. dataArray is not rebuilt, so the same bytes go out again.
                            CheckEOF();     // Check the package which is exception
                        }
                        // If too many times
                        if (++_retryCount >= RETRY_MAX)
                        {
                            // The tenth NAK of the run stops it before the packet is sent again.
                            _uploadState = XModemUploadState.RetryFailed;
                            break;
                        }
                    }
                    else if (_ackType == AcknowledgeType.CAN)
                    {
                        _uploadState = XModemUploadState.Cancel;
                        break;
                    }

                    // Send raw data.
                    _uploadState = XModemUploadState.TransmitAndWaitForResponse;
                    // Every branch that does not break reaches this point. The state is set to
                    // waiting before the callback, so a reply that arrives during the send is
                    // still accepted.
                    TransmitDataCallback(dataArray);
                    // From here each reply gets 6 seconds.
                    _timeoutCounter.Start();
                }
                else if (_uploadState == XModemUploadState.WaitForRequest)
                {
                    if (_timeoutCounter.ElapsedMilliseconds >= WAIT_REQUEST_TIMEOUT)
                    {
                        // No request arrived within 45 seconds of the worker starting.
                        _uploadState = XModemUploadState.WaitForRequestTimeout;
                        break;
                    }
                }
                else if (_uploadState == XModemUploadState.TransmitAndWaitForResponse)
                {
                    if (_timeoutCounter.ElapsedMilliseconds >= WAIT_RESPONSE_TIMEOUT)
                    {
                        // No valid reply arrived within 6 seconds of the last transmit.
                        _uploadState = XModemUploadState.WaitForResponseTimeout;
                        break;
                    }
                }

                // After sending a command "cancel", the thread will stop
                if(_isManulStop)
                {
                    // A Stop takes effect in any state, even right after a packet was sent.
                    _uploadState = XModemUploadState.Cancel;
                    break;
                }

                // Joining the current thread with a timeout simply waits that long, here 10 ms,
                // which paces the polling.
                System.Threading.Thread.CurrentThread.Join(10);
            }

            _isUploading = false;
            _isManulStop = false;
            _timeoutCounter.Stop();
            _timeoutCounter.Reset();
            // The final state becomes the worker's result and is read in
            // MainThread_RunWorkerCompleted.
            e.Result = _uploadState;
        }

        /// <summary>
        /// Runs after the worker ends; without an error, e.Result is the state DoWork finished in,
        /// such as Finish, OverRange, RetryFailed, Cancel or a timeout state.
        /// </summary>
        void MainThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Notifies controller that the current thread is completed. A worker that threw has
            // no result: the upload ends as cancelled.
            if (e.Error != null)
            {
                _isUploading = false;
            }
            if (StateUpdated != null)
            {
                StateUpdated(e.Error != null ? XModemUploadState.Cancel : (XModemUploadState)e.Result);
            }
        }
        #endregion Methods
    }
}
