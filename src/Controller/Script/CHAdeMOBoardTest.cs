/*
 * Runs the GB / CHAdeMO board self test over a serial text link. It waits up to 10 s for the
 * board's firmware banner after power up, types the self-test command one character at a time,
 * then waits up to 20 s for the board to report that the test is done. StepOver is polled to start
 * each phase and enforce its timeout. PushReceivedData feeds every chunk to CheckHintStrings,
 * which advances the state on the banner, on each echoed character and on the done message. A fail
 * word seen during the test is latched and decides the result at SelfTestFinish.
 */
namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    using System.Diagnostics;
    using System.Text;

    public class CHAdeMOBoardTest : ScriptBase, IScript
    {
        private const int WAIT_POWER_UP_TIMEOUT = 10000;
        /// <summary>
        /// A single budget for typing the whole command and getting its echoes, not a per-character
        /// limit.
        /// </summary>
        private const int WAIT_SENDING_COMMAND = 3000;
        private const int WAIT_SELF_TEST_TIMEOUT = 20000;
        private const string CHAdeMO_SELF_TEST_CMD = "sft\n";
        private enum OpState
        {
            Initialization,
            Wait4PowerUpHint,
            DoSelfTest,
            SendingSelfTestCommand,
            Wait4SelfTestDoneHint,
            SelfTestFinish,
            Finished,
            Terminated
        }
        private OpState _state;
        private Stopwatch _timeoutCounter;
        private string _hintString;
        /// <summary>
        /// Latched true by any Fail, FAIL or fail text during the test; only Initialize clears it.
        /// </summary>
        private bool _getFailHint;
        /// <summary>
        /// Position in CHAdeMO_SELF_TEST_CMD of the character whose echo is awaited, which is also
        /// the next character to send.
        /// </summary>
        private int _selfTestCmdIndex;
        public CHAdeMOBoardTest()
        {
            this.AllowExecute = true;
            this.Content = "GB / CHAdeMO Board Self Test";
            this.Name = "CHAdeMO Test";
            this._timeoutCounter = new Stopwatch();
            this.Initialize();
        }
        public void Initialize()
        {
            this._state = OpState.Initialization;
            this._hintString = "";
            this._getFailHint = false;
            this._selfTestCmdIndex = 0;
        }
        /// <summary>
        /// Sends only the byte at _selfTestCmdIndex; once the index is past the end it sends
        /// nothing.
        /// </summary>
        private void SendSelfTestCommand()
        {
            byte[] commandByte = new byte[1];
            if (this._selfTestCmdIndex < Encoding.ASCII.GetBytes(CHAdeMO_SELF_TEST_CMD).Length)
            {
                commandByte[0] = Encoding.ASCII.GetBytes(CHAdeMO_SELF_TEST_CMD)[this._selfTestCmdIndex];
                this.TransmitDataCallback(this, commandByte);
            }
        }
        public void PushReceivedData(byte[] dataArray)
        {
            string text = this.ConvertByteToAsciiString(dataArray, dataArray.Length);
            // The raw chunk is passed, not a buffer. The echo check needs the chunk alone, and
            // CheckHintStrings does its own appending.
            this.CheckHintStrings(text);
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
                // Nothing is transmitted here; the board is expected to print its banner by itself
                // after power up.
                case OpState.Initialization:
                    this._timeoutCounter.Stop();
                    this._timeoutCounter.Reset();
                    this._timeoutCounter.Start();
                    this.SetOpState(OpState.Wait4PowerUpHint);
                    return ScriptResult.NextStep;
                case OpState.Wait4PowerUpHint:
                    if (this._timeoutCounter.ElapsedMilliseconds < WAIT_POWER_UP_TIMEOUT)
                    {
                        return ScriptResult.NextStep;
                    }
                    this.PostMessageCallback(this, this._state.ToString() + " Timeout\n", true);
                    return ScriptResult.Terminated;
                case OpState.DoSelfTest:
                    this._timeoutCounter.Stop();
                    this._timeoutCounter.Reset();
                    this._timeoutCounter.Start();
                    // The state changes before the first byte goes out, so its echo is compared
                    // against index 0.
                    this.SetOpState(OpState.SendingSelfTestCommand);
                    this.SendSelfTestCommand();
                    return ScriptResult.NextStep;
                // If an echo never arrives as a lone matching character, no further byte is sent
                // and this phase fails after 3 s.
                case OpState.SendingSelfTestCommand:
                    if (this._timeoutCounter.ElapsedMilliseconds < WAIT_SENDING_COMMAND)
                    {
                        return ScriptResult.NextStep;
                    }
                    this.PostMessageCallback(this, this._state.ToString() + " Timeout\n", true);
                    return ScriptResult.Terminated;
                case OpState.Wait4SelfTestDoneHint:
                    if (this._timeoutCounter.ElapsedMilliseconds < WAIT_SELF_TEST_TIMEOUT)
                    {
                        return ScriptResult.NextStep;
                    }
                    this.PostMessageCallback(this, this._state.ToString() + " Timeout\n", true);
                    // Even with a latched fail this call returns Terminated. The state change only
                    // affects later calls, which then report the self-test fail.
                    if (this._getFailHint)
                    {
                        this.SetOpState(OpState.SelfTestFinish);
                    }
                    return ScriptResult.Terminated;
                case OpState.SelfTestFinish:
                    this._timeoutCounter.Stop();
                    this._timeoutCounter.Reset();
                    // Reached once "Self Test Done" arrives. A fail seen at any point during the
                    // wait turns the result into Terminated, otherwise Finished. _state is left as
                    // it is, so every later call repeats the same result.
                    if (this._getFailHint)
                    {
                        this.PostMessageCallback(this, "GB / CHAdeMO Self Test Fail\n", true);
                        return ScriptResult.Terminated;
                    }
                    return ScriptResult.Finished;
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
            // Appended before the switch. The early returns below skip the trim at the end, so
            // text received at a transition stays in the buffer for the next phase.
            this._hintString += text;
            switch (this._state)
            {
                case OpState.Wait4PowerUpHint:
                    if (this._hintString.Contains("AP-FIRMWARE VER"))
                    {
                        this.SetOpState(OpState.DoSelfTest);
                        return;
                    }
                    break;
                case OpState.SendingSelfTestCommand:
                    // Only a chunk of exactly one character, equal to the expected one, counts as
                    // the echo. A chunk carrying several characters is ignored.
                    if (text.Length == 1 && Encoding.ASCII.GetBytes(text)[0] == Encoding.ASCII.GetBytes(CHAdeMO_SELF_TEST_CMD)[this._selfTestCmdIndex])
                    {
                        this._selfTestCmdIndex++;
                        this.SendSelfTestCommand();
                        // For "sft\n" (4 bytes) the limit is 3. The echoes of s, t and f raise the
                        // index to 1, 2 and 3 and send t, f and the newline. After the f echo the
                        // index is 3, so the newline is sent but its echo is not awaited, and the
                        // 20 s wait starts.
                        if (this._selfTestCmdIndex >= Encoding.ASCII.GetBytes(CHAdeMO_SELF_TEST_CMD).Length - 1)
                        {
                            this._timeoutCounter.Stop();
                            this._timeoutCounter.Reset();
                            this._timeoutCounter.Start();
                            this.SetOpState(OpState.Wait4SelfTestDoneHint);
                            return;
                        }
                    }
                    break;
                case OpState.Wait4SelfTestDoneHint:
                    // Checked before "Self Test Done", so a chunk containing both still latches
                    // the failure.
                    if (this._hintString.Contains("Fail") || this._hintString.Contains("FAIL") || this._hintString.Contains("fail"))
                    {
                        this._getFailHint = true;
                    }
                    if (this._hintString.Contains("Self Test Done"))
                    {
                        this.SetOpState(OpState.SelfTestFinish);
                    }
                    break;
            }
            this._hintString = this.KeepLastLineHint(this._hintString);
        }
        /// <summary>
        /// Terminated cannot be left through this method, so a late hint does not revive a stopped
        /// run.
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
