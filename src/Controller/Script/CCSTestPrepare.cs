/*
 * Prepares the CCS for testing by ending its other processes, using a state machine shared between
 * two methods. StepOver is polled; it sends the terminal commands and checks the timeouts.
 * PushReceivedData watches the text that comes back. The run changes to the root directory, waits
 * for a shell prompt, sends the kill command and expects PASS or FAIL, with each wait capped at 5
 * s. Only StepOver transmits; incoming text only changes _state, and the next StepOver acts on
 * that change.
 */
namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    using MELSAVEL.CSU3.FCT.Model;
    using System.Diagnostics;
    using System.Text;

    public class CCSTestPrepare : ScriptBase, IScript
    {
        /// <summary>
        /// In milliseconds, used for both waits.
        /// </summary>
        private const int WAIT_SYS_PROMPT_HINT = 5000;

        private enum OpState
        {
            Initialization,
            ChangeDir,
            Wait4ChangeDirHint,
            KillAllOtherProcess,
            Wait4KillAllOtherProcessHint,
            Finished,
            Terminated
        }
        private OpState _state;
        private Stopwatch _timeoutCounter;
        /// <summary>
        /// Accumulated received text, so a hint split across chunks still matches.
        /// </summary>
        private string _hintString;
        public CCSTestPrepare()
        {
            this.AllowExecute = true;
            this.Content = "CCS Kill All Other Process";
            this.Name = "Test Prepare";
            this._timeoutCounter = new Stopwatch();
            this.Initialize();
        }
        public void Initialize()
        {
            this._state = OpState.Initialization;
            this._hintString = "";
        }
        public void PushReceivedData(byte[] dataArray)
        {
            // Decoded with the system default code page rather than through
            // ConvertByteToAsciiString.
            string text = Encoding.Default.GetString(dataArray);
            this._hintString += text;
            this.CheckHintStrings(this._hintString);
            // Trimming comes after the check, so the next chunk is appended to what
            // KeepLastLineHint returned.
            this._hintString = this.KeepLastLineHint(this._hintString);
            this.PostMessageCallback(null, text, false);
        }
        /// <summary>
        /// Returns NextStep while polling should continue, Finished after PASS, and Terminated on
        /// timeout, FAIL or Stop. With AllowExecute false it reports Finished at once.
        /// </summary>
        public ScriptResult StepOver(object[] param)
        {
            if (!this.AllowExecute)
            {
                return ScriptResult.Finished;
            }
            switch (this._state)
            {
                case OpState.Initialization:
                    this.SetOpState(OpState.ChangeDir);
                    return ScriptResult.NextStep;
                case OpState.ChangeDir:
                    this._timeoutCounter.Stop();
                    this._timeoutCounter.Reset();
                    this._timeoutCounter.Start();
                    // Entering the waiting state before transmitting means a prompt arriving
                    // during the send is already matched.
                    this.SetOpState(OpState.Wait4ChangeDirHint);
                    this.TransmitDataCallback(this, TerminalCommand.ChangeToRootDir());
                    return ScriptResult.NextStep;
                case OpState.Wait4ChangeDirHint:
                    // A prompt seen meanwhile moves _state to KillAllOtherProcess, so this branch
                    // only ever times out. After 5 s it reports the timeout and returns
                    // Terminated, leaving _state as it is.
                    if (this._timeoutCounter.ElapsedMilliseconds < WAIT_SYS_PROMPT_HINT)
                    {
                        return ScriptResult.NextStep;
                    }
                    this.PostMessageCallback(this, this._state.ToString() + " Timeout\n", true);
                    return ScriptResult.Terminated;
                case OpState.KillAllOtherProcess:
                    this._timeoutCounter.Stop();
                    this._timeoutCounter.Reset();
                    this._timeoutCounter.Start();
                    // Same order as above: the timer restarts and the waiting state is set before
                    // the kill command is sent.
                    this.SetOpState(OpState.Wait4KillAllOtherProcessHint);
                    this.TransmitDataCallback(this, TerminalCommand.CCSKillAllOtherProcess());
                    return ScriptResult.NextStep;
                case OpState.Wait4KillAllOtherProcessHint:
                    if (this._timeoutCounter.ElapsedMilliseconds < WAIT_SYS_PROMPT_HINT)
                    {
                        return ScriptResult.NextStep;
                    }
                    this.PostMessageCallback(this, this._state.ToString() + " Timeout\n", true);
                    return ScriptResult.Terminated;
                case OpState.Finished:
                    return ScriptResult.Finished;
                case OpState.Terminated:
                default:
                    return ScriptResult.Terminated;
            }
        }
        public void Stop()
        {
            // Bypasses SetOpState, after which that method ignores every transition until
            // Initialize.
            this._state = OpState.Terminated;
        }
        private void CheckHintStrings(string text)
        {
            switch (this._state)
            {
                case OpState.Wait4ChangeDirHint:
                    if (text.Contains("root@") || text.Contains(":~#"))
                    {
                        this.SetOpState(OpState.KillAllOtherProcess);
                        return;
                    }
                    break;
                case OpState.Wait4KillAllOtherProcessHint:
                    // PASS wins if the buffer also contains FAIL.
                    if (text.Contains("PASS"))
                    {
                        this.SetOpState(OpState.Finished);
                        return;
                    }
                    if (text.Contains("FAIL"))
                    {
                        // FAIL makes Terminated stick, so the next StepOver ends the script.
                        this.SetOpState(OpState.Terminated);
                    }
                    break;
            }
        }
        private void SetOpState(OpState state)
        {
            // Keeps a stopped or failed run from being moved on by a late hint.
            if (this._state != OpState.Terminated)
            {
                this._state = state;
            }
        }
    }
}
