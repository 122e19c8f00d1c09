/*
 * Runs a test of the board's first Ethernet port as a polled state machine over the serial
 * terminal. StepOver performs one step or timeout check per call, while PushReceivedData feeds
 * board output into a buffer that CheckHintStrings scans for hints that move the state forward.
 * The sequence is: send the change-to-root-dir command, wait for a shell prompt, send the Ethernet
 * 0 test command, wait for "Success", wait for "ready", then ping the configured Ethernet0 address
 * up to five times. Both paths share _state, and SetOpState never moves it out of Terminated.
 */
using MELSAVEL.CSU3.FCT.Controller.Script;
using MELSAVEL.CSU3.FCT.Model;
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class AM335xEthernet0Test : ScriptBase, IScript
    {
        /// <summary>
        /// Limits are in milliseconds against _timeoutCounter, which restarts only at
        /// Initialization and when "Success" is seen, so the prompt wait and the test-command wait
        /// share one start time.
        /// </summary>
        private const int WAIT_SYS_PROMPT_HINT = 5000; // 5 sec
        private const int WAIT_ETHERNET_INIT_HINT = 10000; // 10 sec
        private const int WAIT_ETHERNET_READY_HINT = 10000; // 10 sec
        /// <summary>
        /// The counter is raised before each ping, so at most five pings are sent and the fifth
        /// failure ends the test.
        /// </summary>
        private const int MAX_CONNECTION_CHECK_RETRY = 5;

        /// <summary>
        /// Up to Finished, the states run in the order declared here. Terminated can come from a
        /// "Fail" hint, the ping check or Stop, and StepOver handles it in its default branch.
        /// </summary>
        enum OpState
        {
            Initialization,
            ChangeDir,          // No confirmation needed
            Wait4ChangeDirHint,
            InitEthernet0,          // No confirmation needed
            Wait4Ethernet0Hint,
            Wait4Ethernet0ReadyHint,
            Ethernet0ConectionStatusCheck,
            Finished,
            Terminated,
        }

        private OpState _state;
        private Stopwatch _timeoutCounter;
        /// <summary>
        /// Ping attempts made so far; it is reset only by Initialize.
        /// </summary>
        private int _connectionCheckRetry;
        /// <summary>
        /// Received text carried between chunks, so that a hint split across two chunks can still
        /// match; it is trimmed after each scan.
        /// </summary>
        private string _hintString;


        public AM335xEthernet0Test()
        {
            AllowExecute = true;
            Content = "AM335x Ethernet 0 Test";
            Name = "Ethernet 0 Test";
            _timeoutCounter = new Stopwatch();
            Initialize();
        }

        /// <summary>
        /// Rearms the script for another run; the stopwatch is left alone here and restarts on the
        /// first StepOver.
        /// </summary>
        public void Initialize()
        {
            _state = OpState.Initialization;
            _connectionCheckRetry = 0;
            _hintString = "";
        }

        /// <summary>
        /// The new chunk is appended and the whole buffer is scanned, which may change _state,
        /// before the buffer is trimmed; only the new chunk is echoed out.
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
        /// Polled repeatedly, with at most one action per call. It returns NextStep to be called
        /// again, Finished on success, or Terminated on timeout, failure or Stop. A script with
        /// AllowExecute off reports Finished at once.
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
                    // The state changes before the command goes out, so any reply handled by
                    // PushReceivedData is checked against the prompt hints.
                    SetOpState(OpState.Wait4ChangeDirHint);
                    TransmitDataCallback(this, TerminalCommand.ChangeToRootDir());
                    return ScriptResult.NextStep;
                case OpState.Wait4ChangeDirHint:
                    // Example: if no prompt arrives, the first call made 5000 ms or more after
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
                case OpState.InitEthernet0:
                    SetOpState(OpState.Wait4Ethernet0Hint);
                    TransmitDataCallback(this, TerminalCommand.Ethernet0Test());
                    return ScriptResult.NextStep;
                case OpState.Wait4Ethernet0Hint:
                    // The stopwatch was not restarted after the prompt, so this 10 s limit
                    // includes time already spent waiting for the prompt.
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_ETHERNET_INIT_HINT)
                    {
                        return ScriptResult.NextStep;
                    }
                    else
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                case OpState.Wait4Ethernet0ReadyHint:
                    // This limit runs from the moment "Success" was seen, because the stopwatch
                    // restarts there.
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_ETHERNET_READY_HINT)
                    {
                        return ScriptResult.NextStep;
                    }
                    else
                    {
                        PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                        return ScriptResult.Terminated;
                    }
                case OpState.Ethernet0ConectionStatusCheck:
                    // Each call sends exactly one ping, and every attempt after the first is
                    // announced as a retry.
                    if (_connectionCheckRetry > 0)
                    {
                        PostMessageCallback(this, "Ping Retry", true);
                    }
                    _connectionCheckRetry++;
                    // Trace: if attempts 1 to 4 fail, the state stays put; on attempt 5 the
                    // counter reaches MAX_CONNECTION_CHECK_RETRY and the state becomes Terminated.
                    // A success on any attempt sets Finished.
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
                    // NextStep is returned even when a final state was just set; the next call
                    // reports Finished or Terminated.
                    return ScriptResult.NextStep;
                case OpState.Finished:
                    return ScriptResult.Finished;
                default:
                    break;
            }
            // Reached for Terminated, whether it was set by a "Fail" hint, the retry limit or
            // Stop.
            return ScriptResult.Terminated;
        }

        public void Stop()
        {
            // Writes the state directly; every later StepOver returns Terminated until Initialize
            // runs.
            _state = OpState.Terminated;
        }

        /// <summary>
        /// Only the three waiting states react to text; in any other state the buffer changes
        /// nothing.
        /// </summary>
        private void CheckHintStrings(string text)
        {
            switch (_state)
            {
                case OpState.Wait4ChangeDirHint:
                    if( (text.Contains("root@") == true) 
                        || (text.Contains(":~#") == true))
                        {
                            SetOpState(OpState.InitEthernet0);
                        }
                    break;
                case OpState.Wait4Ethernet0Hint:
                    // "Success" is tested before "Fail", so a buffer holding both counts as
                    // success. Restarting the stopwatch gives the ready wait its own 10 s.
                    if (text.Contains("Success") == true)
                    {
                        _timeoutCounter.Stop();
                        _timeoutCounter.Reset();
                        _timeoutCounter.Start();
                        SetOpState(OpState.Wait4Ethernet0ReadyHint);
                    }
                    else if (text.Contains("Fail") == true)
                    {
                        SetOpState(OpState.Terminated);
                    }
                    break;
                case OpState.Wait4Ethernet0ReadyHint:
                    if (text.Contains("ready") == true)
                    {
                        SetOpState(OpState.Ethernet0ConectionStatusCheck);
                    }
                    break;
            }
        }

        private void SetOpState(OpState state)
        {
            // Terminated is sticky: once it is set, no hint or ping result can replace it.
            if (_state != OpState.Terminated)
            {
                _state = state;
            }
        }

        private bool CheckConnection()
        {
            // IPAddress.Parse throws if the configured text is not a valid IP address.
            System.Net.IPAddress ipAddress = System.Net.IPAddress.Parse(Configuration.BoardAddress.Ethernet0);
            Ping pingSender = new Ping();
            // Each ping waits at most 50 ms for a reply.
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
