/*
 * Runs the board's digital and analog IO test through a polled state machine. StepOver sends the
 * change-to-root-dir command, and when PushReceivedData's buffered output shows a shell prompt,
 * CheckHintStrings moves on so that StepOver sends the IO test command. A "Success" in the output
 * finishes the script; "Fail", a timeout or Stop terminates it. Every transition made through
 * SetOpState leaves Terminated in place once it is reached.
 */
using MELSAVEL.CSU3.FCT.Controller;
using MELSAVEL.CSU3.FCT.Controller.Script;
using MELSAVEL.CSU3.FCT.Model;
using System;
using System.Diagnostics;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class AM335xIOTest : ScriptBase, IScript
    {
        /// <summary>
        /// Both limits are in milliseconds from the single stopwatch start at Initialization; the
        /// stopwatch is never restarted afterwards.
        /// </summary>
        private const int WAIT_SYS_PROMPT_HINT = 5000; // 5 sec
        private const int WAIT_IO_TEST_HINT = 10000; // 10 sec

        /// <summary>
        /// States run in declared order; Terminated is handled by StepOver's default branch.
        /// </summary>
        enum OpState
        {
            Initialization,
            ChangeDir,          // No confirmation needed
            Wait4ChangeDirHint,
            DoIOTest,               // No confirmation needed
            Wait4IOTestHint,
            Finished,
            Terminated,
        }

        private OpState _state;
        private Stopwatch _timeoutCounter;
        /// <summary>
        /// Output carried across chunks so that a hint split between two reads can still match.
        /// </summary>
        private string _hintString;


        public AM335xIOTest()
        {
            AllowExecute = true;
            Content = "AM335x Digital & Analog IO Test";
            Name = "IO Test";
            _timeoutCounter = new Stopwatch();
            Initialize();
        }

        /// <summary>
        /// Resets the state and buffer for a new run; the stopwatch restarts on the first StepOver.
        /// </summary>
        public void Initialize()
        {
            _state = OpState.Initialization;
            _hintString = "";
        }

        /// <summary>
        /// Scans the buffer with the new text added before trimming it, then echoes only the new
        /// chunk.
        /// </summary>
        public void PushReceivedData(byte[] dataArray)
        {
            string text = ConvertByteToAsciiString(dataArray, dataArray.Length);
            _hintString += text;
            CheckHintStrings(_hintString);
            _hintString = KeepLastLineHint(_hintString);
            PostMessageCallback(null, text, false);
        }

        /// <summary>
        /// Called repeatedly, one action per call, returning NextStep until Finished or Terminated.
        /// When AllowExecute is off, it reports Finished without running.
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
                    SetOpState(OpState.ChangeDir);
                    return ScriptResult.NextStep;
                case OpState.ChangeDir:
                    // The state changes before sending so that the prompt reply is matched in the
                    // waiting state.
                    SetOpState(OpState.Wait4ChangeDirHint);
                    TransmitDataCallback(this, TerminalCommand.ChangeToRootDir());
                    return ScriptResult.NextStep;
                case OpState.Wait4ChangeDirHint:
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_SYS_PROMPT_HINT)
                    {
                        return ScriptResult.NextStep;
                    }
                    else
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                case OpState.DoIOTest:
                    SetOpState(OpState.Wait4IOTestHint);
                    TransmitDataCallback(this, TerminalCommand.IOTest());
                    return ScriptResult.NextStep;
                case OpState.Wait4IOTestHint:
                    // Example: the test result must arrive within 10000 ms of Initialization, time
                    // spent waiting for the prompt included.
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_IO_TEST_HINT)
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
            // Reached for Terminated, set by a "Fail" hint or Stop.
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
                case OpState.Wait4ChangeDirHint:
                    if( (text.Contains("root@") == true) 
                        || (text.Contains(":~#") == true))
                        {
                            SetOpState(OpState.DoIOTest);
                        }
                    break;
                case OpState.Wait4IOTestHint:
                    // "Success" wins if the buffer contains both words.
                    if (text.Contains("Success") == true)
                    {
                        SetOpState(OpState.Finished);
                    }
                    else if (text.Contains("Fail") == true)
                    {
                        SetOpState(OpState.Terminated);
                    }
                    break;
            }
        }

        private void SetOpState(OpState state)
        {
            // Keeps Terminated in place once it is set.
            if (_state != OpState.Terminated)
            {
                _state = state;
            }
        }
    }
}
