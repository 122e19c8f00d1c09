/*
 * Runs one XModem-1K upload of u-boot-spl.bin as a polled test step. The first StepOver checks for
 * the file under TargetDir, opens it in the handler built in OneK mode and starts it. Later calls
 * return NextStep until the handler's worker thread reports an end. Incoming serial bytes go to
 * the handler through PushReceivedData, and its packets and progress go out through this script's
 * callbacks. _state is shared with the worker and, once Terminated, is cleared only by Initialize.
 */
using System.IO;
using MELSAVEL.CSU3.FCT.Controller.XModem;
using MELSAVEL.CSU3.FCT.Controller.XModem.Mode;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    /// <summary>
    /// Sends u-boot-spl.bin over the serial line with XModem-1K to the AM335x ROM, which asks for
    /// it with 'C' when the board boots from UART.
    /// </summary>
    public class UploadUBootSpl : ScriptBase, IScript
    {
        #region Private Definition
        private enum OpState
        {
            Initialization,
            Uploading,
            Finished,
            Terminated,
        }
        #endregion

        #region Private Data Members
        /// <summary>
        /// Read by StepOver on the station's thread and written under _stateLock from both that
        /// thread and the handler's worker.
        /// </summary>
        private OpState _state;
        private readonly object _stateLock = new object();
        private XModemProtocolHandler _handler;
        #endregion

        #region Constructor And Destructor
        public UploadUBootSpl()
        {
            AllowExecute = true;
            Content = "Upload u-boot-spl.bin via XModem-1K";
            Name = "UBoot SPL";
            // OneK selects the XModem-1K packet builder, whose packets carry 1024 payload bytes.
            _handler = new XModemProtocolHandler(XModemMode.OneK);
            _handler.TransmitData += dataArray => TransmitDataCallback(this, dataArray);
            _handler.ProgressChanged += val => ChangeProgressCallback(this, val);
            _handler.StateUpdated += Handler_StateUpdated;
            Initialize();
        }
        #endregion

        #region Private Event Handler
        /// <summary>
        /// Raised on the handler's worker thread: Uploading when the first packet goes out, then
        /// once with the final state.
        /// </summary>
        private void Handler_StateUpdated(XModemUploadState state)
        {
            if (state == XModemUploadState.Uploading)
            {
                return;
            }
            // EOT is the success state for this step, where the YModem step waits for Finish.
            // Every other state besides Uploading, such as WaitForRequestTimeout, RetryFailed or
            // Cancel, is posted by name and ends the step.
            if (state == XModemUploadState.EOT)
            {
                ChangeProgressCallback(this, 100);
                SetOpState(OpState.Finished);
                return;
            }
            PostMessageCallback(this, state.ToString() + "\n", true);
            SetOpState(OpState.Terminated);
        }
        #endregion

        #region Public Method
        public void Initialize()
        {
            lock (_stateLock)
            {
                _state = OpState.Initialization;
            }
        }

        public void PushReceivedData(byte[] dataArray)
        {
            _handler.PushReceivedData(dataArray);
        }

        public ScriptResult StepOver(object[] param)
        {
            // With AllowExecute off the step reports Finished at once, so the run moves on as if
            // the upload had passed.
            if (AllowExecute == false)
            {
                return ScriptResult.Finished;
            }
            switch (_state)
            {
                #region Upload
                case OpState.Initialization:
                    if (string.IsNullOrEmpty(TargetDir))
                    {
                        return ScriptResult.Terminated;
                    }
                    if (File.Exists(TargetDir + @"\u-boot-spl.bin") == false)
                    {
                        PostMessageCallback(this, "u-boot-spl.bin not found", true);
                        return ScriptResult.Terminated;
                    }
                    _handler.OpenFile(TargetDir + @"\u-boot-spl.bin");
                    // The state must be Uploading before the worker starts, or an early EOT or
                    // timeout report would be lost under a later Uploading.
                    SetOpState(OpState.Uploading);
                    // The handler refuses while the transfer of an earlier run is still ending.
                    if (_handler.Upload() == false)
                    {
                        SetOpState(OpState.Terminated);
                        return ScriptResult.Terminated;
                    }
                    return ScriptResult.NextStep;
                // The step keeps returning NextStep until the worker reports an end or Stop is
                // called.
                case OpState.Uploading:
                    return ScriptResult.NextStep;
                #endregion

                #region Final handler
                case OpState.Finished:
                    return ScriptResult.Finished;
                case OpState.Terminated:
                    return ScriptResult.Terminated;
            }
            return ScriptResult.Terminated;
            #endregion
        }

        public void Stop()
        {
            _handler.Stop();
            // Stop stops the handler first and then marks the step Terminated, and SetOpState
            // keeps that state against any report the worker still sends.
            SetOpState(OpState.Terminated);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Terminated is sticky, so a late report from the handler cannot revive a stopped script.
        /// </summary>
        private void SetOpState(OpState state)
        {
            lock (_stateLock)
            {
                if (_state != OpState.Terminated)
                {
                    _state = state;
                }
            }
        }
        #endregion
    }
}
