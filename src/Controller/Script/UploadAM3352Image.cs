/*
 * Takes a board from an autoboot countdown through a TFTP package download to a started system,
 * judging progress only from console text. StepOver, polled by the caller, sends keystrokes and
 * commands and applies a time limit to each waiting state. PushReceivedData passes console output
 * to CheckHintStrings, which moves _state forward when a hint appears. The Got and Downloaded
 * states are set by hints so that the next StepOver restarts _timeoutCounter before the next wait.
 * Stop makes Terminated fixed through SetOpState until Initialize runs.
 */
using System;
using System.Linq;
using System.Text;
using MELSAVEL.CSU3.FCT.Model;
using MELSAVEL.CSU3.FCT.Controller.TFTP;
using MELSAVEL.CSU3.FCT.Configuration;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class UploadAM3352Image : ScriptBase, IScript
    {
        #region Private Constant
        /// <summary>
        /// Each limit counts from the last stopwatch restart. Entering Downloading does not restart
        /// it, so the 240 s download limit counts from when the download command was sent.
        /// </summary>
        const int WAIT_STOP_AUTOBOOT_HINT = 10000;      // 10 sec
        const int WAIT_INTO_BOOT_MODE = 5000;           // 5 sec
        const int WAIT_DOWMLOAD_HINT = 20000;           // 20 sec
        const int WAIT_DOWMLOAD_FINISH = 240000;        // 240 sec
        const int WAIT_STARTING_KERNEL_HINT = 120000;   // 120 sec
        const int WAIT_STARTED_KERNEL_HINT = 60000;     // 60 sec
        #endregion

        #region Private Definition
        /// <summary>
        /// AtBootMode, not Initialization, is the zero value here. A fresh _state would make
        /// StepOver send the download command first, and the constructor's Initialize call prevents
        /// that.
        /// </summary>
        private enum OpState
        {
            AtBootMode = 0,
            Downloaded,
            Downloading,
            Finished,
            GotStopAutobootHint_AC, 
            GotStopAutobootHint_DC,
            Initialization,
            GotStartingKernelHint,
            Terminated,
            Wait4BootMode,
            Wait4Download,
            Wait4StopAutobootHint,
            Wait4StartingKernelHint,
            Wait4StartedKernelHint
        }
        #endregion

        #region Private Data Members
        private OpState _state;
        private System.Diagnostics.Stopwatch _timeoutCounter;
        /// <summary>
        /// Holds the unfinished last line of console output between calls, so a hint split across
        /// two chunks still matches.
        /// </summary>
        private String _hintString;
        #endregion

        #region Constructor And Destructor
        public UploadAM3352Image()
        {
            AllowExecute = true;
            Content = "Upload TI AM3352 image (package) via TFTP";
            Name = "TI AM3352 image"; 
            _timeoutCounter = new System.Diagnostics.Stopwatch();
            Initialize();
        }
        #endregion

        #region Private Event Handler
        /// <summary>
        /// Posts a TFTP server report as "[fileName] message" with a newline: file "a.img" with
        /// message "sent" gives "[a.img] sent". Reports are dropped while in Downloading and posted
        /// in every other state.
        /// </summary>
        private void Server_StateChanged(TFTPState state, String fileName, String message)
        {
            if (_state != OpState.Downloading)
            {
                PostMessageCallback(this, String.Format("[{0}] {1}\n", fileName, message), true);
            }
        }
        #endregion

        #region Public Method
        public void Initialize()
        {
            // Resets to the start state and clears carried text. This is the only way out of
            // Terminated.
            _state = OpState.Initialization;
            _hintString = "";
        }

        /// <summary>
        /// Hints are matched on the carried partial line plus the new chunk, then the buffer is cut
        /// back to its last unfinished line. At most one transition happens per call. The raw chunk
        /// is echoed with a null script.
        /// </summary>
        public void PushReceivedData(byte[] dataArray)
        {
            String rxString = System.Text.Encoding.Default.GetString(dataArray);
            _hintString += rxString;
            CheckHintStrings(_hintString);
            _hintString = KeepLastLineHint(_hintString);
            PostMessageCallback(null, rxString, false);
        }

        /// <summary>
        /// Unlike the TFTP scripts, timeouts here return Terminated without posting a message, and
        /// _state is left unchanged. A disabled script reports Finished at once.
        /// </summary>
        public ScriptResult StepOver(object[] param)
        {
            if (!AllowExecute)
            {
                return ScriptResult.Finished;
            }
            switch (_state)
            {
                case OpState.AtBootMode:
                    {
                        // After the command, the board has 20 s to report "Using cpsw device".
                        TransmitDataCallback(this, TerminalCommand.FtpDownload());
                        _timeoutCounter.Stop();
                        _timeoutCounter.Reset();
                        _timeoutCounter.Start();
                        SetOpState(OpState.Wait4Download);
                        break;
                    }
                // This is a transit state set by the "resetting ..." hint. This call restarts the
                // stopwatch so the kernel wait gets its full 120 s.
                case OpState.Downloaded:
                    {
                        _timeoutCounter.Stop();
                        _timeoutCounter.Reset();
                        _timeoutCounter.Start();
                        SetOpState(OpState.Wait4StartingKernelHint);
                        break;
                    }
                case OpState.Downloading:
                    {
                        if (_timeoutCounter.ElapsedMilliseconds >= WAIT_DOWMLOAD_FINISH)
                        {
                            return ScriptResult.Terminated;
                        }
                        break;
                    }
                // This is a transit state set by the "Starting kernel" hint. The restart here
                // gives the wait for "Starting LIGHTTPD" its own 60 s.
                case OpState.GotStartingKernelHint:
                    {
                        _timeoutCounter.Stop();
                        _timeoutCounter.Reset();
                        _timeoutCounter.Start();
                        SetOpState(OpState.Wait4StartedKernelHint);
                        break;
                    }
                // The two autoboot hint variants are handled alike: two spaces are sent, then the
                // board has 5 s to show the "=>" prompt.
                case OpState.GotStopAutobootHint_AC:
                    {
                        TransmitDataCallback(this, TerminalCommand.Space());
                        TransmitDataCallback(this, TerminalCommand.Space());
                        _timeoutCounter.Stop();
                        _timeoutCounter.Reset();
                        _timeoutCounter.Start();
                        SetOpState(OpState.Wait4BootMode);
                        break;
                    }
                case OpState.GotStopAutobootHint_DC:
                    {
                        TransmitDataCallback(this, TerminalCommand.Space());
                        TransmitDataCallback(this, TerminalCommand.Space());
                        _timeoutCounter.Stop();
                        _timeoutCounter.Reset();
                        _timeoutCounter.Start();
                        SetOpState(OpState.Wait4BootMode);
                        break;
                    }
                // Only an empty TargetDir ends the run here, and no image file is checked. The
                // state is set before Enter is sent, so an immediate reply is matched against the
                // autoboot hints.
                case OpState.Initialization:
                    {
                        if (String.IsNullOrEmpty(TargetDir))
                        {                           
                            return ScriptResult.Terminated;
                        }
                        _timeoutCounter.Stop();
                        _timeoutCounter.Reset();
                        _timeoutCounter.Start();
                        SetOpState(OpState.Wait4StopAutobootHint);
                        TransmitDataCallback(this, TerminalCommand.Enter());
                        break;
                    }
                case OpState.Finished:
                    {
                        // Each call made while in Finished sends another Enter before it reports
                        // Finished.
                        TransmitDataCallback(this, TerminalCommand.Enter());
                        return ScriptResult.Finished;

                    }
                case OpState.Wait4BootMode:
                    {
                        if (_timeoutCounter.ElapsedMilliseconds >= WAIT_INTO_BOOT_MODE)
                        {
                            return ScriptResult.Terminated;
                        }
                        break;
                    }
                case OpState.Wait4Download:
                    {
                        if (_timeoutCounter.ElapsedMilliseconds >= WAIT_DOWMLOAD_HINT)
                        {
                            return ScriptResult.Terminated;
                        }
                        break;
                    }
                case OpState.Wait4StartingKernelHint:
                    {
                        if (_timeoutCounter.ElapsedMilliseconds >= WAIT_STARTING_KERNEL_HINT)
                        {
                            return ScriptResult.Terminated;
                        }
                        break;
                    }
                case OpState.Wait4StartedKernelHint:
                    {
                        if (_timeoutCounter.ElapsedMilliseconds >= WAIT_STARTED_KERNEL_HINT)
                        {
                            return ScriptResult.Terminated;
                        }
                        break;
                    }
                case OpState.Wait4StopAutobootHint:
                    {
                        // The 10 s wait counts from the restart in Initialization.
                        if (_timeoutCounter.ElapsedMilliseconds >= WAIT_STOP_AUTOBOOT_HINT)
                        {
                            return ScriptResult.Terminated;
                        }
                        break;
                    }
                case OpState.Terminated:
                    {
                        // Stays Terminated on every call until Initialize runs.
                        return ScriptResult.Terminated;
                    }
            }
            return ScriptResult.NextStep;
        }

        public void Stop()
        {
            // Writes _state directly, so it works from any state; SetOpState then blocks every
            // later hint transition.
            _state = OpState.Terminated;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Only the current state's hints are checked, against all the carried text. Unlike the
        /// TFTP scripts, no branch here restarts the stopwatch; that is left to StepOver.
        /// </summary>
        private void CheckHintStrings(String text)
        {
            switch (_state)
            {
                case OpState.Wait4BootMode:
                    {
                        if (text.Contains("=>"))
                        {
                            SetOpState(OpState.AtBootMode);
                        }
                        break;
                    }
                case OpState.Wait4Download:
                    {
                        if (text.Contains("Using cpsw device"))
                        {
                            // The stopwatch is not restarted here, so time spent in Wait4Download
                            // counts toward the 240 s limit.
                            SetOpState(OpState.Downloading);
                        }
                        break;
                    }
                case OpState.Downloading:
                    {
                        if (text.Contains("resetting ..."))
                        {
                            // The next StepOver sees Downloaded and restarts the stopwatch for the
                            // 120 s kernel wait.
                            SetOpState(OpState.Downloaded);
                        }
                        break;
                    }
                case OpState.Wait4StartingKernelHint:
                    {
                        if (text.Contains("Starting kernel"))
                        {
                            SetOpState(OpState.GotStartingKernelHint);
                        }
                        break;
                    }
                case OpState.Wait4StartedKernelHint:
                    {
                        if (text.Contains("Starting LIGHTTPD"))
                        {
                            SetOpState(OpState.Finished);
                        }
                        break;
                    }
                case OpState.Wait4StopAutobootHint:
                    {
                        // The checks run in order: "stop autoboot" wins over "abort autoboot", and
                        // both win over "=>". A "=>" seen here skips the spaces and goes straight
                        // to AtBootMode.
                        if (text.Contains("stop autoboot"))
                        {
                            SetOpState(OpState.GotStopAutobootHint_DC);
                        }
                        else if (text.Contains("abort autoboot"))
                        {
                            SetOpState(OpState.GotStopAutobootHint_AC);
                        }
                        else if (text.Contains("=>"))
                        {
                            SetOpState(OpState.AtBootMode);
                        }
                        break;
                    }
           }
        }

        private void SetOpState(OpState state)
        {
            // Once Stop has set Terminated, neither hints nor StepOver can overwrite it.
            if (_state != OpState.Terminated)
            {
                _state = state;
            }
        }
        #endregion
    }
}
