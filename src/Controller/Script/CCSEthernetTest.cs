/*
 * Checks the board's Ethernet in two parts: a terminal command brings the interface up, then this
 * PC pings it. The caller polls StepOver, which sends the change-to-root-directory command and
 * then the Ethernet command, restarting a stopwatch before each wait. Meanwhile PushReceivedData
 * feeds received text to CheckHintStrings, which moves on from the prompt wait and from the
 * READY/FAIL wait. After READY, each StepOver sends one ping through CheckConnection until one
 * succeeds or the attempt limit is reached. Terminated, set by Stop, FAIL or running out of
 * attempts, can be left only through Initialize.
 */
using System;
using System.Diagnostics;
using MELSAVEL.CSU3.FCT.Model;
using System.Net.NetworkInformation;
using System.Net;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public class CCSEthernetTest : ScriptBase, IScript
    {
        private enum OpState
        {
            Initialization = 0x00,
            ChangeDir,
            Wait4ChangeDirHint,
            InitEthernet,
            Wait4EthernetReadyHint,
            Ethernet1ConectionStatusCheck,
            Finished,
            Terminated,
        }

        /// <summary>
        /// Millisecond limits for the prompt and READY waits.
        /// </summary>
        private const int WAIT_SYS_PROMPT_HINT = 5000;
        private const int WAIT_ETHERNET_READY_HINT = 10000;
        /// <summary>
        /// Caps the total number of ping attempts, counting the first one, not only the repeats.
        /// </summary>
        private const int MAX_CONNECTION_CHECK_RETRY = 5;
        
        private OpState _state = OpState.Initialization;
        private Stopwatch _timeoutCounter = new Stopwatch();
        /// <summary>
        /// Counts ping attempts made during the connection check; only Initialize sets it back to
        /// zero.
        /// </summary>
        private int _connectionCheckRetry = 0;
        private String _hintString = "";

        public CCSEthernetTest()
        {
            AllowExecute = true;
            Content = "CCS Ethernet Test";
            Name = "Ethernet Test";
            Initialize();
        }

        /// <summary>
        /// Assigns _state directly, so it also clears Terminated, and starts the attempt count
        /// over.
        /// </summary>
        public void Initialize()
        {
            _state = OpState.Initialization;
            _connectionCheckRetry = 0;
            _hintString = "";
        }

        public void PushReceivedData(byte[] dataArray)
        {
            var dataString = ConvertByteToAsciiString(dataArray, dataArray.Length);

            // Appending before checking lets a READY or FAIL word split across two chunks still be
            // found in the carried-over tail.
            _hintString += dataString;
            // Detect specific string or patten
            CheckHintStrings(_hintString);
            // for next time compare
            _hintString = KeepLastLineHint(_hintString);

            PostMessageCallback(null, dataString, false);
        }

        public ScriptResult StepOver(object[] param)
        {
            // A disabled script reports Finished without sending commands or pings.
            if (!AllowExecute)
            {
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
                    // State is set before the send, so a fast prompt reply is matched at once.
                    SetOpState(OpState.Wait4ChangeDirHint);
                    TransmitDataCallback(this, TerminalCommand.ChangeToRootDir());
                    return ScriptResult.NextStep;
                case OpState.Wait4ChangeDirHint:
                    // With no prompt seen, the first poll at or after 5000 ms posts the timeout;
                    // _state is left as it was.
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_SYS_PROMPT_HINT)
                        return ScriptResult.NextStep;
                    PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                    return ScriptResult.Terminated;
                case OpState.InitEthernet:
                    _timeoutCounter.Stop();
                    _timeoutCounter.Reset();
                    _timeoutCounter.Start();
                    SetOpState(OpState.Wait4EthernetReadyHint);
                    TransmitDataCallback(this, TerminalCommand.CCSEthernetTest());
                    return ScriptResult.NextStep;
                case OpState.Wait4EthernetReadyHint:
                    // The same applies to READY, with a 10000 ms limit measured from the Ethernet
                    // command.
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_ETHERNET_READY_HINT)
                    {
                        return ScriptResult.NextStep;   // continue to next step               
                    }
                    PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                    return ScriptResult.Terminated;
                // One ping per poll. Example: if attempts 1 to 4 fail and attempt 5 succeeds,
                // "Ping Retry" is posted before attempts 2 to 5 and success sets Finished. Had
                // attempt 5 failed, 5 >= 5 would set Terminated instead.
                case OpState.Ethernet1ConectionStatusCheck:
                    if (_connectionCheckRetry > 0)
                    {
                        PostMessageCallback(this, "Ping Retry", true);
                    }
                    _connectionCheckRetry++;
                    if (CheckConnection())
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
                    // NextStep is returned even after success or giving up; the following poll
                    // then reports Finished or Terminated from the new state.
                    return ScriptResult.NextStep;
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
                        SetOpState(OpState.InitEthernet);
                    break;
                case OpState.Wait4EthernetReadyHint:
                    // READY is checked before FAIL, so a buffer holding both starts the ping
                    // stage.
                    if(text.Contains("READY"))
                    {
                        SetOpState(OpState.Ethernet1ConectionStatusCheck);
                    }
                    else if(text.Contains("FAIL"))
                    {
                        SetOpState(OpState.Terminated);
                    }
                    break;
                default:
                    break;
            }
        }
        private void SetOpState(OpState state)
        {
            // Keeps a late READY from reviving a script that Stop or FAIL has already terminated.
            if (_state != OpState.Terminated)
                _state = state;
        }

        /// <summary>
        /// Takes its address from Configuration.BoardAddress.Ethernet0; IPAddress.Parse throws
        /// FormatException if that string is not a valid address. Sends one echo request with a 50
        /// ms timeout and posts OK or Fail together with the address.
        /// </summary>
        private bool CheckConnection()
        {
            IPAddress ipAddr = IPAddress.Parse(Configuration.BoardAddress.Ethernet0);
            Ping pingSender = new Ping();
            PingReply reply = pingSender.Send(ipAddr, 50);  // Wait 50 millisecond
            // Disposed right after its single Send; only the returned reply is read afterwards.
            pingSender.Dispose();
            if (reply.Status == IPStatus.Success)
            {
                PostMessageCallback(this, "Ping " + ipAddr.ToString() + " OK\n", true);
                return true;
            }
            else
            {
                PostMessageCallback(this, "Ping " + ipAddr.ToString() + " Fail\n", true);
                return false;
            }
        }
    }
}
