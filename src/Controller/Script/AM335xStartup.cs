/*
 * Follows the board's boot output after power-on as a polled state machine; it sends nothing until
 * the boot is done. PushReceivedData buffers the output, and CheckHintStrings advances through the
 * "U-Boot" banner, then "Starting kernel", then any of three service start lines. StepOver
 * enforces a time limit for each wait and restarts the stopwatch only once the kernel starts. When
 * it reaches Finished, it sends Enter and reports Finished.
 */
using MELSAVEL.CSU3.FCT.Controller.Script;
using MELSAVEL.CSU3.FCT.Model;
using System;
using System.Diagnostics;
using System.Text;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class AM335xStartup : ScriptBase, IScript
    {
        private const int WAIT_UBOOT_HINT = 10000; // 10 sec
        /// <summary>
        /// Measured from Initialization, not from the "U-Boot" hint, because the stopwatch is not
        /// restarted there. U-Boot must appear within 10 s and the kernel must start within 120 s
        /// of the first step.
        /// </summary>
        private const int WAIT_STARTING_KERNEL_HINT = 120000; // 120 sec
        /// <summary>
        /// Measured from the "Starting kernel" hint.
        /// </summary>
        private const int WAIT_STARTED_KERNEL_HINT = 60000; // 60 sec


        /// <summary>
        /// The states are visited in order, and GotStartingKernelHint lasts exactly one StepOver
        /// call, in which it restarts the stopwatch.
        /// </summary>
        enum OpState
        {
            Initialization,
            Wait4UBootHint,
            Wait4StartingKernelHint,
            GotStartingKernelHint,
            Wait4StartedKernelHint,
            Finished,
            Terminated,
        }

        private OpState _state;
        private Stopwatch _timeoutCounter;
        /// <summary>
        /// Output carried over between chunks so that a banner split across two reads still
        /// matches.
        /// </summary>
        private string _hintString;


        public AM335xStartup()
        {
            AllowExecute = true;
            Content = "AM335x Startup";
            Name = "Startup";
            _timeoutCounter = new Stopwatch();
            Initialize();
        }

        public void Initialize()
        {
            _state = OpState.Initialization;
            _hintString = "";
        }

        /// <summary>
        /// The text is decoded with the system default encoding, scanned as part of the buffer,
        /// then trimmed and echoed.
        /// </summary>
        public void PushReceivedData(byte[] dataArray)
        {
            string text = Encoding.Default.GetString(dataArray);
            _hintString += text;
            CheckHintStrings(_hintString);
            _hintString = KeepLastLineHint(_hintString);
            PostMessageCallback(null, text, false);
        }

        /// <summary>
        /// Polled repeatedly with one action per call; a disabled script returns Finished at once.
        /// </summary>
        public ScriptResult StepOver(Object[] param)
        {
            if (AllowExecute == false)
            {
                return ScriptResult.Finished;
            }

            switch (_state)
            {
                case OpState.Initialization:
                    _timeoutCounter.Stop();
                    _timeoutCounter.Reset();
                    _timeoutCounter.Start();
                    SetOpState(OpState.Wait4UBootHint);
                    return ScriptResult.NextStep;
                case OpState.Wait4UBootHint:
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_UBOOT_HINT)
                    {
                        return ScriptResult.NextStep;
                    }
                    else
                    {
                        // Example: if no "U-Boot" arrives within 10000 ms, this posts
                        // "Wait4UBootHint Timeout" and returns Terminated.
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                case OpState.Wait4StartingKernelHint:
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_STARTING_KERNEL_HINT)
                    {
                        return ScriptResult.NextStep;
                    }
                    else
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                // The restart here gives the service wait its full 60 s from the moment the kernel
                // start was seen.
                case OpState.GotStartingKernelHint:
                    _timeoutCounter.Stop();
                    _timeoutCounter.Reset();
                    _timeoutCounter.Start();
                    SetOpState(OpState.Wait4StartedKernelHint);
                    return ScriptResult.NextStep;
                case OpState.Wait4StartedKernelHint:
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_STARTED_KERNEL_HINT)
                    {
                        return ScriptResult.NextStep;
                    }
                    else
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                // Enter is transmitted on every StepOver call made while in this state.
                case OpState.Finished:
                    TransmitDataCallback(this, TerminalCommand.Enter()); // Say 'Enter' to system so as to end the not 100% booted status.
                    return ScriptResult.Finished;
                default:
                    break;
            }
            // Reached for Terminated after Stop.
            return ScriptResult.Terminated;
        }

        public void Stop()
        {
            _state = OpState.Terminated;
        }

        private void CheckHintStrings(string text)
        {
            switch (_state)
            {
                case OpState.Wait4UBootHint:
                    if (text.Contains("U-Boot") == true)
                        {
                            SetOpState(OpState.Wait4StartingKernelHint);
                        }
                    break;
                case OpState.Wait4StartingKernelHint:
                    if (text.Contains("Starting kernel") == true)
                        {
                            SetOpState(OpState.GotStartingKernelHint);
                        }
                    break;
                case OpState.Wait4StartedKernelHint:
                    // Any one of the three service lines counts as a completed boot.
                    if ((text.Contains("Starting SSH") == true)
                        || (text.Contains("Starting FTPD") == true)
                        || (text.Contains("Starting LIGHTTPD") == true))
                    {
                        SetOpState(OpState.Finished);
                    }
                    break;
            }
        }

        private void SetOpState(OpState state)
        {
            // A Terminated state set by Stop cannot be replaced by a later hint match.
            if (_state != OpState.Terminated)
            {
                _state = state;
            }
        }
    }
}
