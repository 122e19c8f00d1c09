/*
 * Sends the am335x-evm.dtb image to the device over TFTP from its bootloader prompt, then follows
 * the device's output through download, flash erase and flash write. StepOver first checks that
 * the file exists under TargetDir. It then wakes the prompt with a space and Enter, and at "=>" it
 * sends one download command; after that it only checks the timeout for each phase.
 * CheckHintStrings drives the later phases from the received buffer on "Using cpsw device",
 * "done", "100% complete" and a second "=>". Each of these restarts the stopwatch, so every phase
 * has its own limit. A missing file, a timeout or Stop ends the run as Terminated.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using MELSAVEL.CSU3.FCT.Model;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class TftpUploadAM335x_evm : ScriptBase, IScript
    {
        /// <summary>
        /// These limits are in milliseconds. Each phase is timed from the stopwatch restart that
        /// opened it, not from the start of the script.
        /// </summary>
        const int WAIT_BOOT_MODE_HINT = 5000;
        /// <summary>
        /// Counted from the sending of the download command until "Using cpsw device" appears.
        /// </summary>
        const int WAIT_DOWMLOAD_START_HINT = 10000;
        /// <summary>
        /// Counted from "Using cpsw device" until "done" appears.
        /// </summary>
        const int WAIT_DOWMLOAD_DONE_HINT = 20000;
        /// <summary>
        /// Counted from "done" until "100% complete" appears.
        /// </summary>
        const int WAIT_ERASE_DONE_HINT = 10000;
        /// <summary>
        /// Counted from "100% complete" until the "=&gt;" prompt returns.
        /// </summary>
        const int WAIT_WRITE_DONE_HINT = 10000;
        enum OpState
        {
            Initialization,
            Wait4Hint,
            AtBootMode,
            Wait4Download,
            Downloading,
            ErasingFlash,
            WriteFlash,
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

        public TftpUploadAM335x_evm()
        {
            AllowExecute = true;
            Content = "Upload AM335x_evm via TFTP";
            Name = "TFTP AM335x_evm";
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
            // The buffer is scanned before KeepLastLineHint trims it, so a hint split across two
            // chunks can still match.
            _hintString += text;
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
                    // checked as C:\img\am335x-evm.dtb.
                    if (File.Exists(TargetDir + @"\am335x-evm.dtb") == false)
                    {
                        PostMessageCallback(this, "am335x-evm.dtb not found", true);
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
                    TransmitDataCallback(this, TerminalCommand.FtpAm335xDownload_evm());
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
                // No command is sent for erasing or writing. These states only wait on the
                // device's output that follows the one download command.
                case OpState.ErasingFlash:
                    if (_timeoutCounter.ElapsedMilliseconds >= WAIT_ERASE_DONE_HINT)
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                    return ScriptResult.NextStep;
                case OpState.WriteFlash:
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
                    // Any received text containing "done" counts as the end of the transfer.
                    if (text.Contains("done"))
                    {
                        _timeoutCounter.Stop();
                        _timeoutCounter.Reset();
                        _timeoutCounter.Start();
                        SetOpState(OpState.ErasingFlash);
                    }
                    break;
                case OpState.ErasingFlash:
                    if (text.Contains("100% complete"))
                    {
                        _timeoutCounter.Stop();
                        _timeoutCounter.Reset();
                        _timeoutCounter.Start();
                        SetOpState(OpState.WriteFlash);
                    }
                    break;
                case OpState.WriteFlash:
                    // The bootloader prompt coming back after the erase counts as the write being
                    // complete.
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
