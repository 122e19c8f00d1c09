/*
 * Resets the board from its boot-loader prompt over the serial terminal, as a polled state
 * machine. The first StepOver sends Space and Enter, and PushReceivedData buffers the output so
 * that CheckHintStrings can spot the "=>" prompt. StepOver then sends the reset command, restarts
 * the timer and waits for "resetting", which finishes the script. Each wait allows 5 s, and a
 * timeout ends it as Terminated.
 */
using MELSAVEL.CSU3.FCT.Controller.Script;
using MELSAVEL.CSU3.FCT.Model;
using System;
using System.Diagnostics;
using System.Text;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class AM335xReset : ScriptBase, IScript
    {
        /// <summary>
        /// Timed from Initialization, so the prompt must appear within 5 s of the first step.
        /// </summary>
        private const int WAIT_BOOT_MODE_HINT = 5000; // 5 sec
        /// <summary>
        /// Timed from when the reset command is sent, because the stopwatch restarts there.
        /// </summary>
        private const int WAIT_RESET_HINT = 5000; // 5 sec


        /// <summary>
        /// Terminated is reached only through Stop and is handled by the default branch.
        /// </summary>
        enum OpState
        {
            Initialization,
            Wait4Hint,
            AtBootMode,
            Wait4ResetHint,
            Finished,
            Terminated,
        }

        private OpState _state;
        private Stopwatch _timeoutCounter;
        /// <summary>
        /// Accumulated output, so a hint split across chunks can still be matched.
        /// </summary>
        private string _hintString;


        public AM335xReset()
        {
            AllowExecute = true;
            Content = "AM335x Reset";
            Name = "Reset";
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
            // Decodes with the system default encoding instead of the ASCII helper.
            string text = Encoding.Default.GetString(dataArray);
            _hintString += text;
            CheckHintStrings(_hintString);
            // Trimmed only after the scan, so the new chunk is always included in the match.
            _hintString = KeepLastLineHint(_hintString);
            PostMessageCallback(null, text, false);
        }

        /// <summary>
        /// Each call does one action and returns NextStep until a final result. When AllowExecute
        /// is off, it returns Finished without sending anything.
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
                    // The state is set before Space and Enter go out, so a "=>" that arrives in
                    // reply is checked under Wait4Hint.
                    SetOpState(OpState.Wait4Hint);
                    TransmitDataCallback(this, TerminalCommand.Space());
                    TransmitDataCallback(this, TerminalCommand.Enter());
                    return ScriptResult.NextStep;
                case OpState.Wait4Hint:
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_BOOT_MODE_HINT)
                    {
                        return ScriptResult.NextStep;
                    }
                    else
                    {
                        // Example: with no "=>" by 5000 ms, this posts "Wait4Hint Timeout" and
                        // returns Terminated.
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                case OpState.AtBootMode:
                    TransmitDataCallback(this, TerminalCommand.Reset());
                    _timeoutCounter.Stop();
                    _timeoutCounter.Reset();
                    _timeoutCounter.Start();
                    SetOpState(OpState.Wait4ResetHint);
                    return ScriptResult.NextStep;
                case OpState.Wait4ResetHint:
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_RESET_HINT)
                    {
                        return ScriptResult.NextStep;
                    }
                    else
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                case OpState.Finished:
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
                case OpState.Wait4Hint:
                    if (text.Contains("=>") == true)
                        {
                            SetOpState(OpState.AtBootMode);
                        }
                    break;
                case OpState.Wait4ResetHint:
                    if (text.Contains("resetting") == true)
                        {
                            SetOpState(OpState.Finished);
                        }
                    break;
            }
        }

        private void SetOpState(OpState state)
        {
            // Once Terminated is set, hint matches can no longer change the state.
            if (_state != OpState.Terminated)
            {
                _state = state;
            }
        }
    }
}
