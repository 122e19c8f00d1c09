/*
 * Runs a primary MCU check on the target's shell as a polled state machine. StepOver is called
 * over and over to send commands and to check timeouts. PushReceivedData feeds in terminal output,
 * and CheckHintStrings scans it for the prompt and the test verdict, moving the shared _state
 * forward. The steps run in this order: start the stopwatch, send the change-to-root command, wait
 * for a shell prompt, send the MCU test command, then wait for "Success" or "Fail". A timeout, a
 * "Fail" reply or Stop ends the run as Terminated.
 */
using System;
using System.Linq;
using System.Diagnostics;
using MELSAVEL.CSU3.FCT.Model;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class AM335xPrimaryMcuTest : ScriptBase, IScript
    {
        const int WAIT_SYS_PROMPT_HINT = 5000;
        /// <summary>
        /// This limit reads the same stopwatch that Initialization started, and nothing restarts
        /// it, so time spent waiting for the prompt also counts against these 10000 ms.
        /// </summary>
        const int WAIT_PRIMARY_MCU_TEST_HINT =  10000;
        enum OpState
        {
            Initialization,
            ChangeDir,
            Wait4ChangeDirHint,
            DoPrimaryMcuTest,
            Wait4PrimaryMcuTestHint,
            Finished,
            Terminated,
        }
        /// <summary>
        /// StepOver writes this when it sends a command; CheckHintStrings writes it when received
        /// text completes a Wait4 state.
        /// </summary>
        private OpState _state;
        private Stopwatch _timeoutCounter;
        private string _hintString;

        public AM335xPrimaryMcuTest()
        {
            AllowExecute = true;
            Content = "AM335x Primary MCU Test";
            Name = "Primary MCU Test";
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
            string text = ConvertByteToAsciiString(dataArray, dataArray.Length);
            _hintString += text;
            // Scanning before trimming lets the newest chunk match together with the tail kept
            // from earlier chunks, so a hint split across two receives can still be found.
            CheckHintStrings(_hintString);
            _hintString = KeepLastLineHint(_hintString);
            PostMessageCallback(null, text, false);
        }

        public ScriptResult StepOver(object[] param)
        {
            // With execution disabled, the script reports Finished at once and sends nothing to
            // the device.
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
                    SetOpState(OpState.ChangeDir);
                    return ScriptResult.NextStep;
                #region Enter Root Dir
                case OpState.ChangeDir:
                    // The wait state is set before sending because CheckHintStrings ignores text
                    // while in ChangeDir; a reply handled during or right after the transmit is
                    // then still matched.
                    SetOpState(OpState.Wait4ChangeDirHint);
                    TransmitDataCallback(this, TerminalCommand.ChangeToRootDir());
                    return ScriptResult.NextStep;
                case OpState.Wait4ChangeDirHint:
                    // If no prompt has arrived by 5000 ms after Initialization, the next poll
                    // posts "Wait4ChangeDirHint Timeout" and the run ends as Terminated.
                    if (_timeoutCounter.ElapsedMilliseconds >= WAIT_SYS_PROMPT_HINT)
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                    return ScriptResult.NextStep;
                #endregion
                #region Do Primary MCU Test
                case OpState.DoPrimaryMcuTest:
                    SetOpState(OpState.Wait4PrimaryMcuTestHint);
                    TransmitDataCallback(this, TerminalCommand.PrimaryMcuTest());
                    return ScriptResult.NextStep;
                case OpState.Wait4PrimaryMcuTestHint:
                    if (_timeoutCounter.ElapsedMilliseconds >= WAIT_PRIMARY_MCU_TEST_HINT)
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
                case OpState.Wait4ChangeDirHint:
                    if ((text.Contains("root@")) || (text.Contains(":~#")))
                    {
                        SetOpState(OpState.DoPrimaryMcuTest);
                    }
                    break;
                case OpState.Wait4PrimaryMcuTestHint:
                    // "Success" is tested first, so a buffer holding both words finishes; "Fail"
                    // terminates without posting any message.
                    if (text.Contains("Success"))
                    {
                        SetOpState(OpState.Finished);
                    }
                    else if (text.Contains("Fail"))
                    {
                        SetOpState(OpState.Terminated);
                    }
                    break;
            }
        }

        void SetOpState(OpState state)
        {
            // Terminated is sticky, so a hint processed after Stop or a "Fail" cannot move the
            // state back.
            if (_state == OpState.Terminated) return;
            _state = state;
        }


    }
}
