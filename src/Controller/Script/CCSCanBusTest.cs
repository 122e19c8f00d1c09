/*
 * Tests the board's CAN bus by pairing a USB CAN adapter on this PC with a test command run on the
 * board's terminal. The first StepOver finds, opens, initialises and starts the adapter through
 * ControlCANx86, and ends the run if any of those stages fails. Later polls send the
 * change-to-root-directory and CAN test commands, then wait on hints that PushReceivedData hands
 * to CheckHintStrings. While waiting for the verdict, each poll also checks for a particular CAN
 * packet and answers it. The _isCan* flags record how far setup got, and CanDeviceClose relies on
 * _isCanOpen, so every exit from StepOver can release the adapter.
 */
using System;
using System.Diagnostics;
using MELSAVEL.CSU3.FCT.Model;
using Net.Core.Communication.CAN.CANalyst2;

namespace MELSAVEL.CSU3.FCT.Controller.Script
{
    public partial class CCSCanBusTest : ScriptBase, IScript
    {
        private enum OpState
        {
            Initialization = 0x00,
            ChangeDir,
            Wait4ChangeDirHint,
            DoCCSCanBusTest,
            Wait4CCSCanBusTestHint,
            Finished,
            Terminated,
        }

        /// <summary>
        /// Timeouts in milliseconds. The CAN verdict wait of 15000 is three times the 5000 ms
        /// prompt wait.
        /// </summary>
        private const int WAIT_SYS_PROMPT_HINT = 5000;
        private const int WAIT_CAN_BUS_TEST_HINT = 15000;

        private OpState _state = OpState.Initialization;
        private Stopwatch _timeoutCounter = new Stopwatch();
        private String _hintString = "";
        /// <summary>
        /// Set when the adapter search throws. In that case setup posts "ControlCAN.dll Not Found"
        /// instead of "CAN Device Not Found".
        /// </summary>
        private bool _dllLost = true;

        // for CAN Device
        private const byte DEVICE_TYPE = 4;
        /// <summary>
        /// Adapter and channel indexes, passed together with DEVICE_TYPE to the ControlCANx86
        /// calls.
        /// </summary>
        private const uint DEVICE_INDEX = 0;
        private const uint CAN_INDEX = 0;
        private const FilterType FILTER_TYPE = FilterType.Extend;
        private const ModeType MODE_TYPE = ModeType.Normal;

        /// <summary>
        /// Its BTR0 and BTR1 values become the two timing fields of the channel setup.
        /// </summary>
        private static BaudRate BAUD_RATE = BaudRate._500K;

        /// <summary>
        /// Setup progress flags, each set only after its stage succeeds. All three must be true
        /// before the terminal steps begin.
        /// </summary>
        private bool _isCanFound = false;
        private bool _isCanOpen = false;
        private bool _isCanStart = false;
        /// <summary>
        /// Frame storage for the CAN packet handling, sized for 2000 frames.
        /// </summary>
        private CanFrame[] _frameBuffer = new CanFrame[2000];

        /// <summary>
        /// Passes the first element of a 32-entry BoardInfo1 array by reference and reports success
        /// only when the call returns exactly 1. If the call throws, result stays 0, _dllLost is
        /// set and false is returned.
        /// </summary>
        private bool FindCanDevice()
        {
            BoardInfo1[] boardInfos = new BoardInfo1[32];
            uint result = 0;

            try
            {
                result = ControlCANx86.VCI_FindUsbDevice(ref boardInfos[0]);
            }
            catch
            {
                _dllLost = true;
            }
            
            if (result == 1)
            { return true; }
            else
            { return false; }
        }
        /// <summary>
        /// Closes only when the adapter is marked open, then clears the mark. Calling it from
        /// several exit paths, or twice, therefore closes the adapter at most once.
        /// </summary>
        private void CanDeviceClose()
        {
            if(_isCanOpen)
            {
                ControlCANx86.VCI_CloseDevice(DEVICE_TYPE, DEVICE_INDEX);
                _isCanOpen = false;
            }
        }

        public CCSCanBusTest()
        {
            AllowExecute = true;
            Content = "CCS Can Bus Communication Test";
            Name = "CAN BUS Test";
            Initialize();
        }

        /// <summary>
        /// Clears the state and setup flags without closing the adapter; closing is left to
        /// StepOver's exit paths.
        /// </summary>
        public void Initialize()
        {
            _state = OpState.Initialization;
            _hintString = "";
            _dllLost = false;
            _isCanFound = false;
            _isCanOpen = false;
            _isCanStart = false;
        }

        public void PushReceivedData(byte[] dataArray)
        {
            var dataString = ConvertByteToAsciiString(dataArray, dataArray.Length);

            // The buffer is appended to first, then checked, then trimmed, so the hint search
            // covers the carried-over tail plus the new chunk.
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
                // Even a disabled script releases the adapter before reporting Finished, in case
                // it is still open.
                CanDeviceClose();
                return ScriptResult.Finished;
            }

            switch (_state)
            {
                case OpState.Initialization:
                    // The flags are cleared again before searching, so a _dllLost left over from
                    // an earlier exception cannot pick the wrong message below.
                    _dllLost = false;
                    _isCanFound = false;
                    _isCanOpen = false;
                    _isCanStart = false;
                    _isCanFound = FindCanDevice();
                    if (_isCanFound)
                    {
                        // Opening is tried only after a device was found. Each failing stage posts
                        // a message naming that stage.
                        if (ControlCANx86.VCI_OpenDevice(DEVICE_TYPE, DEVICE_INDEX, 0) == 1)
                        {
                            _isCanOpen = true;
                            var init_config = new CanInit();
                            init_config.AcceptCode = Convert.ToUInt32("0x00000000", 16);
                            init_config.AcceptMask = Convert.ToUInt32("0xFFFFFFFF", 16);
                            // Channel setup uses the BAUD_RATE timing, extended filtering and
                            // normal mode.
                            init_config.Timing0 = BAUD_RATE.BTR0;
                            init_config.Timing1 = BAUD_RATE.BTR1;
                            init_config.FilterType = FilterType.Extend;
                            init_config.ModeType = ModeType.Normal;
                            ControlCANx86.VCI_InitCAN(DEVICE_TYPE, DEVICE_INDEX, CAN_INDEX, ref init_config);
                            // Readiness depends only on VCI_StartCAN returning 1.
                            if (ControlCANx86.VCI_StartCAN(DEVICE_TYPE, DEVICE_INDEX, CAN_INDEX) == 1)
                            {
                                _isCanStart = true;
                                PostMessageCallback(this, _state.ToString() + ": CAN Device Ready\n", true);
                            }
                            else
                                PostMessageCallback(this, _state.ToString() + ": CAN Device Start Fail\n", true);
                        }
                        else
                            PostMessageCallback(this, _state.ToString() + ": CAN Device Open Fail\n", true);
                    }
                    else
                    {
                        if (_dllLost)
                        {
                            PostMessageCallback(this, _state.ToString() + ": ControlCAN.dll Not Found\n", true);
                        }
                        else
                        {
                            PostMessageCallback(this, _state.ToString() + ": CAN Device Not Found\n", true);
                        }
                    }
                    // Any failed stage leaves its flag false. Closing here releases an adapter
                    // that opened but did not start.
                    if (_isCanFound & _isCanOpen && _isCanStart)
                    {
                        SetOpState(OpState.ChangeDir);
                        return ScriptResult.NextStep;
                    }
                    else
                    {
                        CanDeviceClose();
                        return ScriptResult.Terminated;
                    }
                case OpState.ChangeDir:
                    _timeoutCounter.Stop();
                    _timeoutCounter.Reset();
                    _timeoutCounter.Start();
                    // The wait state is set before transmitting, so an immediate prompt reply is
                    // checked against the right state.
                    SetOpState(OpState.Wait4ChangeDirHint);
                    TransmitDataCallback(this, TerminalCommand.ChangeToRootDir());
                    return ScriptResult.NextStep;
                case OpState.Wait4ChangeDirHint:
                    // Timing out here closes the adapter before reporting Terminated; _state
                    // itself is not changed.
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_SYS_PROMPT_HINT)
                        return ScriptResult.NextStep;
                    PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                    CanDeviceClose();
                    return ScriptResult.Terminated;
                case OpState.DoCCSCanBusTest:
                    _timeoutCounter.Stop();
                    _timeoutCounter.Reset();
                    _timeoutCounter.Start();
                    SetOpState(OpState.Wait4CCSCanBusTestHint);
                    TransmitDataCallback(this, TerminalCommand.CCSCanBusTest());
                    return ScriptResult.NextStep;
                case OpState.Wait4CCSCanBusTestHint:
                    if (_timeoutCounter.ElapsedMilliseconds < WAIT_CAN_BUS_TEST_HINT)
                    {
                        // Inside the 15000 ms window, each poll answers CAN traffic: when
                        // IsReceivedSpecificPacket reports true, SendCCSCanBusPacketBack replies.
                        // The verdict still comes only from the terminal hints.
                        if(IsReceivedSpecificPacket())
                        {
                            SendCCSCanBusPacketBack();
                        }
                        return ScriptResult.NextStep;   // continue to next step   
                    }
                        
                    PostMessageCallback(this, _state.ToString() + " Timeout\n", true);
                    CanDeviceClose();
                    return ScriptResult.Terminated;
                // Finished, Terminated and the default case all close the adapter before
                // reporting, so every final outcome releases it.
                case OpState.Finished:
                    CanDeviceClose();
                    return ScriptResult.Finished;
                case OpState.Terminated:
                default:
                    CanDeviceClose();
                    return ScriptResult.Terminated;
            }
        }
        /// <summary>
        /// Only marks the state; the adapter is closed on the next StepOver through the Terminated
        /// case.
        /// </summary>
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
                        SetOpState(OpState.DoCCSCanBusTest);
                    break;
                case OpState.Wait4CCSCanBusTestHint:
                    // PASS is tested before FAIL, so a buffer holding both counts as a pass.
                    if(text.Contains("PASS"))
                        SetOpState(OpState.Finished);
                    else if(text.Contains("FAIL"))
                        SetOpState(OpState.Terminated);
                    break;
                default:
                    break;
            }
        }
        private void SetOpState(OpState state)
        {
            // Once Terminated, hints cannot move the script on; only Initialize and the direct
            // assignments change it.
            if (_state != OpState.Terminated)
                _state = state;
        }
    }
}
