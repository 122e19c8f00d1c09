/*
 * Runs an SD card test on the CCS over a text terminal, as a state machine driven from two sides.
 * StepOver is polled over and over; it sends commands and enforces the timeouts. PushReceivedData
 * gathers the terminal text and moves the state on when an expected hint appears. The run changes
 * to the root directory, waits up to 5 s for a shell prompt, sends the SD card test command, then
 * waits up to 10 s for PASS or FAIL. Initialize resets the state and the text buffer for a new
 * run.
 */
namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    using MELSAVEL.CSU3.FCT.Model;
    using System.Diagnostics;

    public class CCSSDCardTest : ScriptBase, IScript
    {
        private const int WAIT_SYS_PROMPT_HINT = 5000;
        private const int WAIT_SD_CARD_TEST_HINT = 10000;
        private enum OpState
        {
            Initialization,
            ChangeDir,
            Wait4ChangeDirHint,
            DoCCSSDCardTest,
            Wait4CCSSDCardTestHint,
            Finished,
            Terminated
        }
        /// <summary>
        /// Written by both StepOver and CheckHintStrings. Once it is Terminated, only Initialize
        /// moves it elsewhere.
        /// </summary>
        private OpState _state;
        private Stopwatch _timeoutCounter;
        /// <summary>
        /// Received text that has not been discarded yet, so a hint split across two chunks, such
        /// as "roo" then "t@", still matches.
        /// </summary>
        private string _hintString;
        public CCSSDCardTest()
        {
            this.AllowExecute = true;
            this.Content = "CCS SD Card Test";
            this.Name = "SD Card Test";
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
            string textValue = ConvertByteToAsciiString(dataArray, dataArray.Length);
            this._hintString += textValue;
            // The check sees the whole accumulated text before trimming. The buffer is then
            // replaced by whatever KeepLastLineHint returns.
            this.CheckHintStrings(this._hintString);
            this._hintString = this.KeepLastLineHint(this._hintString);
            this.PostMessageCallback(null, textValue, false);
        }
        /// <summary>
        /// Returns NextStep while the script should be polled again, Finished after PASS, and
        /// Terminated on timeout, FAIL or Stop. When AllowExecute is false it reports Finished
        /// without sending anything.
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
                    // The waiting state is set before the command goes out, so a prompt that
                    // arrives while the command is being sent is already matched.
                    this.SetOpState(OpState.Wait4ChangeDirHint);
                    this.TransmitDataCallback(this, TerminalCommand.ChangeToRootDir());
                    return ScriptResult.NextStep;
                case OpState.Wait4ChangeDirHint:
                    // Stays here until CheckHintStrings moves the state on. After 5 s the call
                    // returns Terminated but leaves _state unchanged.
                    if (this._timeoutCounter.ElapsedMilliseconds < WAIT_SYS_PROMPT_HINT)
                    {
                        return ScriptResult.NextStep;
                    }
                    this.PostMessageCallback(this, this._state.ToString() + " Timeout\n", true);
                    return ScriptResult.Terminated;
                case OpState.DoCCSSDCardTest:
                    this._timeoutCounter.Stop();
                    this._timeoutCounter.Reset();
                    this._timeoutCounter.Start();
                    this.SetOpState(OpState.Wait4CCSSDCardTestHint);
                    this.TransmitDataCallback(this, TerminalCommand.CCSSDCardTest());
                    return ScriptResult.NextStep;
                case OpState.Wait4CCSSDCardTestHint:
                    // The test gets twice the prompt budget; PASS or FAIL seen meanwhile moves
                    // _state to Finished or Terminated.
                    if (this._timeoutCounter.ElapsedMilliseconds < WAIT_SD_CARD_TEST_HINT)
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
            // From here SetOpState refuses every later transition, so a hint arriving after Stop
            // cannot resume the run.
            this._state = OpState.Terminated;
        }
        private void CheckHintStrings(string text)
        {
            switch (this._state)
            {
                case OpState.Wait4ChangeDirHint:
                    // Either a root login fragment or the home-directory prompt counts as the
                    // shell being ready.
                    if (text.Contains("root@") || text.Contains(":~#"))
                    {
                        this.SetOpState(OpState.DoCCSSDCardTest);
                        return;
                    }
                    break;
                case OpState.Wait4CCSSDCardTestHint:
                    // PASS is tested first, so a buffer holding both PASS and FAIL counts as a
                    // pass.
                    if (text.Contains("PASS"))
                    {
                        this.SetOpState(OpState.Finished);
                        return;
                    }
                    if (text.Contains("FAIL"))
                    {
                        this.SetOpState(OpState.Terminated);
                    }
                    break;
            }
        }
        /// <summary>
        /// Terminated is sticky: a late hint cannot revive a stopped or failed run.
        /// </summary>
        private void SetOpState(OpState state)
        {
            if (this._state != OpState.Terminated)
            {
                this._state = state;
            }
        }
    }
}
