/*
 * Erases the device's NAND from its bootloader prompt as a polled state machine. From Idle,
 * StepOver sends a space and Enter, then waits for a "=>" prompt that CheckHintStrings finds in
 * the received text. At the prompt, StepOver sends the erase command and waits in Erasing. While
 * erasing, each received chunk is scanned for the latest percentage, which is reported through
 * ChangeProgressCallback. "100% complete" moves the state to Erased, which StepOver reports as
 * Finished. Each of the two waits has its own timeout, read from one stopwatch that is restarted
 * before each command.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using MELSAVEL.CSU3.FCT.Model;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class EraseChip : ScriptBase, IScript
    {
        /// <summary>
        /// This erase limit counts from the stopwatch restart made just before the erase command is
        /// sent.
        /// </summary>
        const int WAIT_ERASING_TIMEOUT = 20000;
        const int WAIT_BOOTLOAD_MODE_TIMEOUT = 5000;
        /// <summary>
        /// Restarted in both Idle and AtBootloadMode, so each wait is timed from its own command.
        /// </summary>
        Stopwatch _stopwatch;

        enum OpState
        {
            AtBootloadMode,
            Erased,
            Erasing,
            Idle,
            SetCommand,
            Terminated,
            WaitingIntoBootloadMode,
        }
        private OpState _state;
        private string _hintString;

        public EraseChip()
        {
            AllowExecute = true;
            Content = "Nand erase.chip";

            Name = "Erase Chip";
            _stopwatch = new Stopwatch();
            Initialize();
        }

        public void Initialize()
        {
            _state = OpState.Idle;
            _hintString = "";
        }

        

        public void PushReceivedData(byte[] dataArray)
        {
            string text = Encoding.Default.GetString(dataArray);
            _hintString += text;
            CheckHintStrings(_hintString);
             _hintString = KeepLastLineHint(_hintString);
            PostMessageCallback(null, text, false);
        }

        public ScriptResult StepOver(object[] param)
        {
            if (AllowExecute == false)
            {
                // With execution disabled, the script reports Finished at once and sends nothing.
                return ScriptResult.Finished;
            }
            switch (_state)
            {
                case OpState.AtBootloadMode:
                    _stopwatch.Stop();
                    _stopwatch.Reset();
                    _stopwatch.Start();

                    TransmitDataCallback(this, TerminalCommand.EraseMemory());
                    PostMessageCallback(this, "Erasing...\n", true);
                    _state = OpState.Erasing;
                    return ScriptResult.NextStep;

                case OpState.Erased:
                    return ScriptResult.Finished;
                case OpState.Erasing:
                    if (_stopwatch.ElapsedMilliseconds >= WAIT_ERASING_TIMEOUT)
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                    return ScriptResult.NextStep;

                case OpState.Idle:
                    _stopwatch.Stop();
                    _stopwatch.Reset();
                    _stopwatch.Start();
                    TransmitDataCallback(this, TerminalCommand.Space());
                    TransmitDataCallback(this, TerminalCommand.Enter());
                    _state = OpState.WaitingIntoBootloadMode;
                    return ScriptResult.NextStep;
                case OpState.WaitingIntoBootloadMode:
                    if (_stopwatch.ElapsedMilliseconds >= WAIT_BOOTLOAD_MODE_TIMEOUT)
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                    return ScriptResult.NextStep;
            }
            // Every state without a case, including Terminated after Stop, ends here.
            return ScriptResult.Terminated;
        }

        public void Stop()
        {
            _state = OpState.Terminated;
        }

        void CheckHintStrings(string text)
        {
            // State changes here happen only from the two waiting states, so a Terminated set by
            // Stop is not overwritten.
            switch (_state)
            {
                case OpState.WaitingIntoBootloadMode:
                    if (text.Contains("=>"))
                    {
                        _state = OpState.AtBootloadMode;
                    }
                    break;
                case OpState.Erasing:
                    // Only the last '%' in the buffer counts; an index of 0 leaves nothing before
                    // it to parse, so it is skipped.
                    int end = text.LastIndexOf("%");
                    if ( end > 0)
                    {
                        // Takes up to three characters before the '%'. For "... 45% complete" the
                        // slice is " 45", which is trimmed to "45". For "7%" the '%' is at index
                        // 1, so the slice is "7". A slice such as "x:5" from "x:5%" fails
                        // TryParse, and no progress is sent.
                        string percentage = end < 3 ? text.Substring(0, end) : text.Substring(end - 3, 3).TrimStart();
                        int val = 0;
                        if (int.TryParse(percentage,out val))
                        {
                            ChangeProgressCallback(this, val);
                        }
                    }
                    // This runs after the progress report, so when "100% complete" holds the last
                    // '%', 100 is reported before the state becomes Erased.
                    if (text.Contains("100% complete"))
                    {
                        _state = OpState.Erased;
                    }
                    break;
            }
        }
    }
}
