/*
 * Runs a board communication test as a step-driven script over a serial terminal. The caller calls
 * StepOver again and again; it sends a change-to-root-directory command and then the comm test
 * command. Meanwhile PushReceivedData takes terminal output and, through CheckHintStrings, moves
 * the shared _state forward when the expected prompt or result text appears. Each wait state gives
 * up with Terminated once its time limit passes, and both limits count from the one stopwatch
 * start made in the Initialization step. Stop or a "Fail" reply forces Terminated, which only
 * Initialize clears.
 */
using System.Diagnostics;
using MELSAVEL.CSU3.FCT.Controller.Script;
using MELSAVEL.CSU3.FCT.Model;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class AM335xCommTest : ScriptBase, IScript
    {
        private enum OpState
        {
            Initialization = 0,
            ChangeDir,
            Wait4ChangeDirHint,
            DoCommTest,
            Wait4CommTestHint,
            Finished,
            Terminated
        }

        private const int WAIT_SYS_PROMPT_HINT = 5 * 1000;              // wait for sys prompt hint: 5 sec
        private const int WAIT_COMMUCATION_TEST_HINT = 10 * 1000;       // wait for communication test hint: 10 sec

        private OpState _state;
        private Stopwatch _timeoutCounter;
        private string _hintString;

        public AM335xCommTest()
        {
            AllowExecute = true;
            Content = "AM335x CAN Bus, RS485, UART Test";
            Name = "Comm Test";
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
            // Text that KeepLastLineHint left in _hintString on earlier calls is checked together
            // with the new bytes, so a hint split across two reads can still match when its first
            // part was kept.
            string text = ConvertByteToAsciiString(dataArray, dataArray.Length);
            _hintString += text;

            CheckHintStrings(_hintString);
            _hintString = KeepLastLineHint(_hintString);

            PostMessageCallback(null, text, false);
        }

        public ScriptResult StepOver(object[] param)
        {
            if (!AllowExecute)
            {
                return ScriptResult.Finished;
            }

            switch (_state)
            {
                case OpState.Initialization:
                    // Stop, Reset and Start give a zero count for this run. The count is not
                    // restarted later, so the 10 s comm test limit also covers the time spent
                    // waiting for the prompt.
                    _timeoutCounter.Stop();
                    _timeoutCounter.Reset();
                    _timeoutCounter.Start();
                    SetOpState(OpState.ChangeDir);
                    return ScriptResult.NextStep;

                case OpState.ChangeDir:
                    // The wait state is set before the command goes out, so a prompt that arrives
                    // during transmission is already checked against Wait4ChangeDirHint.
                    SetOpState(OpState.Wait4ChangeDirHint);
                    TransmitDataCallback(this, TerminalCommand.ChangeToRootDir());
                    return ScriptResult.NextStep;

                case OpState.Wait4ChangeDirHint:
                    // The move to DoCommTest happens in PushReceivedData; this branch only checks
                    // the 5 s limit.
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_SYS_PROMPT_HINT)
                    {
                        return ScriptResult.NextStep;
                    }

                    PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                    return ScriptResult.Terminated;

                case OpState.DoCommTest:
                    SetOpState(OpState.Wait4CommTestHint);
                    TransmitDataCallback(this, TerminalCommand.CommTest());
                    return ScriptResult.NextStep;

                case OpState.Wait4CommTestHint:
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_COMMUCATION_TEST_HINT)
                    {
                        return ScriptResult.NextStep;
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
                case OpState.Wait4ChangeDirHint:    // cd ~
                    if (text.Contains("root@") || text.Contains(":~#"))
                    {
                        SetOpState(OpState.DoCommTest);
                    }

                    break;

                case OpState.Wait4CommTestHint:
                    // Success is tested first, so output that contains both words counts as a
                    // pass.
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

        private void SetOpState(OpState state)
        {
            // Terminated is sticky: once Stop or a Fail reply sets it, later hints and steps
            // cannot overwrite it.
            if (_state != OpState.Terminated)
            {
                _state = state;       
            }
        }
    }
}
