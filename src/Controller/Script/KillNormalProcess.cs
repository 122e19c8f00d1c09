/*
 * Prepares the target for testing over its shell. It changes to the root directory, then kills
 * three processes, one command at a time. StepOver, polled repeatedly, switches to the matching
 * wait state and then sends each command. PushReceivedData collects terminal output, and
 * CheckHintStrings moves on to the next command when a shell prompt ("root@" or ":~#") shows up in
 * it. After the fourth prompt the state becomes Finished. A timeout or Stop ends the run as
 * Terminated, and SetOpState keeps it there.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using MELSAVEL.CSU3.FCT.Model;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class KillNormalProcess : ScriptBase, IScript
    {
        /// <summary>
        /// This one limit serves every wait. Each check reads a stopwatch that Initialization
        /// starts once and nothing restarts, so all four prompts must arrive within 5000 ms of the
        /// start.
        /// </summary>
        const int WAIT_SYS_PROMPT_HINT = 5000;
        enum OpState
        {
            Initialization,
            ChangeDir,
            Wait4ChangeDirHint,
            KillMainProcess,
            Wait4KillMainProcesHint,
            KillUdhcpcProcess,
            Wait4KillUdhcpcProcessHint,
            KillCrondProcess,
            Wait4KillCrondProcessHint,
            Finished,
            Terminated,
        }
        /// <summary>
        /// StepOver writes this when it sends a command; CheckHintStrings writes it when a prompt
        /// arrives.
        /// </summary>
        private OpState _state;
        private Stopwatch _timeoutCounter;
        /// <summary>
        /// Holds the received text gathered across calls. It is scanned in full first, then
        /// replaced by what KeepLastLineHint returns.
        /// </summary>
        private string _hintString;

        public KillNormalProcess()
        {
            AllowExecute = true;
            Content = "Stop Main Process";
            Name = "Test Prepare";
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
            string text = Encoding.Default.GetString(dataArray);
            _hintString += text;
            // Scanning before trimming lets a prompt split across two chunks match once the chunks
            // are joined.
            CheckHintStrings(_hintString);
            _hintString = KeepLastLineHint(_hintString);
            PostMessageCallback(null, text, false);
        }

        public ScriptResult StepOver(object[] param)
        {
            // With execution disabled, the script reports Finished at once and sends nothing.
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
                    // while in ChangeDir; a prompt handled during or right after the transmit is
                    // then still matched.
                    SetOpState(OpState.Wait4ChangeDirHint);
                    TransmitDataCallback(this, TerminalCommand.ChangeToRootDir());
                    return ScriptResult.NextStep;
                case OpState.Wait4ChangeDirHint:
                    // Example: if the first prompt came at 1200 ms, the later waits still time out
                    // at 5000 ms total, not at 6200 ms, because the stopwatch keeps running from
                    // Initialization.
                    if (_timeoutCounter.ElapsedMilliseconds >= WAIT_SYS_PROMPT_HINT)
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                    return ScriptResult.NextStep;
                #endregion
                #region Kill Main
                case OpState.KillMainProcess:
                    // Each kill step follows the same pattern: enter the wait state first, then
                    // send, so the following prompt advances the sequence.
                    SetOpState(OpState.Wait4KillMainProcesHint);
                    TransmitDataCallback(this, TerminalCommand.KillMainProcess());
                    return ScriptResult.NextStep;
                case OpState.Wait4KillMainProcesHint:
                    if (_timeoutCounter.ElapsedMilliseconds >= WAIT_SYS_PROMPT_HINT)
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                    return ScriptResult.NextStep;
                #endregion
                #region Kill Udhcpc
                case OpState.KillUdhcpcProcess:
                    SetOpState(OpState.Wait4KillUdhcpcProcessHint);
                    TransmitDataCallback(this, TerminalCommand.KillUdhcpcProcess());
                    return ScriptResult.NextStep;
                case OpState.Wait4KillUdhcpcProcessHint:
                    if (_timeoutCounter.ElapsedMilliseconds >= WAIT_SYS_PROMPT_HINT)
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                    return ScriptResult.NextStep;
                #endregion
                #region Kill Crond
                case OpState.KillCrondProcess:
                    SetOpState(OpState.Wait4KillCrondProcessHint);
                    TransmitDataCallback(this, TerminalCommand.KillCrondProcess());
                    return ScriptResult.NextStep;
                case OpState.Wait4KillCrondProcessHint:
                    if (_timeoutCounter.ElapsedMilliseconds >= WAIT_SYS_PROMPT_HINT)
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
                // All four wait states match the same prompt text and differ only in the state
                // they move to, so these cases fix the command order: main, then udhcpc, then
                // crond.
                case OpState.Wait4ChangeDirHint:
                    if ((text.Contains("root@")) || (text.Contains(":~#")))
                        {
                            SetOpState(OpState.KillMainProcess);
                        }
                        break;
                case OpState.Wait4KillMainProcesHint:
                    if ((text.Contains("root@")) || (text.Contains(":~#")))
                    {
                        SetOpState(OpState.KillUdhcpcProcess);
                    }
                    break; 
                case OpState.Wait4KillUdhcpcProcessHint:
                    if ((text.Contains("root@")) || (text.Contains(":~#")))
                    {
                        SetOpState(OpState.KillCrondProcess);
                    }
                    break; 
                case OpState.Wait4KillCrondProcessHint:
                    if ((text.Contains("root@")) || (text.Contains(":~#")))
                    {
                        // The last prompt completes the script, and the next StepOver returns
                        // Finished.
                        SetOpState(OpState.Finished);
                    }
                    break;

            }
        }

        void SetOpState(OpState state)
        {
            // Terminated is sticky, so a prompt processed after Stop cannot move the state back.
            if (_state == OpState.Terminated) return;
            _state = state;
        }


    }
}
