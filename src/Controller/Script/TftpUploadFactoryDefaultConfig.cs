/*
 * Sends FactoryDefaultConfig.bin to the device over TFTP from its bootloader prompt and waits for
 * it to be written to flash. StepOver checks that the file exists under TargetDir, wakes the
 * prompt with a space and Enter, and at "=>" sends one download command. After that it only checks
 * the timeout for each phase. CheckHintStrings moves through the phases on "Using cpsw device",
 * then "done", then a returning "=>". Each of these restarts the stopwatch, so every phase has its
 * own limit. There is no separate erase phase. A missing file, a timeout or Stop ends the run as
 * Terminated.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using MELSAVEL.CSU3.FCT.Model;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class TftpUploadFactoryDefaultConfig : ScriptBase, IScript
    {
        /// <summary>
        /// This limit is in milliseconds and counts from the wake-up keys until "=&gt;" appears.
        /// </summary>
        const int WAIT_BOOT_MODE_HINT = 5000;
        /// <summary>
        /// Counted from the sending of the download command until "Using cpsw device" appears.
        /// </summary>
        const int WAIT_DOWMLOAD_START_HINT = 10000;
        /// <summary>
        /// Counted from "Using cpsw device" until "done" appears.
        /// </summary>
        const int WAIT_DOWMLOAD_DONE_HINT = 30000;
        const int WAIT_ERASE_DONE_HINT = 10000;
        /// <summary>
        /// The write has the longest limit, 60000 ms, counted from the "done" that ends the
        /// download.
        /// </summary>
        const int WAIT_WRITE_DONE_HINT = 60000;
        enum OpState
        {
            Initialization,
            Wait4Hint,
            AtBootMode,
            Wait4Download,
            Downloading,
            WriteFlashBlock,
            Finished,
            Terminated,
        }
        /// <summary>
        /// StepOver writes this on its own steps; CheckHintStrings writes it for every phase after
        /// the first prompt.
        /// </summary>
        private OpState _state;
        private Stopwatch _timeoutCounter;
        private string _hintString;

        public TftpUploadFactoryDefaultConfig()
        {
            AllowExecute = true;
            Content = "Upload Factory Default Config via TFTP";
            Name = "TFTP Factory";
            _timeoutCounter = new Stopwatch();
            Initialize();
        }

        public void Initialize()
        {
            _state = OpState.Initialization;
            _hintString = "";
        }

        public void PushReceivedData(byte[] dataArray)
        {
            string text = Encoding.Default.GetString(dataArray);
            _hintString += text;
            // The buffer is scanned before KeepLastLineHint trims it, so a hint split across two
            // chunks can still match.
            CheckHintStrings(_hintString);
            _hintString = KeepLastLineHint(_hintString);
            PostMessageCallback(null, text, false);
        }

        public ScriptResult StepOver(object[] param)
        {
            // With execution disabled, the script reports Finished at once and sends nothing.
            if (AllowExecute == false)
            {
                return ScriptResult.Finished;
            }
            switch (_state)
            {
                case OpState.Initialization:
                    // An empty TargetDir ends the run without a message; only a missing file posts
                    // one.
                    if (string.IsNullOrEmpty(TargetDir))
                    {
                        return ScriptResult.Terminated;
                    }
                    // The path is joined with a backslash. For example, a TargetDir of C:\img is
                    // checked as C:\img\FactoryDefaultConfig.bin.
                    if (File.Exists(TargetDir + @"\FactoryDefaultConfig.bin") == false)
                    {
                        PostMessageCallback(this, "FactoryDefaultConfig.bin not found", true);
                        return ScriptResult.Terminated;
                    }
                    _timeoutCounter.Stop();
                    _timeoutCounter.Reset();
                    _timeoutCounter.Start();
                    // The wait state is set before the wake-up keys are sent, so a prompt that
                    // answers at once is still matched.
                    SetOpState(OpState.Wait4Hint);
                    TransmitDataCallback(this, TerminalCommand.Space());
                    TransmitDataCallback(this, TerminalCommand.Enter());
                    return ScriptResult.NextStep;

                #region Wait for boot prompt
                case OpState.Wait4Hint:
                    if (_timeoutCounter.ElapsedMilliseconds >= WAIT_BOOT_MODE_HINT)
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                    return ScriptResult.NextStep;
                #endregion

                #region Download and write
                case OpState.AtBootMode:
                    TransmitDataCallback(this, TerminalCommand.FtpFactoryDefaultConfigDownload());
                    // Restarting after the send means the download start is timed from this
                    // command, not from the prompt wait before it.
                    _timeoutCounter.Stop();
                    _timeoutCounter.Reset();
                    _timeoutCounter.Start();
                    SetOpState(OpState.Wait4Download);
                    return ScriptResult.NextStep;
                case OpState.Wait4Download:
                    if (_timeoutCounter.ElapsedMilliseconds >= WAIT_DOWMLOAD_START_HINT)
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                    return ScriptResult.NextStep;
                case OpState.Downloading:
                    if (_timeoutCounter.ElapsedMilliseconds >= WAIT_DOWMLOAD_DONE_HINT)
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                    return ScriptResult.NextStep;
                // Nothing is sent in this state. It only waits, up to 60000 ms, for the prompt to
                // come back.
                case OpState.WriteFlashBlock:
                    if (_timeoutCounter.ElapsedMilliseconds >= WAIT_WRITE_DONE_HINT)
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                    return ScriptResult.NextStep;
                #endregion

                #region Final handler
                case OpState.Finished:
                    return ScriptResult.Finished;
                case OpState.Terminated:
                    return ScriptResult.Terminated;
            }
            // Every state has a case, so this line is reached only for a value outside the enum.
            return ScriptResult.Terminated;
            #endregion

        }

        public void Stop()
        {
            // Set directly so Stop works from any state; after this, SetOpState blocks every later
            // transition.
            _state = OpState.Terminated;
        }

        void CheckHintStrings(string text)
        {
            switch (_state)
            {
                case OpState.Wait4Hint:
                    if (text.Contains("=>"))
                    {
                        // There is no restart here because AtBootMode restarts the stopwatch
                        // itself when it sends the download command.
                        SetOpState(OpState.AtBootMode);
                    }
                    break;
                case OpState.Wait4Download:
                    if (text.Contains("Using cpsw device"))
                    {
                        _timeoutCounter.Stop();
                        _timeoutCounter.Reset();
                        _timeoutCounter.Start();
                        SetOpState(OpState.Downloading);
                    }
                    break;
                case OpState.Downloading:
                    // Any received text containing "done" ends the download, and the script goes
                    // straight to waiting for the write.
                    if (text.Contains("done"))
                    {
                        _timeoutCounter.Stop();
                        _timeoutCounter.Reset();
                        _timeoutCounter.Start();
                        SetOpState(OpState.WriteFlashBlock);
                    }
                    break;
                case OpState.WriteFlashBlock:
                    // The bootloader prompt coming back after the download counts as the write
                    // being complete.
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

        void SetOpState(OpState state)
        {
            // Terminated is sticky, so a hint processed after Stop cannot move the state back.
            if (_state == OpState.Terminated) return;
            _state = state;
        }


    }
}
