/*
 * Stops an autoboot countdown so the device stays in bootload mode, which is recognised by the
 * "=>" prompt. StepOver is polled over and over. It waits up to 20 s for the countdown message,
 * sends two spaces once CheckHintStrings has seen that message, then waits up to 5 s for the
 * prompt. PushReceivedData gathers terminal text and lets CheckHintStrings move the state when a
 * hint appears. Both methods share _state and the one stopwatch.
 */
namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    using MELSAVEL.CSU3.FCT.Model;
    using System.Diagnostics;
    using System.Text;

    public class EnterBootloadMode : ScriptBase, IScript
    {
        private const int WAIT_STOP_AUTOBOOT_TIMEOUT = 20000;
        private const int WAIT_BOOTLOAD_MODE_TIMEOUT = 5000;
        private Stopwatch _stopwatch;
        private enum OpState
        {
            Idle,
            WaitingStopAutobootHint,
            GotStopAutobootHint,
            WaitingIntoBootloadMode,
            AtBootloadMode,
            Finished,
            Terminated
        }
        /// <summary>
        /// Assigned directly everywhere, with no guard on leaving Terminated. CheckHintStrings acts
        /// only in its two waiting states, so it cannot move a stopped run.
        /// </summary>
        private OpState _state;
        private string _hintString;
        public EnterBootloadMode()
        {
            this.AllowExecute = true;
            this.Content = "Enter Bootload Mode";
            this.Name = "Bootload Mode";
            this._stopwatch = new Stopwatch();
            this.Initialize();
        }
        public void Initialize()
        {
            this._state = OpState.Idle;
            this._hintString = "";
        }
        public void PushReceivedData(byte[] dataArray)
        {
            string text = Encoding.Default.GetString(dataArray);
            this._hintString += text;
            this.CheckHintStrings(this._hintString);
            this._hintString = this.KeepLastLineHint(this._hintString);
            this.PostMessageCallback(null, text, false);
        }
        public ScriptResult StepOver(object[] param)
        {
            if (!this.AllowExecute)
            {
                return ScriptResult.Finished;
            }
            switch (this._state)
            {
                // The stopwatch is restarted at each timed phase, because Initialize does not
                // reset it.
                case OpState.Idle:
                    this._stopwatch.Stop();
                    this._stopwatch.Reset();
                    this._stopwatch.Start();
                    this.PostMessageCallback(this, "Waiting for hint 'Press SPACE key 2 times to abort autoboot in 1 seconds' (20 sec timeout)...\n", true);
                    this._state = OpState.WaitingStopAutobootHint;
                    return ScriptResult.NextStep;
                case OpState.WaitingStopAutobootHint:
                    // CheckHintStrings leaves this state once the countdown message appears.
                    // Otherwise, after 20 s, the call returns Terminated with _state unchanged.
                    if (this._stopwatch.ElapsedMilliseconds < WAIT_STOP_AUTOBOOT_TIMEOUT)
                    {
                        return ScriptResult.NextStep;
                    }
                    this.PostMessageCallback(this, this._state.ToString() + " Timeout\n", true);
                    return ScriptResult.Terminated;
                case OpState.GotStopAutobootHint:
                    // Gives the prompt its own 5 s window, counted from the moment the spaces are
                    // sent.
                    this._stopwatch.Stop();
                    this._stopwatch.Reset();
                    this._stopwatch.Start();
                    // Two separate transmissions, matching the two presses the countdown message
                    // asks for.
                    this.TransmitDataCallback(this, TerminalCommand.Space());
                    this.TransmitDataCallback(this, TerminalCommand.Space());
                    this._state = OpState.WaitingIntoBootloadMode;
                    return ScriptResult.NextStep;
                case OpState.WaitingIntoBootloadMode:
                    if (this._stopwatch.ElapsedMilliseconds < WAIT_BOOTLOAD_MODE_TIMEOUT)
                    {
                        return ScriptResult.NextStep;
                    }
                    this.PostMessageCallback(this, this._state.ToString() + " Timeout\n", true);
                    return ScriptResult.Terminated;
                // Takes one extra step: this call returns NextStep, and only the next call reports
                // Finished.
                case OpState.AtBootloadMode:
                    this._stopwatch.Stop();
                    this._stopwatch.Reset();
                    this._state = OpState.Finished;
                    return ScriptResult.NextStep;
                case OpState.Finished:
                    return ScriptResult.Finished;
                case OpState.Terminated:
                default:
                    return ScriptResult.Terminated;
            }
        }
        public void Stop()
        {
            this._state = OpState.Terminated;
        }
        private void CheckHintStrings(string text)
        {
            switch (this._state)
            {
                case OpState.WaitingIntoBootloadMode:
                    // Matched in the accumulated text, so a prompt split across chunks is still
                    // found.
                    if (text.Contains("=>"))
                    {
                        this._state = OpState.AtBootloadMode;
                        return;
                    }
                    break;
                case OpState.WaitingStopAutobootHint:
                    // Either fragment of the countdown message is enough. The stopwatch is reset
                    // here and restarted by StepOver when it sends the spaces.
                    if (text.Contains("abort autoboot") || text.Contains("SPACE key"))
                    {
                        this._stopwatch.Stop();
                        this._stopwatch.Reset();
                        this._state = OpState.GotStopAutobootHint;
                    }
                    break;
            }
        }
    }
}
