/*
 * Runs the second Ethernet port test on the board, stepping through a state machine that StepOver
 * polls and that incoming terminal text advances. PushReceivedData buffers board output and calls
 * CheckHintStrings, which moves from the shell prompt, to the "Success" result of the Ethernet 1
 * test command, to the "ready" line. StepOver sends the commands, enforces time limits and finally
 * pings the configured Ethernet1 address until one reply succeeds or five attempts fail. _state is
 * shared by both paths, and SetOpState never leaves Terminated once it is reached.
 */
using MELSAVEL.CSU3.FCT.Controller.Script;
using MELSAVEL.CSU3.FCT.Model;
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class AM335xEthernet1Test : ScriptBase, IScript
    {
        /// <summary>
        /// Millisecond limits read from _timeoutCounter. The stopwatch starts at Initialization and
        /// restarts only on "Success", so the first two waits are timed from the same point.
        /// </summary>
        private const int WAIT_SYS_PROMPT_HINT = 5000; // 5 sec
        private const int WAIT_ETHERNET_INIT_HINT = 10000; // 10 sec
        private const int WAIT_ETHERNET_READY_HINT = 10000; // 10 sec
        /// <summary>
        /// Upper bound on pings; the count rises before each one is sent.
        /// </summary>
        private const int MAX_CONNECTION_CHECK_RETRY = 5;

        /// <summary>
        /// Up to Finished, the states follow the declared order. Terminated is reached by a "Fail"
        /// hint, the retry limit or Stop, and it falls through to StepOver's default branch.
        /// </summary>
        enum OpState
        {
            Initialization,
            ChangeDir,          // No confirmation needed
            Wait4ChangeDirHint,
            InitEthernet1,          // No confirmation needed
            Wait4Ethernet1Hint,
            Wait4Ethernet1ReadyHint,
            Ethernet1ConectionStatusCheck,
            Finished,
            Terminated,
        }

        private OpState _state;
        private Stopwatch _timeoutCounter;
        /// <summary>
        /// Number of ping attempts so far; only Initialize sets it back to zero.
        /// </summary>
        private int _connectionCheckRetry;
        /// <summary>
        /// Holds text between received chunks so that a hint divided across chunks still matches.
        /// </summary>
        private string _hintString;


        public AM335xEthernet1Test()
        {
            AllowExecute = true;
            Content = "AM335x Ethernet 1 Test";
            Name = "Ethernet 1 Test";
            _timeoutCounter = new Stopwatch();
            Initialize();
        }

        /// <summary>
        /// Prepares a new run. The stopwatch is restarted later, by the Initialization step.
        /// </summary>
        public void Initialize()
        {
            _state = OpState.Initialization;
            _connectionCheckRetry = 0;
            _hintString = "";
        }

        /// <summary>
        /// The buffer, including the newest chunk, is scanned before it is trimmed, so a match can
        /// change _state before the raw chunk is echoed.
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
        /// Each poll does one thing. NextStep asks for another call, Finished marks success, and
        /// Terminated marks a timeout, failure or Stop; a disabled script returns Finished
        /// immediately.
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
                    // The state is set before transmitting so that the prompt reply is parsed
                    // under the waiting state.
                    SetOpState(OpState.Wait4ChangeDirHint);
                    TransmitDataCallback(this, TerminalCommand.ChangeToRootDir());
                    return ScriptResult.NextStep;
                case OpState.Wait4ChangeDirHint:
                    // Example: if the prompt never shows, a call once 5000 ms have elapsed since
                    // Initialization posts "Wait4ChangeDirHint Timeout" and returns Terminated.
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_SYS_PROMPT_HINT)
                    {
                        return ScriptResult.NextStep;
                    }
                    else
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                case OpState.InitEthernet1:
                    SetOpState(OpState.Wait4Ethernet1Hint);
                    TransmitDataCallback(this, TerminalCommand.Ethernet1Test());
                    return ScriptResult.NextStep;
                case OpState.Wait4Ethernet1Hint:
                    // The stopwatch still counts from Initialization here, so this 10 s also
                    // covers the prompt wait.
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_ETHERNET_INIT_HINT)
                    {
                        return ScriptResult.NextStep;
                    }
                    else
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                case OpState.Wait4Ethernet1ReadyHint:
                    // Timed from the "Success" hint, where the stopwatch was restarted.
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_ETHERNET_READY_HINT)
                    {
                        return ScriptResult.NextStep;
                    }
                    else
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                case OpState.Ethernet1ConectionStatusCheck:
                    // One ping per call; the retry notice is shown from the second attempt on.
                    if (_connectionCheckRetry > 0)
                    {
                        PostMessageCallback(this, "Ping Retry", true);
                    }
                    _connectionCheckRetry++;
                    // Trace: four failed attempts leave the state unchanged; the fifth failure
                    // makes the counter equal MAX_CONNECTION_CHECK_RETRY and sets Terminated. Any
                    // success sets Finished instead.
                    if (CheckConnection() == true)
                    {
                        SetOpState(OpState.Finished);
                    }
                    else
                    {
                        if (_connectionCheckRetry >= MAX_CONNECTION_CHECK_RETRY)
                        {
                            SetOpState(OpState.Terminated);
                        }
                    }
                    // Even after a final state is set, this call returns NextStep, and the
                    // following call reports the outcome.
                    return ScriptResult.NextStep;
                case OpState.Finished:
                    return ScriptResult.Finished;
                default:
                    break;
            }
            // Handles Terminated and any state not listed above.
            return ScriptResult.Terminated;
        }

        public void Stop()
        {
            // Bypasses SetOpState and forces the state, so the next StepOver returns Terminated.
            _state = OpState.Terminated;
        }

        /// <summary>
        /// Text is acted on only in the three waiting states.
        /// </summary>
        private void CheckHintStrings(string text)
        {
            switch (_state)
            {
                case OpState.Wait4ChangeDirHint:
                    if( (text.Contains("root@") == true) 
                        || (text.Contains(":~#") == true))
                        {
                            SetOpState(OpState.InitEthernet1);
                        }
                    break;
                case OpState.Wait4Ethernet1Hint:
                    // A buffer with both "Success" and "Fail" counts as success because "Success"
                    // is tested first. The restart gives the ready wait a fresh 10 s.
                    if (text.Contains("Success") == true)
                    {
                        _timeoutCounter.Stop();
                        _timeoutCounter.Reset();
                        _timeoutCounter.Start();
                        SetOpState(OpState.Wait4Ethernet1ReadyHint);
                    }
                    else if (text.Contains("Fail") == true)
                    {
                        SetOpState(OpState.Terminated);
                    }
                    break;
                case OpState.Wait4Ethernet1ReadyHint:
                    if (text.Contains("ready") == true)
                    {
                        SetOpState(OpState.Ethernet1ConectionStatusCheck);
                    }
                    break;
            }
        }

        private void SetOpState(OpState state)
        {
            // Once the state is Terminated, no later transition can overwrite it.
            if (_state != OpState.Terminated)
            {
                _state = state;
            }
        }

        private bool CheckConnection()
        {
            // Throws if the configured Ethernet1 text does not parse as an IP address.
            System.Net.IPAddress ipAddress = System.Net.IPAddress.Parse(Configuration.BoardAddress.Ethernet1);
            Ping pingSender = new Ping();
            // The reply timeout is 50 ms per ping.
            PingReply reply = pingSender.Send(ipAddress, 50);
            pingSender.Dispose();

            if (reply.Status == IPStatus.Success)
            {
                PostMessageCallback(this, "Ping " + ipAddress.ToString() + " OK\n", true);
                return true;
            }
            else
            {
                PostMessageCallback(this, "Ping " + ipAddress.ToString() + " Fail\n", true);
                return false;
            }

        }
    }
}
