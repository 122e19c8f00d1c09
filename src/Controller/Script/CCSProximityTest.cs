/*
 * Runs the board's proximity test from its terminal as a polled state machine. Each StepOver call
 * either sends a command (change to the root directory, then the proximity test) and restarts the
 * stopwatch, or checks a wait state against its timeout. PushReceivedData collects received text
 * and passes it to CheckHintStrings, which moves the state on after the prompt and settles the
 * result on PASS or FAIL. The outcome is reported by the next StepOver. Terminated, from Stop or
 * FAIL, is left only through Initialize.
 */
using System;
using System.Diagnostics;
using MELSAVEL.CSU3.FCT.Model;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class CCSProximityTest : ScriptBase, IScript
    {
        private enum OpState
        {
            Initialization = 0x00,
            ChangeDir,
            Wait4ChangeDirHint,
            DoCCSProximityTest,
            Wait4CCSProximityTestHint,
            Finished,
            Terminated,
        }

        /// <summary>
        /// Millisecond limits: 5000 for the prompt and 10000 for the proximity verdict.
        /// </summary>
        private const int WAIT_SYS_PROMPT_HINT = 5000;
        private const int WAIT_PROXIMITY_TEST_HINT = 10000;

        private OpState _state = OpState.Initialization;
        private Stopwatch _timeoutCounter = new Stopwatch();
        /// <summary>
        /// Text carried between received chunks, so a split hint can still be recognised.
        /// </summary>
        private String _hintString = "";

        public CCSProximityTest()
        {
            AllowExecute = true;
            Content = "CCS AM_IO_2 With CCS_Proximity Test";
            Name = "Proximity Test";
            Initialize();
        }

        public void Initialize()
        {
            // Assigns the state directly, so a terminated script can be restarted from here.
            _state = OpState.Initialization;
            _hintString = "";
        }

        public void PushReceivedData(byte[] dataArray)
        {
            var dataString = ConvertByteToAsciiString(dataArray, dataArray.Length);

            // Appending before checking, and trimming after, keeps each check on the previous tail
            // plus the new chunk.
            _hintString += dataString;
            // Detect specific string or patten
            CheckHintStrings(_hintString);
            // for next time compare
            _hintString = KeepLastLineHint(_hintString);

            PostMessageCallback(null, dataString, false);
        }

        public ScriptResult StepOver(object[] param)
        {
            if (!AllowExecute)
            {
                // Disabled scripts finish immediately without talking to the board.
                return ScriptResult.Finished;
            }

            switch (_state)
            {
                case OpState.Initialization:
                    SetOpState(OpState.ChangeDir);
                    return ScriptResult.NextStep;
                case OpState.ChangeDir:
                    _timeoutCounter.Stop();
                    _timeoutCounter.Reset();
                    _timeoutCounter.Start();
                    // The wait state is set before the send, so a fast reply is not missed.
                    SetOpState(OpState.Wait4ChangeDirHint);
                    TransmitDataCallback(this, TerminalCommand.ChangeToRootDir());
                    return ScriptResult.NextStep;
                case OpState.Wait4ChangeDirHint:
                    // Example: with no prompt, polls at 0 to 4999 ms return NextStep, and the
                    // first poll at 5000 ms or later posts the timeout. _state itself stays as it
                    // was.
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_SYS_PROMPT_HINT)
                        return ScriptResult.NextStep;
                    PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                    return ScriptResult.Terminated;
                case OpState.DoCCSProximityTest:
                    _timeoutCounter.Stop();
                    _timeoutCounter.Reset();
                    _timeoutCounter.Start();
                    SetOpState(OpState.Wait4CCSProximityTestHint);
                    TransmitDataCallback(this, TerminalCommand.CCSProximityTest());
                    return ScriptResult.NextStep;
                case OpState.Wait4CCSProximityTestHint:
                    // Measured from the proximity command, with the same pattern but a 10000 ms
                    // limit.
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_PROXIMITY_TEST_HINT)
                    {
                        return ScriptResult.NextStep;   // continue to next step               
                    }
                    PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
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
            _state = OpState.Terminated;
        }

        private void CheckHintStrings(string text)
        {
            switch (_state)
            {
                case OpState.Wait4ChangeDirHint:
                    if (text.Contains("root@") || text.Contains(":~#"))
                        SetOpState(OpState.DoCCSProximityTest);
                    break;
                case OpState.Wait4CCSProximityTestHint:
                    // PASS takes precedence over FAIL when both appear in the buffer.
                    if(text.Contains("PASS"))
                        SetOpState(OpState.Finished);
                    else if (text.Contains("FAIL"))
                        SetOpState(OpState.Terminated);
                    break;
                default:
                    break;
            }
        }
        private void SetOpState(OpState state)
        {
            // Once terminated, late hints cannot move the script back to a running state.
            if (_state != OpState.Terminated)
                _state = state;
        }
    }
}
