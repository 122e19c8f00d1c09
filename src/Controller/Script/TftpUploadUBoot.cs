/*
 * Takes a boot-loader console through a TFTP download of u-boot.img and a flash write, using a
 * state machine driven from two sides. The caller polls StepOver, which sends commands and applies
 * a time limit to each waiting state. PushReceivedData passes console output to CheckHintStrings,
 * which advances the state when an expected text appears. Both share _state and the
 * _timeoutCounter stopwatch. Terminated stays fixed through SetOpState until Initialize runs
 * again.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using MELSAVEL.CSU3.FCT.Model;
using MELSAVEL.CSU3.FCT.Configuration;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class TftpUploadUBoot : ScriptBase, IScript
    {
        #region Private Constant
        /// <summary>
        /// Each limit counts from the last restart of _timeoutCounter, which is made when the state
        /// that checks it is entered.
        /// </summary>
        const int WAIT_BOOT_MODE_HINT = 5000;       // 5 sec
        const int WAIT_DOWMLOAD_START_HINT = 10000; // 10 sec
        const int WAIT_DOWMLOAD_DONE_HINT = 20000;  // 20 sec
        const int WAIT_ERASE_DONE_HINT = 10000;     // 10 sec
        const int WAIT_WRITE_DONE_HINT = 10000;     // 10 sec
        #endregion

        #region Private Definition
        /// <summary>
        /// The normal order runs from Initialization to Finished as listed. Only Stop sets
        /// Terminated; a timeout returns Terminated from StepOver and leaves _state unchanged.
        /// </summary>
        private enum OpState
        {
            Initialization = 0,
            Wait4Hint,
            AtBootMode,
            Wait4Download,
            Downloading,
            ErasingFlash,
            WriteFlash,
            Finished,
            Terminated
        }
        #endregion

        #region Private Data Members
        private OpState _state;
        private System.Diagnostics.Stopwatch _timeoutCounter;
        /// <summary>
        /// Carries the unfinished last line of console output between calls, so a hint split across
        /// two received chunks still matches.
        /// </summary>
        private String _hintString;
        #endregion

        #region Constructor And Destructor
        public TftpUploadUBoot()
        {
            AllowExecute = true;
            Content = "Upload u-boot via TFTP";
            Name = "TFTP UBoot";
            _timeoutCounter = new System.Diagnostics.Stopwatch();
            Initialize();
        }
        #endregion

        #region Public Method
        /// <summary>
        /// This is the only way to leave Terminated, because SetOpState never overwrites it.
        /// Clearing _hintString stops text from an earlier run from matching.
        /// </summary>
        public void Initialize()
        {
            _state = OpState.Initialization;
            _hintString = "";
        }

        /// <summary>
        /// Matching runs on the carried partial line plus the new chunk: a carried "Using cpsw"
        /// followed by " device" matches. The buffer is then cut back to its last unfinished line.
        /// Only one state advance can happen per call. The raw chunk is echoed with a null script.
        /// </summary>
        public void PushReceivedData(byte[] dataArray)
        {
            string rxString = System.Text.Encoding.Default.GetString(dataArray);
            _hintString += rxString;
            CheckHintStrings(_hintString);
            _hintString = KeepLastLineHint(_hintString);
            PostMessageCallback(null, rxString, false);
        }

        /// <summary>
        /// Polled by the caller until it returns something other than NextStep. A disabled script
        /// reports Finished at once. A timeout posts the state name and " Timeout" and returns
        /// Terminated without changing _state.
        /// </summary>
        public ScriptResult StepOver(object[] param)
        {
            if (!AllowExecute)
            {
                return ScriptResult.Finished;
            }
            switch (_state)
            {
                case OpState.Initialization:
                    {
                        // An empty TargetDir ends the run silently, while a missing u-boot.img
                        // posts a message first.
                        if (String.IsNullOrEmpty(TargetDir))
                        {
                            return ScriptResult.Terminated;
                        }
                        if (!File.Exists(TargetDir + "\\u-boot.img"))
                        {
                            PostMessageCallback(this, "u-boot.img not found", true);
                            return ScriptResult.Terminated;
                        }
                        _timeoutCounter.Stop();
                        _timeoutCounter.Reset();
                        _timeoutCounter.Start();
                        // The state is set before the keys are sent, so a "=>" reply that arrives
                        // at once is matched in Wait4Hint.
                        SetOpState(OpState.Wait4Hint);
                        TransmitDataCallback(this, TerminalCommand.Space());
                        TransmitDataCallback(this, TerminalCommand.Enter());
                        return ScriptResult.NextStep;
                    }
                case OpState.Wait4Hint:
                    {
                        // Until 5 s pass, this returns NextStep and waits for PushReceivedData to
                        // see "=>".
                        if (_timeoutCounter.ElapsedMilliseconds >= WAIT_BOOT_MODE_HINT)
                        {
                            PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                            return ScriptResult.Terminated;
                        }
                        break;
                    }
                case OpState.AtBootMode:
                    {
                        // The stopwatch restarts after the command, so the 10 s start limit counts
                        // from the send.
                        TransmitDataCallback(this, TerminalCommand.FtpUbootDownload());
                        _timeoutCounter.Stop();
                        _timeoutCounter.Reset();
                        _timeoutCounter.Start();
                        SetOpState(OpState.Wait4Download);
                        break;
                    }
                case OpState.Wait4Download:
                    {
                        if (_timeoutCounter.ElapsedMilliseconds >= WAIT_DOWMLOAD_START_HINT)
                        {
                            PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                            return ScriptResult.Terminated;
                        }
                        break;
                    }
                case OpState.Downloading:
                    {
                        // The 20 s limit counts from the "Using cpsw device" hint, where the
                        // stopwatch restarted.
                        if (_timeoutCounter.ElapsedMilliseconds >= WAIT_DOWMLOAD_DONE_HINT)
                        {
                            PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                            return ScriptResult.Terminated;
                        }
                        break;
                    }
                case OpState.ErasingFlash:
                    {
                        if (_timeoutCounter.ElapsedMilliseconds >= WAIT_ERASE_DONE_HINT)
                        {
                            PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                            return ScriptResult.Terminated;
                        }
                        break;
                    }
                case OpState.WriteFlash:
                    {
                        if (_timeoutCounter.ElapsedMilliseconds >= WAIT_WRITE_DONE_HINT)
                        {
                            PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                            return ScriptResult.Terminated;
                        }
                        break;
                    }
                // Finished and Terminated keep returning the same result until Initialize resets
                // _state.
                case OpState.Finished:
                    {
                        return ScriptResult.Finished;
                    }
                case OpState.Terminated:
                    {
                        return ScriptResult.Terminated;
                    }             
            }
            return ScriptResult.NextStep;
        }

        /// <summary>
        /// Assigns _state directly, so it applies from any state and blocks all later transitions
        /// through SetOpState.
        /// </summary>
        public void Stop()
        {
            _state = OpState.Terminated;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Checks the current state only, against all the carried text. "=&gt;" ends Wait4Hint and
        /// also ends WriteFlash. Every match except the first restarts the stopwatch; AtBootMode
        /// restarts it itself in StepOver.
        /// </summary>
        private void CheckHintStrings(String text)
        {
            switch (_state)
            {
                case OpState.Wait4Hint:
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
                            _timeoutCounter.Stop();
                            _timeoutCounter.Reset();
                            _timeoutCounter.Start();
                            SetOpState(OpState.Downloading);
                        }
                        break;
                    }
                case OpState.Downloading:
                    {
                        if (text.Contains("done"))
                        {
                            _timeoutCounter.Stop();
                            _timeoutCounter.Reset();
                            _timeoutCounter.Start();
                            SetOpState(OpState.ErasingFlash);
                        }
                        break;
                    }
                case OpState.ErasingFlash:
                    {
                        if (text.Contains("100% complete"))
                        {
                            _timeoutCounter.Stop();
                            _timeoutCounter.Reset();
                            _timeoutCounter.Start();
                            SetOpState(OpState.WriteFlash);
                        }
                        break;
                    }
                case OpState.WriteFlash:
                    {
                        if (text.Contains("=>"))
                        {
                            _timeoutCounter.Stop();
                            _timeoutCounter.Reset();
                            _timeoutCounter.Start();
                            SetOpState(OpState.Finished);
                        }
                        break;
                    }
          }
        }

        /// <summary>
        /// After Stop, neither hint matching nor StepOver can replace Terminated.
        /// </summary>
        private void SetOpState(OpState state)
        {
            if (_state != OpState.Terminated)
            {
                _state = state;
            }
        }
        #endregion
    }
}
