/*
 * Runs the board's USB and SD card test as a polled state machine. StepOver sends the
 * change-to-root-dir command and waits, and when PushReceivedData's buffered output shows a shell
 * prompt, CheckHintStrings moves on so that StepOver sends the storage test command. "Success" in
 * the output finishes the script; "Fail", a timeout or Stop terminates it. SetOpState keeps
 * Terminated fixed once it is reached.
 */
using MELSAVEL.CSU3.FCT.Controller.Script;
using MELSAVEL.CSU3.FCT.Model;
using System;
using System.Diagnostics;
using System.Linq;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class AM335xStorageTest : ScriptBase, IScript
    {
        /// <summary>
        /// Both limits count from the one stopwatch start at Initialization; nothing restarts the
        /// stopwatch later.
        /// </summary>
        private const int WAIT_SYS_PROMPT_HINT = 5000; // 5 sec
        private const int WAIT_STORAGE_TEST_HINT = 10000; // 10 sec

        /// <summary>
        /// States follow the declared order, and Terminated goes through StepOver's default branch.
        /// </summary>
        enum OpState
        {
            Initialization,
            ChangeDir,          // No confirmation needed
            Wait4ChangeDirHint,
            DoStorageTest,          // No confirmation needed
            Wait4StorageTestHint,
            Finished,
            Terminated,
        }

        private OpState _state;
        private Stopwatch _timeoutCounter;
        /// <summary>
        /// Buffered output between chunks so that a split hint can still be found.
        /// </summary>
        private string _hintString;


        public AM335xStorageTest()
        {
            AllowExecute = true;
            Content = "AM335x USB & SD Card Test";
            Name = "Storage Test";
            _timeoutCounter = new Stopwatch();
            Initialize();
        }

        /// <summary>
        /// Prepares a fresh run; the stopwatch is restarted on the first StepOver.
        /// </summary>
        public void Initialize()
        {
            _state = OpState.Initialization;
            _hintString = "";
        }

        /// <summary>
        /// The buffer is scanned with the new chunk included before trimming, and then only the raw
        /// chunk is echoed.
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
        /// One action per call; NextStep means poll again, and a disabled script returns Finished
        /// straight away.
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
                    // The waiting state is set before sending so that the prompt reply is matched
                    // there.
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
                case OpState.DoStorageTest:
                    SetOpState(OpState.Wait4StorageTestHint);
                    TransmitDataCallback(this, TerminalCommand.StorageTest());
                    return ScriptResult.NextStep;
                case OpState.Wait4StorageTestHint:
                    // Example: if the prompt took 3000 ms, about 7000 ms remain for the test
                    // result before "Wait4StorageTestHint Timeout" is posted.
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_STORAGE_TEST_HINT)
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
            // Reached for Terminated, whether from a "Fail" hint or Stop.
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
                            SetOpState(OpState.DoStorageTest);
                        }
                    break;
                case OpState.Wait4StorageTestHint:
                    // "Success" is tested first, so it wins when both words are in the buffer.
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
            // Terminated is never overwritten through this method.
            if (_state != OpState.Terminated)
            {
                _state = state;
            }
        }
    }
}
